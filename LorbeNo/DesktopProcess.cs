/*
 * Starts an external executable on a named desktop of window station winsta0, optionally under a
 * given user token with that user's environment block, and connects its standard input, output and
 * error to three anonymous pipes. The constructor builds an extended startup record whose
 * attribute list passes only the three pipe client ends to the child, then closes this process's
 * copies of them. Callers then use the exposed streams, HasExited and ExitCode, and finish with
 * Stop, TerminateCapture or Dispose. All of these check the same process handle through
 * WaitForExit.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LorbeNo;

// どの実行状態でも同じ入出力を持つ外部実行processの操作。
public sealed class DesktopProcess : IDisposable {
  /// <summary>
  /// Assigned only after creation succeeds, and closed last in Dispose because Stop and HasExited
  /// still need it before then.
  /// </summary>
  private readonly SafeProcessHandle process;

  /// <summary>
  /// Sequential Unicode layout makes the fields marshal in declaration order, with the strings
  /// passed as wide-character pointers.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct StartupInfo {
    public int Size; public string Reserved; public string Desktop; public string Title;
    public uint X; public uint Y; public uint XSize; public uint YSize; public uint XCountChars; public uint YCountChars;
    public uint FillAttribute; public uint Flags; public ushort ShowWindow; public ushort Reserved2;
    public IntPtr ReservedPointer; public IntPtr StandardInput; public IntPtr StandardOutput; public IntPtr StandardError;
  }
  /// <summary>
  /// Its whole size is written into Startup.Size, which places the attribute list right after the
  /// plain startup fields.
  /// </summary>
  private struct StartupInfoEx { public StartupInfo Startup; public IntPtr AttributeList; }
  private struct ProcessInformation { public IntPtr Process; public IntPtr Thread; public int ProcessId; public int ThreadId; }
  [DllImport("kernel32.dll", SetLastError = true)] private static extern uint WaitForSingleObject(SafeProcessHandle process, uint milliseconds);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint code);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateProcess(SafeProcessHandle process, uint code);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, nuint size, IntPtr previous, IntPtr returned);
  [DllImport("kernel32.dll")] private static extern void DeleteProcThreadAttributeList(IntPtr list);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool CreateProcess(string? application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string? directory, ref StartupInfoEx startup, out ProcessInformation process);
  [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool CreateProcessAsUser(SafeAccessTokenHandle token, string? application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string? directory, ref StartupInfoEx startup, out ProcessInformation process);
  [DllImport("userenv.dll", SetLastError = true)]
  private static extern bool CreateEnvironmentBlock(out IntPtr environment, SafeAccessTokenHandle token, bool inherit);
  [DllImport("userenv.dll")]
  private static extern bool DestroyEnvironmentBlock(IntPtr environment);

  public int ProcessId { get; }
  /// <summary>
  /// A zero-millisecond wait returns at once; a failed wait throws instead of reporting false.
  /// </summary>
  public bool HasExited => WaitForExit(0);
  public int ExitCode {
    get { if (!HasExited) throw new InvalidOperationException("圧縮processはまだ終了していません。");
      // The unsigned code is reinterpreted bit for bit, so 0xFFFFFFFF reads as -1.
      if (!GetExitCodeProcess(process, out var code)) throw Error("圧縮processの終了値を取得できませんでした。"); return unchecked((int)code); }
  }
  public StreamWriter StandardInput { get; }
  public StreamReader StandardOutput { get; }
  public StreamReader StandardError { get; }
  /// <summary>
  /// The server ends stay here and the client ends are inheritable; input points outward, so what
  /// this process writes becomes the child's stdin.
  /// </summary>
  private readonly AnonymousPipeServerStream input = new(PipeDirection.Out, HandleInheritability.Inheritable);
  private readonly AnonymousPipeServerStream output = new(PipeDirection.In, HandleInheritability.Inheritable);
  private readonly AnonymousPipeServerStream error = new(PipeDirection.In, HandleInheritability.Inheritable);

  // stdioのhandleだけを継承し、server端は自processから除外する。
  public DesktopProcess(string executable, IReadOnlyList<string> arguments, string desktop, SafeAccessTokenHandle? userToken = null) {
    // This first call passes no list and only reports the needed byte count in size; its false
    // result is expected and ignored.
    nint size = 0; InitializeProcThreadAttributeList(0, 1, 0, ref size);
    var attributes = Marshal.AllocHGlobal(size);
    // Three pointer-sized slots, filled below with the stdin, stdout and stderr client handles.
    var handles = Marshal.AllocHGlobal(nint.Size * 3);
    // Lets the finally block delete the attribute list only if initialization succeeded.
    var initialized = false;
    SafeProcessHandle? owned = null;
    var environment = IntPtr.Zero;
    try {
      if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size)) throw Error("起動属性を初期化できませんでした。");
      initialized = true;
      Marshal.WriteIntPtr(handles, 0, input.ClientSafePipeHandle.DangerousGetHandle());
      Marshal.WriteIntPtr(handles, nint.Size, output.ClientSafePipeHandle.DangerousGetHandle());
      Marshal.WriteIntPtr(handles, nint.Size * 2, error.ClientSafePipeHandle.DangerousGetHandle());
      // Puts the three handles into the attribute list, so creation with inherit set to true hands
      // the child only these handles.
      if (!UpdateProcThreadAttribute(attributes, 0, new IntPtr(0x00020002), handles, (nuint)(nint.Size * 3), IntPtr.Zero, IntPtr.Zero))
        throw Error("起動handleを限定できませんでした。");
      var startup = new StartupInfoEx {
        Startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfoEx>(), Desktop = "winsta0\\" + desktop,
          Flags = 1 | 256, ShowWindow = 0, StandardInput = input.ClientSafePipeHandle.DangerousGetHandle(),
          StandardOutput = output.ClientSafePipeHandle.DangerousGetHandle(), StandardError = error.ClientSafePipeHandle.DangerousGetHandle() },
        AttributeList = attributes
      };
      // The executable is quoted as the first argument too, so ["-i", "x y"] yields "exe" "-i" "x
      // y" with the executable's path in the first quotes; a StringBuilder is used because
      // CreateProcess may write into the command-line buffer.
      var commandLine = new StringBuilder(string.Join(' ', (new[] { executable }).Concat(arguments).Select(QuoteArgument)));
      // Built only when a token is given; passing false takes the variables from the token's user,
      // not from this process. It is freed in finally.
      if (userToken != null && !CreateEnvironmentBlock(out environment, userToken, false)) throw Error("画面取得を行う利用者の環境を取得できませんでした。");
      ProcessInformation result;
      // Both branches start in the executable's folder; the token branch adds one flag and passes
      // the user's environment block.
      var created = userToken == null
        ? CreateProcess(executable, commandLine, IntPtr.Zero, IntPtr.Zero, true, 0x08000000 | 0x00080000, IntPtr.Zero, Path.GetDirectoryName(executable), ref startup, out result)
        : CreateProcessAsUser(userToken, executable, commandLine, IntPtr.Zero, IntPtr.Zero, true, 0x08000000 | 0x00080000 | 0x00000400, environment, Path.GetDirectoryName(executable), ref startup, out result);
      if (!created) throw Error("映像の圧縮processを起動できませんでした。");
      // The handle is wrapped at once so the catch block can still stop the child if a later step
      // throws.
      owned = new SafeProcessHandle(result.Process, true); process = owned; ProcessId = result.ProcessId;
      // The primary thread handle is not used, so it is closed at once.
      WindowTarget.Native.CloseHandle(result.Thread);
      // Once the child holds the client ends, this process drops its copies; otherwise the output
      // pipes would never report end of stream after the child exits.
      input.DisposeLocalCopyOfClientHandle(); output.DisposeLocalCopyOfClientHandle(); error.DisposeLocalCopyOfClientHandle();
      // UTF-8 without a byte-order mark, with AutoFlush, so each write, such as Stop's 'q',
      // reaches the child at once.
      StandardInput = new StreamWriter(input, new UTF8Encoding(false)) { AutoFlush = true };
      StandardOutput = new StreamReader(output, Encoding.UTF8);
      StandardError = new StreamReader(error, Encoding.UTF8);
    } catch (Exception startFailure) {
      try {
        // A child is killed only while still running, and the code waits up to 3 s for it to exit.
        // 258 is the same still-running result that WaitForExit maps to false.
        if (owned != null && WaitForSingleObject(owned, 0) == 258) {
          if (!TerminateProcess(owned, 1)) throw Error("起動途中の圧縮processを終了できませんでした。");
          if (WaitForSingleObject(owned, 3000) != 0) throw new RemoteFault("ENCODER_STOP_FAILED", "起動途中の圧縮processの終了を確認できませんでした。");
        }
      } catch (Exception stopFailure) { throw new AggregateException("圧縮processの起動と終了に失敗しました。", startFailure, stopFailure); }
      finally { owned?.Dispose(); input.Dispose(); output.Dispose(); error.Dispose(); }
      // Once cleanup succeeds, the original start failure is rethrown; a cleanup failure instead
      // throws an AggregateException that carries both errors.
      throw;
    } finally {
      // Runs on success and on failure, because the environment block and the attribute list are
      // only needed while the process is created.
      if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
      if (initialized) DeleteProcThreadAttributeList(attributes);
      Marshal.FreeHGlobal(attributes); Marshal.FreeHGlobal(handles);
    }
  }

  // CommandLineToArgvWで同じ引数へ戻るようにする。
  public static string QuoteArgument(string value) {
    // Every argument is wrapped in quotes. Backslash runs are held back until the next character:
    // before a quote they are doubled plus one, before other characters they are kept, and at the
    // end they are doubled so the closing quote stays unescaped. So a\"b gives "a\\\"b", c:\d\
    // gives "c:\d\\", and an empty string gives "".
    var result = new StringBuilder("\"");
    var slashes = 0; foreach (var c in value) {
      if (c == '\\') { slashes++; continue; }
      if (c == '"') result.Append('\\', slashes * 2 + 1).Append('"'); else result.Append('\\', slashes).Append(c);
      slashes = 0;
    }
    return result.Append('\\', slashes * 2).Append('"').ToString();
  }

  // 終了要求を送って3秒待ち、遅れた時だけ子processを強制終了する。
  public void Stop() {
    if (HasExited) return;
    Exception? writeFailure = null;
    // The stop request is a single 'q' on stdin. If the pipe is already closed or disposed, a
    // child that exits within 1 s still counts as a normal stop.
    try { StandardInput.Write('q'); StandardInput.Flush(); } catch (Exception e) when (e is IOException or ObjectDisposedException) {
      if (HasExited || WaitForExit(1000)) return; writeFailure = e;
    }
    try {
      // Forced termination happens when the write failed or the child ignored the request for 3 s.
      // Each wait here is 3 s, so this step takes up to about 6 s.
      if (writeFailure != null || !WaitForExit(3000)) {
        if (!TerminateProcess(process, 1)) throw Error("映像の圧縮processを終了できませんでした。");
        if (!WaitForExit(3000)) throw new RemoteFault("ENCODER_STOP_FAILED", "映像の圧縮processを終了できませんでした。");
      }
    } catch (Exception stopFailure) when (writeFailure != null) { throw new AggregateException("終了要求とprocessの終了に失敗しました。", writeFailure, stopFailure); }
    // Even after a successful forced stop, a failed request is still reported to the caller as an
    // IOException.
    if (writeFailure != null) throw new IOException("終了要求を送れなかったため、所有する圧縮processを終了しました。", writeFailure);
  }

  // 所有する映像取得processを終了し、実終了を待つ。
  public bool TerminateCapture() {
    // Skips any stop request. It returns false if the child had already exited, and true once this
    // call has killed it and seen it exit within 3 s.
    if (HasExited) return false;
    if (!TerminateProcess(process, 1)) throw Error("所有する映像取得processを終了できませんでした。");
    if (!WaitForExit(3000)) throw new RemoteFault("ENCODER_STOP_FAILED", "映像取得processの実終了を確認できませんでした。");
    return true;
  }

  // processを止めたうえで各handleを破棄し、失敗はまとめて投げる。
  public void Dispose() {
    // Every step runs even if an earlier one throws. A single failure is rethrown with its
    // original stack, and several are wrapped together.
    var failures = new List<Exception>();
    void Attempt(Action action) { try { action(); } catch (Exception e) { failures.Add(e); } }
    Attempt(Stop);
    // Disposing the writer may flush into a closed pipe; that IOException is ignored only once the
    // child has exited.
    Attempt(() => { try { StandardInput.Dispose(); } catch (IOException) when (HasExited) { } });
    Attempt(StandardOutput.Dispose);
    Attempt(StandardError.Dispose);
    Attempt(process.Dispose);
    if (failures.Count == 1) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
    if (failures.Count > 1) throw new AggregateException("圧縮processの後始末で複数の失敗がありました。", failures);
  }

  /// <summary>
  /// 0 means the child has exited, 258 means it is still running when the wait ends, and any other
  /// result becomes a Win32Exception.
  /// </summary>
  private bool WaitForExit(uint milliseconds) => (WaitForSingleObject(process, milliseconds)) switch { 0 => true, 258 => false, _ => throw Error("圧縮processの終了状態を確認できませんでした。") };
  /// <summary>
  /// Must be called right after the failing native call, so the last error it reads belongs to that
  /// call.
  /// </summary>
  private static Win32Exception Error(string message) => new(Marshal.GetLastWin32Error(), message);
}
