using System.Runtime.InteropServices;

namespace LorbeNo;

/// <summary>
/// WASAPI process loopback of one process and its children, as 48 kHz 16-bit stereo PCM. The
/// caller polls; a process that renders nothing yields no packets, and the caller fills silence.
/// </summary>
internal sealed class ProcessLoopbackAudioSource : IDisposable
{
    private const uint Loopback = 0x00020000, SourceDefaultQuality = 0x08000000, AutoConvertPcm = 0x80000000;
    private const uint Silent = 0x2;
    private readonly IAudioClient client;
    private readonly IAudioCaptureClient capture;

    [DllImport("Mmdevapi.dll", CharSet = CharSet.Unicode)]
    private static extern int ActivateAudioInterfaceAsync(string path, ref Guid riid, ref PropVariant parameters,
        IActivateAudioInterfaceCompletionHandler handler, out IActivateAudioInterfaceAsyncOperation operation);

    public ProcessLoopbackAudioSource(int processId)
    {
        // AUDIOCLIENT_ACTIVATION_PARAMS: PROCESS_LOOPBACK (1), the process, and
        // PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE (0).
        var parameters = Marshal.AllocHGlobal(12);
        try
        {
            Marshal.WriteInt32(parameters, 0, 1);
            Marshal.WriteInt32(parameters, 4, processId);
            Marshal.WriteInt32(parameters, 8, 0);
            var blob = new PropVariant { Type = 65, Size = 12, Data = parameters };
            var completion = new Completion();
            var iid = typeof(IAudioClient).GUID;
            Check(ActivateAudioInterfaceAsync(@"VAD\Process_Loopback", ref iid, ref blob, completion, out var operation), "起動");
            try
            {
                if (!completion.Done.Wait(TimeSpan.FromSeconds(5)))
                    throw new RemoteFault("AUDIO_CAPTURE_FAILED", "選択アプリの音声の取得が始まりませんでした。");
                Check(operation.GetActivateResult(out var result, out var activated), "起動結果");
                Check(result, "起動結果");
                client = (IAudioClient)activated;
            }
            finally { Marshal.ReleaseComObject(operation); }
        }
        finally { Marshal.FreeHGlobal(parameters); }
        try
        {
            // Process loopback has no mix format of its own; the engine converts to this one.
            var format = new WaveFormat { Tag = 1, Channels = 2, SamplesPerSecond = 48000, AverageBytesPerSecond = 192000, BlockAlign = 4, BitsPerSample = 16 };
            Check(client.Initialize(0, Loopback | SourceDefaultQuality | AutoConvertPcm, 2_000_000, 0, ref format, 0), "初期化");
            var captureIid = typeof(IAudioCaptureClient).GUID;
            Check(client.GetService(ref captureIid, out var captureClient), "取得口");
            capture = (IAudioCaptureClient)captureClient;
            Check(client.Start(), "開始");
        }
        catch
        {
            if (capture is not null) Marshal.ReleaseComObject(capture);
            Marshal.ReleaseComObject(client);
            throw;
        }
    }

    /// <summary>
    /// Copies whole packets into samples (interleaved left/right) while they fit and returns the
    /// frames copied, 0 when none is waiting. A packet is released only as a whole, so one that
    /// does not fit stays for the next call.
    /// </summary>
    public int ReadStereo(short[] samples)
    {
        var total = 0;
        while (true)
        {
            Check(capture.GetNextPacketSize(out var next), "読取");
            if (next == 0) return total;
            Check(capture.GetBuffer(out var data, out var frames, out var flags, out _, out _), "読取");
            var fits = frames > 0 && (total + (int)frames) * 2 <= samples.Length;
            if (fits)
            {
                if ((flags & Silent) != 0) Array.Clear(samples, total * 2, (int)frames * 2);
                else Marshal.Copy(data, samples, total * 2, (int)frames * 2);
                total += (int)frames;
            }
            Check(capture.ReleaseBuffer(fits ? frames : 0), "読取");
            if (!fits) return total;
        }
    }

    public void Dispose()
    {
        try { client.Stop(); }
        finally
        {
            Marshal.ReleaseComObject(capture);
            Marshal.ReleaseComObject(client);
        }
    }

    private static void Check(int result, string step)
    {
        if (result < 0) throw new RemoteFault("AUDIO_CAPTURE_FAILED", $"選択アプリの音声を取得できませんでした（{step} 0x{result:X8}）。");
    }

    // PROPVARIANT holding a VT_BLOB (65): 8 bytes of type and reserved fields, then the BLOB.
    [StructLayout(LayoutKind.Sequential)]
    private struct PropVariant
    {
        public ushort Type;
        public ushort Reserved1, Reserved2, Reserved3;
        public int Size;
        public nint Data;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat
    {
        public ushort Tag, Channels;
        public int SamplesPerSecond, AverageBytesPerSecond;
        public ushort BlockAlign, BitsPerSample, ExtraSize;
    }

    // The system calls the handler on its own thread, so it has to be agile.
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEventSlim Done = new();
        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            Done.Set();
            return 0;
        }
    }

    [ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        [PreserveSig] int Initialize(int shareMode, uint flags, long bufferDuration, long periodicity, ref WaveFormat format, nint session);
        void GetBufferSize(); void GetStreamLatency(); void GetCurrentPadding(); void IsFormatSupported(); void GetMixFormat(); void GetDevicePeriod();
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        void Reset(); void SetEventHandle();
        [PreserveSig] int GetService(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport, Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        [PreserveSig] int GetBuffer(out nint data, out uint frames, out uint flags, out ulong devicePosition, out ulong counterPosition);
        [PreserveSig] int ReleaseBuffer(uint frames);
        [PreserveSig] int GetNextPacketSize(out uint frames);
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        [PreserveSig] int ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        [PreserveSig] int GetActivateResult(out int result, [MarshalAs(UnmanagedType.IUnknown)] out object activated);
    }

    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject { }
}
