/*
 * Runs a delegate on a new MTA thread named LorbeNo.Desktop and blocks until it finishes, then
 * returns its int result or rethrows its exception with the original stack.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace LorbeNo;

// user32/WGCの処理を専用のMTA threadで実行し、例外は呼び出し元へ戻す。
internal static class DesktopThread {
  [DllImport("kernel32.dll")]
  internal static extern uint GetCurrentThreadId();

  internal static int Run(Func<int> action) {
    var code = 0; ExceptionDispatchInfo? failure = null;
    var thread = new Thread(() => { try { code = action(); } catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); } }) {
      Name = "LorbeNo.Desktop"
    };
    thread.SetApartmentState(ApartmentState.MTA);
    thread.Start(); thread.Join(); failure?.Throw();
    return code;
  }
}
