using System.Drawing;
using System.Runtime.InteropServices;

namespace LorbeNo;

/// <summary>
/// The DXGI adapter index, its output index and the output's desktop bounds. ffmpeg numbers its
/// d3d11va device and ddagrab's output_idx in this same enumeration order.
/// </summary>
internal sealed record DisplayOutput(int Adapter, int Output, Rectangle Bounds)
{
    private const int NotFound = unchecked((int)0x887A0002);

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IDXGIFactory1 factory);

    // 領域全体を映す出力を探す。ddagrabは一つの出力の中しか切り出せない。
    internal static DisplayOutput For(Rectangle bounds) => Adapters((adapterIndex, adapter) =>
    {
        for (var outputIndex = 0; ; outputIndex++)
        {
            var result = adapter.EnumOutputs((uint)outputIndex, out var output);
            if (result == NotFound) return null;
            Check(result);
            try
            {
                Check(output.GetDesc(out var description));
                var area = Rectangle.FromLTRB(description.Left, description.Top, description.Right, description.Bottom);
                if (description.AttachedToDesktop && area.Contains(bounds))
                    return new DisplayOutput(adapterIndex, outputIndex, area);
            }
            finally { Marshal.ReleaseComObject(output); }
        }
    }) ?? throw new RemoteFault("DISPLAY_NOT_FOUND", "確認画面を表示している画面を特定できませんでした。");

    /// <summary>
    /// The encoder of the first adapter with a known PCI vendor, in DXGI order (the one showing the
    /// primary output comes first); software adapters are passed over.
    /// </summary>
    internal static string Vendor() => Adapters((_, adapter) =>
    {
        Check(adapter.GetDesc(out var description));
        return description.VendorId switch { 0x10DE => "nvidia", 0x1002 or 0x1022 => "amd", 0x8086 => "intel", _ => null };
    }) ?? throw new RemoteFault("UNSUPPORTED_ENCODER", "対応しているGPUが見つかりません。");

    // The one walk of the adapters, in DXGI order, up to the first that visit finds something on.
    private static T? Adapters<T>(Func<int, IDXGIAdapter1, T?> visit) where T : class
    {
        var iid = typeof(IDXGIFactory1).GUID;
        Check(CreateDXGIFactory1(ref iid, out var factory));
        try
        {
            for (var adapterIndex = 0; ; adapterIndex++)
            {
                var result = factory.EnumAdapters1((uint)adapterIndex, out var adapter);
                if (result == NotFound) return null;
                Check(result);
                try
                {
                    if (visit(adapterIndex, adapter) is { } found) return found;
                }
                finally { Marshal.ReleaseComObject(adapter); }
            }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    private static void Check(int result)
    {
        if (result < 0) throw new RemoteFault("DISPLAY_NOT_FOUND", $"画面の一覧を取得できませんでした（0x{result:X8}）。");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OutputDescription
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public int Left, Top, Right, Bottom;
        [MarshalAs(UnmanagedType.Bool)] public bool AttachedToDesktop;
        public int Rotation;
        public nint Monitor;
    }

    // Only the vtable slots up to the called method are declared; the earlier ones are never
    // called and keep the order of IDXGIObject and the interfaces the called one derives from.
    [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        void EnumAdapters(); void MakeWindowAssociation(); void GetWindowAssociation(); void CreateSwapChain(); void CreateSoftwareAdapter();
        [PreserveSig] int EnumAdapters1(uint index, [MarshalAs(UnmanagedType.Interface)] out IDXGIAdapter1 adapter);
    }

    [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        [PreserveSig] int EnumOutputs(uint index, [MarshalAs(UnmanagedType.Interface)] out IDXGIOutput output);
        [PreserveSig] int GetDesc(out AdapterDescription description);
    }

    // DXGI_ADAPTER_DESC
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDescription
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId, DeviceId, SubSystemId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public long AdapterLuid;
    }

    [ComImport, Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIOutput
    {
        void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
        [PreserveSig] int GetDesc(out OutputDescription description);
    }
}
