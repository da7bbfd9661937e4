using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace LorbeNo.Shared;

/// <summary>
/// The input guard. The worker reports every key and mouse button it injects, one JSON line per
/// SendInput entry (KeyReport/MouseReport); the guard keeps what is still held down and releases
/// it when the worker's connection ends or the parent service exits, so a crashed worker cannot
/// leave a key pressed on the user's desktop.
/// </summary>
public sealed class InputGuardian
{
    private const uint KeyUp = 0x2;
    // EXTENDEDKEY, UNICODE and SCANCODE decide which key an entry names; KEYUP only its direction.
    private const uint KeyIdentity = 0x1 | 0x4 | 0x8;
    // X buttons share XDOWN/XUP; mouseData tells which (XBUTTON1 = 1, XBUTTON2 = 2).
    private static readonly (uint Down, uint Up, uint Data)[] Buttons =
        [(0x2, 0x4, 0), (0x8, 0x10, 0), (0x20, 0x40, 0), (0x80, 0x100, 1), (0x80, 0x100, 2)];
    private readonly List<Held> held = [];

    /// <summary>
    /// The report of one KEYBDINPUT as given to SendInput: flags with KEYEVENTF_KEYUP is a release.
    /// </summary>
    public static byte[] KeyReport(ushort virtualKey, ushort scanCode, uint flags) =>
        Encoding.UTF8.GetBytes(FormattableString.Invariant(
            $"{{\"type\":\"key\",\"vk\":{virtualKey},\"scan\":{scanCode},\"flags\":{flags}}}\n"));

    /// <summary>
    /// The report of one MOUSEINPUT as given to SendInput (its dwFlags and mouseData).
    /// </summary>
    public static byte[] MouseReport(uint flags, uint data) =>
        Encoding.UTF8.GetBytes(FormattableString.Invariant(
            $"{{\"type\":\"mouse\",\"flags\":{flags},\"data\":{data}}}\n"));

    internal void Apply(string line)
    {
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        var type = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        lock (held)
        {
            if (type == "key")
            {
                var flags = Number(root, "flags", uint.MaxValue);
                var entry = new Held(1, (ushort)Number(root, "vk", ushort.MaxValue),
                    (ushort)Number(root, "scan", ushort.MaxValue), flags & KeyIdentity, 0);
                if ((flags & KeyUp) != 0) held.Remove(entry);
                else if (!held.Contains(entry)) held.Add(entry);
            }
            else if (type == "mouse")
            {
                var flags = Number(root, "flags", uint.MaxValue);
                var data = Number(root, "data", uint.MaxValue);
                foreach (var button in Buttons)
                {
                    if (button.Data != 0 && (data & button.Data) == 0) continue;
                    var entry = new Held(0, 0, 0, button.Up, button.Data);
                    // A down and an up in one entry are applied in that order, as Windows does.
                    if ((flags & button.Down) != 0 && !held.Contains(entry)) held.Add(entry);
                    if ((flags & button.Up) != 0) held.Remove(entry);
                }
            }
            else throw new InvalidDataException("入力解放役への報告が不正です。");
        }
    }

    private static uint Number(JsonElement root, string name, uint max) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetUInt32(out var number) && number <= max
            ? number : throw new InvalidDataException("入力解放役への報告が不正です: " + name);

    /// <summary>
    /// The inputs that release everything held, the last pressed first.
    /// </summary>
    internal Input[] Releases()
    {
        lock (held)
        {
            return held.AsEnumerable().Reverse().Select(h => h.Type == 1
                ? new Input { Type = 1, Data = new InputData { Keyboard = new KeyboardInput
                    { VirtualKey = h.VirtualKey, ScanCode = h.ScanCode, Flags = h.Flags | KeyUp } } }
                : new Input { Type = 0, Data = new InputData { Mouse = new MouseInput
                    { Flags = h.Flags, Data = h.Data } } }).ToArray();
        }
    }

    /// <summary>
    /// The guard mode of LorbeNo.exe (--input-guard &lt;pipe&gt; --parent &lt;pid&gt;): serves one
    /// worker on the pipe and returns after releasing, once the worker's connection ends or the
    /// parent exits. A bad report or a failed release throws after releasing what it could.
    /// </summary>
    public static async Task RunAsync(string pipeName, int parentPid, CancellationToken token)
    {
        using var parent = Process.GetProcessById(parentPid);
        var security = new PipeSecurity();
        // The guard and the worker both run with the service's SYSTEM token.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // One instance, created first, so no other process can hold the name or a second client
        // connect.
        using var pipe = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        var guardian = new InputGuardian();
        try
        {
            var reports = guardian.ReadAsync(pipe, stop.Token);
            var parentExit = parent.WaitForExitAsync(stop.Token);
            await await Task.WhenAny(reports, parentExit);
        }
        finally
        {
            stop.Cancel();
            guardian.Release();
        }
    }

    private async Task ReadAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        await pipe.WaitForConnectionAsync(token);
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
        while (await reader.ReadLineAsync(token) is { } line) Apply(line);
    }

    private void Release()
    {
        Input[] inputs;
        lock (held)
        {
            inputs = Releases();
            held.Clear();
        }
        if (inputs.Length == 0) return;
        Exception? failure = null;
        // SendInput reaches only the calling thread's desktop. A fresh thread owns no window, so it
        // may move to the input desktop, which is the secure desktop while a confirmation shows.
        var thread = new Thread(() =>
        {
            try { Inject(inputs); }
            catch (Exception exception) { failure = exception; }
        });
        thread.Start();
        thread.Join();
        if (failure is not null) throw failure;
    }

    private static void Inject(Input[] inputs)
    {
        // Left open: a thread's current desktop cannot be closed, and the guard exits right after.
        var desktop = OpenInputDesktop(0, false, 0x10000000);
        if (desktop == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (!SetThreadDesktop(desktop)) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    internal static string Describe(Input input) => input.Type == 1
        ? FormattableString.Invariant($"k{input.Data.Keyboard.VirtualKey:X}/{input.Data.Keyboard.ScanCode:X}/{input.Data.Keyboard.Flags:X}")
        : FormattableString.Invariant($"m{input.Data.Mouse.Flags:X}/{input.Data.Mouse.Data}");

    /// <summary>
    /// Checks the bookkeeping only; nothing is injected.
    /// </summary>
    public static void SelfTest()
    {
        var guardian = new InputGuardian();
        foreach (var report in new[]
        {
            KeyReport(0x10, 0, 0),
            KeyReport(0x41, 0x1E, 0x8), KeyReport(0x41, 0x1E, 0x8),
            MouseReport(0x2, 0), MouseReport(0x80, 2),
            KeyReport(0x41, 0x1E, 0xA),
            KeyReport(0x25, 0x4B, 0x9)
        })
            guardian.Apply(Encoding.UTF8.GetString(report));
        // Shift and the extended arrow stay held; A was pressed twice and released once.
        if (string.Join(' ', guardian.Releases().Select(Describe)) != "k25/4B/B m100/2 m4/0 k10/0/2")
            throw new Exception("入力解放役の押下記録が不正です。");
        if (Marshal.SizeOf<Input>() != 40) throw new Exception("SendInputの構造体サイズが不正です。");
        Console.WriteLine("入力解放役の押下記録と解放入力の組み立てに成功しました。");
    }

    private readonly record struct Held(uint Type, ushort VirtualKey, ushort ScanCode, uint Flags, uint Data);

    [DllImport("user32", EntryPoint = "OpenInputDesktop", SetLastError = true)]
    internal static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32", EntryPoint = "SetThreadDesktop", SetLastError = true)]
    internal static extern bool SetThreadDesktop(nint desktop);
    [DllImport("user32", EntryPoint = "SendInput", SetLastError = true)]
    internal static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    internal struct Input
    {
        public uint Type;
        public InputData Data;
    }
    [StructLayout(LayoutKind.Explicit)]
    internal struct InputData
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct MouseInput
    {
        public int X;
        public int Y;
        public uint Data;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
