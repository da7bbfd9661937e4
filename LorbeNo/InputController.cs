using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using LorbeNo.Shared;
using static LorbeNo.Shared.InputGuardian;

namespace LorbeNo;

/// <summary>
/// Plays the remote device's input into the selected window with SendInput: physical keys by scan
/// code, text as Unicode characters, a relative pointer confined to the captured area, buttons and
/// the wheel. Every press is reported to the input guard before it is sent and every release after,
/// so the guard can release what a crashed worker leaves held. Use it on the desktop thread.
/// </summary>
internal sealed class InputController(Stream? guard)
{
    private const uint KeyExtended = 0x1, KeyUp = 0x2, KeyUnicode = 0x4, KeyScanCode = 0x8;
    private const int MaxText = 4096;
    // In press order, so a release of everything goes last pressed first.
    private readonly List<string> heldKeys = [];
    private readonly List<int> heldButtons = [];
    private readonly RelativePointer pointer = new();
    private readonly WheelAccumulator wheel = new();
    private WindowTarget? current;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Replaced by tests; returns how many of the inputs Windows accepted.
    /// </summary>
    internal static Func<Input[], uint> Inject { get; set; } = inputs => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());

    // KeyboardEvent.codeからscan code set 1へ。0xE000を持つものは拡張キー。
    private static readonly Dictionary<string, ushort> Keys = new()
    {
        ["Escape"] = 0x01, ["Digit1"] = 0x02, ["Digit2"] = 0x03, ["Digit3"] = 0x04, ["Digit4"] = 0x05,
        ["Digit5"] = 0x06, ["Digit6"] = 0x07, ["Digit7"] = 0x08, ["Digit8"] = 0x09, ["Digit9"] = 0x0A,
        ["Digit0"] = 0x0B, ["Minus"] = 0x0C, ["Equal"] = 0x0D, ["Backspace"] = 0x0E, ["Tab"] = 0x0F,
        ["KeyQ"] = 0x10, ["KeyW"] = 0x11, ["KeyE"] = 0x12, ["KeyR"] = 0x13, ["KeyT"] = 0x14, ["KeyY"] = 0x15,
        ["KeyU"] = 0x16, ["KeyI"] = 0x17, ["KeyO"] = 0x18, ["KeyP"] = 0x19, ["BracketLeft"] = 0x1A,
        ["BracketRight"] = 0x1B, ["Enter"] = 0x1C, ["ControlLeft"] = 0x1D, ["KeyA"] = 0x1E, ["KeyS"] = 0x1F,
        ["KeyD"] = 0x20, ["KeyF"] = 0x21, ["KeyG"] = 0x22, ["KeyH"] = 0x23, ["KeyJ"] = 0x24, ["KeyK"] = 0x25,
        ["KeyL"] = 0x26, ["Semicolon"] = 0x27, ["Quote"] = 0x28, ["Backquote"] = 0x29, ["ShiftLeft"] = 0x2A,
        ["Backslash"] = 0x2B, ["KeyZ"] = 0x2C, ["KeyX"] = 0x2D, ["KeyC"] = 0x2E, ["KeyV"] = 0x2F,
        ["KeyB"] = 0x30, ["KeyN"] = 0x31, ["KeyM"] = 0x32, ["Comma"] = 0x33, ["Period"] = 0x34,
        ["Slash"] = 0x35, ["ShiftRight"] = 0x36, ["NumpadMultiply"] = 0x37, ["AltLeft"] = 0x38,
        ["Space"] = 0x39, ["CapsLock"] = 0x3A, ["F1"] = 0x3B, ["F2"] = 0x3C, ["F3"] = 0x3D, ["F4"] = 0x3E,
        ["F5"] = 0x3F, ["F6"] = 0x40, ["F7"] = 0x41, ["F8"] = 0x42, ["F9"] = 0x43, ["F10"] = 0x44,
        ["NumLock"] = 0xE045, ["ScrollLock"] = 0x46, ["Numpad7"] = 0x47, ["Numpad8"] = 0x48,
        ["Numpad9"] = 0x49, ["NumpadSubtract"] = 0x4A, ["Numpad4"] = 0x4B, ["Numpad5"] = 0x4C,
        ["Numpad6"] = 0x4D, ["NumpadAdd"] = 0x4E, ["Numpad1"] = 0x4F, ["Numpad2"] = 0x50, ["Numpad3"] = 0x51,
        ["Numpad0"] = 0x52, ["NumpadDecimal"] = 0x53, ["IntlBackslash"] = 0x56, ["F11"] = 0x57, ["F12"] = 0x58,
        ["NumpadEqual"] = 0x59, ["F13"] = 0x64, ["F14"] = 0x65, ["F15"] = 0x66, ["F16"] = 0x67, ["F17"] = 0x68,
        ["F18"] = 0x69, ["F19"] = 0x6A, ["F20"] = 0x6B, ["F21"] = 0x6C, ["F22"] = 0x6D, ["F23"] = 0x6E,
        ["KanaMode"] = 0x70, ["Lang2"] = 0x71, ["Lang1"] = 0x72, ["IntlRo"] = 0x73, ["F24"] = 0x76,
        ["Convert"] = 0x79, ["NonConvert"] = 0x7B, ["IntlYen"] = 0x7D, ["NumpadComma"] = 0x7E,
        ["NumpadEnter"] = 0xE01C, ["ControlRight"] = 0xE01D, ["NumpadDivide"] = 0xE035, ["PrintScreen"] = 0xE037,
        ["AltRight"] = 0xE038, ["Home"] = 0xE047, ["ArrowUp"] = 0xE048, ["PageUp"] = 0xE049,
        ["ArrowLeft"] = 0xE04B, ["ArrowRight"] = 0xE04D, ["End"] = 0xE04F, ["ArrowDown"] = 0xE050,
        ["PageDown"] = 0xE051, ["Insert"] = 0xE052, ["Delete"] = 0xE053, ["MetaLeft"] = 0xE05B,
        ["MetaRight"] = 0xE05C, ["ContextMenu"] = 0xE05D,
    };

    // MouseEvent.buttonの順（主、中、副、戻る、進む）のdown・upとmouseData。
    private static readonly (uint Down, uint Up, uint Data)[] Buttons =
        [(0x2, 0x4, 0), (0x20, 0x40, 0), (0x8, 0x10, 0), (0x80, 0x100, 1), (0x80, 0x100, 2)];

    internal static bool SupportsKey(string code) => Keys.ContainsKey(code);

    /// <summary>
    /// The keyboard entries that type text: VK_IME_OFF pressed and released first, so an open IME
    /// does not compose the characters, then each UTF-16 unit pressed and released.
    /// </summary>
    internal static IReadOnlyList<(ushort VirtualKey, ushort ScanCode, uint Flags)> TextKeys(string text)
    {
        var keys = new List<(ushort, ushort, uint)> { (0x1A, 0, 0), (0x1A, 0, KeyUp) };
        foreach (var unit in text)
        {
            keys.Add((0, unit, KeyUnicode));
            keys.Add((0, unit, KeyUnicode | KeyUp));
        }
        return keys;
    }

    /// <summary>
    /// Sends the text in one SendInput call. Nothing held remains afterwards, so nothing is
    /// reported to the guard; a call Windows accepts only in part is an error and is not repeated.
    /// </summary>
    internal static void TypeText(string text)
    {
        if (text.Length == 0) return;
        if (text.Length > MaxText) throw new RemoteFault("TEXT_TOO_LONG", "一度に送れる文字数を超えています。");
        Send(TextKeys(text).Select(key => Keyboard(key.VirtualKey, key.ScanCode, key.Flags)).ToArray());
    }

    /// <summary>
    /// Plays one control message of the remote device into target. secure is true when the target
    /// is a Windows confirmation taken from the screen: the area is then cut to its monitor as the
    /// capture is, and the window is not brought forward, since Windows keeps it in front itself.
    /// </summary>
    internal void Execute(JsonElement control, WindowTarget target, bool secure)
    {
        if (!WindowTarget.Native.IsWindow(target.Handle) || WindowTarget.Native.ProcessOf(target.Handle) != target.ProcessId)
            throw new RemoteFault("WINDOW_CLOSED", "選択したウィンドウが閉じられました。");
        if (current is null || current.Handle != target.Handle || current.ProcessId != target.ProcessId)
        {
            // Nothing held for the previous window carries over to the new one.
            ReleaseAll();
            current = target;
        }
        var type = JsonFields.RequiredString(control, "type");
        switch (type)
        {
            case "text":
                Activate(target, secure);
                TypeText(JsonFields.RequiredString(control, "text"));
                break;
            case "keydown":
            case "keyup":
                Activate(target, secure);
                Key(JsonFields.RequiredString(control, "code"), type == "keydown");
                break;
            case "mousedown":
            case "mouseup":
                Activate(target, secure);
                Button(JsonFields.RequiredInt(control, "button"), type == "mousedown");
                break;
            case "mousemove":
                Move(DesktopContext.CaptureBounds(target.Handle, secure),
                    JsonFields.RequiredNumber(control, "deltaX"), JsonFields.RequiredNumber(control, "deltaY"));
                break;
            case "wheel":
                Wheel(JsonFields.RequiredNumber(control, "deltaX"), JsonFields.RequiredNumber(control, "deltaY"));
                break;
            default:
                throw new RemoteFault("INVALID_COMMAND", "対応していない操作です。");
        }
    }

    /// <summary>
    /// Releases every key and button still held, last pressed first, and drops the pointer's and
    /// the wheel's fractions.
    /// </summary>
    internal void ReleaseAll()
    {
        pointer.Reset();
        wheel.Reset();
        var keys = heldKeys.AsEnumerable().Reverse().ToArray();
        var buttons = heldButtons.AsEnumerable().Reverse().ToArray();
        if (keys.Length + buttons.Length == 0) return;
        Send([.. keys.Select(code => PhysicalKey(code, false)), .. buttons.Select(button => Mouse(Buttons[button].Up, Buttons[button].Data))]);
        foreach (var code in keys) Report(PhysicalKey(code, false));
        foreach (var button in buttons) Report(Mouse(Buttons[button].Up, Buttons[button].Data));
        heldKeys.Clear();
        heldButtons.Clear();
    }

    private void Key(string code, bool down)
    {
        if (!SupportsKey(code)) throw new RemoteFault("INVALID_COMMAND", "対応していないキーです。");
        // A release of a key already released when the window changed is not sent again.
        if (!down && !heldKeys.Contains(code)) return;
        Press(PhysicalKey(code, down), PhysicalKey(code, false), down);
        if (!down) heldKeys.Remove(code);
        else if (!heldKeys.Contains(code)) heldKeys.Add(code);
    }

    private void Button(int button, bool down)
    {
        if (button is < 0 or > 4) throw new RemoteFault("INVALID_COMMAND", "対応していないマウスボタンです。");
        if (!down && !heldButtons.Contains(button)) return;
        var (press, release, data) = Buttons[button];
        Press(Mouse(down ? press : release, data), Mouse(release, data), down);
        if (!down) heldButtons.Remove(button);
        else if (!heldButtons.Contains(button)) heldButtons.Add(button);
    }

    // 押下は送る前に、解放は送った後に報告する。送れなかった押下は解放として取り消す。
    private void Press(Input input, Input release, bool down)
    {
        if (!down)
        {
            Send([input]);
            Report(input);
            return;
        }
        Report(input);
        try { Send([input]); }
        catch (RemoteFault)
        {
            Report(release);
            throw;
        }
    }

    private void Move(Rectangle area, double deltaX, double deltaY)
    {
        if (!GetCursorPos(out var cursor))
            throw new RemoteFault("INPUT_DENIED", $"マウスの位置を取得できませんでした（{Marshal.GetLastWin32Error()}）。");
        var movement = pointer.Plan(area, cursor, deltaX, deltaY);
        // Absolute coordinates are 0..65535 over the virtual screen. Rounding up lands on the
        // planned pixel when Windows maps them back.
        var left = GetSystemMetrics(76);
        var top = GetSystemMetrics(77);
        var width = Math.Max(1, GetSystemMetrics(78));
        var height = Math.Max(1, GetSystemMetrics(79));
        var x = (int)(((long)(movement.Point.X - left) * 65536 + width - 1) / width);
        var y = (int)(((long)(movement.Point.Y - top) * 65536 + height - 1) / height);
        Send([new Input { Type = 0, Data = new InputData { Mouse = new MouseInput { X = x, Y = y, Flags = 0x1 | 0x4000 | 0x8000 } } }]);
        // The carry is kept only for a move Windows took.
        pointer.Commit(movement);
    }

    private void Wheel(double deltaX, double deltaY)
    {
        var (horizontal, vertical) = wheel.Add(deltaX, deltaY);
        var inputs = new List<Input>();
        // The remote uses the web's direction, where a positive deltaY scrolls down; Windows'
        // vertical wheel counts forward (up) as positive. Both are in WHEEL_DELTA units.
        if (vertical != 0) inputs.Add(Mouse(0x0800, unchecked((uint)-vertical)));
        if (horizontal != 0) inputs.Add(Mouse(0x1000, unchecked((uint)horizontal)));
        if (inputs.Count != 0) Send([.. inputs]);
    }

    private static void Activate(WindowTarget target, bool secure)
    {
        // Keys go to the foreground window; mouse input reaches the window under the cursor anyway.
        if (secure) return;
        var foreground = WindowTarget.Native.GetForegroundWindow();
        if (foreground != target.Handle && WindowTarget.Native.GetAncestor(foreground, 3) != target.Handle)
            WindowTarget.Native.SetForegroundWindow(target.Handle);
    }

    private static void Send(Input[] inputs)
    {
        if (Inject(inputs) != inputs.Length)
            throw new RemoteFault("INPUT_DENIED", "Windowsが入力を受け付けませんでした。");
    }

    private void Report(Input input)
    {
        if (guard is null) return;
        var report = input.Type == 1
            ? InputGuardian.KeyReport(input.Data.Keyboard.VirtualKey, input.Data.Keyboard.ScanCode, input.Data.Keyboard.Flags)
            : InputGuardian.MouseReport(input.Data.Mouse.Flags, input.Data.Mouse.Data);
        try
        {
            guard.Write(report);
            guard.Flush();
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
            throw new RemoteFault("INPUT_GUARD_UNAVAILABLE", "入力解放役へ報告できないため、入力を止めました。");
        }
    }

    private static Input PhysicalKey(string code, bool down)
    {
        var key = Keys[code];
        return Keyboard(0, (ushort)(key & 0xFF), KeyScanCode | (key > 0xFF ? KeyExtended : 0) | (down ? 0 : KeyUp));
    }

    private static Input Keyboard(ushort virtualKey, ushort scanCode, uint flags) =>
        new() { Type = 1, Data = new InputData { Keyboard = new KeyboardInput { VirtualKey = virtualKey, ScanCode = scanCode, Flags = flags } } };

    private static Input Mouse(uint flags, uint data) =>
        new() { Type = 0, Data = new InputData { Mouse = new MouseInput { Flags = flags, Data = data } } };
}
