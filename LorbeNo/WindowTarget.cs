/*
 * Describes a chosen top-level window by its handle, the id of the process that owned it and its
 * title, and wraps the user32 and kernel32 calls used to inspect and activate windows.
 * Native.Target is the way to build one: it asks for the owning process first and returns null
 * when none is found, so a record never carries process id 0. Titles are read with
 * InternalGetWindowText, so reading one never waits on the owning thread.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LorbeNo;

/// <summary>
/// A top-level window and the process that owned it when it was chosen. A handle can be reused by
/// another window, so the process id is checked with it.
/// </summary>
public sealed record WindowTarget(nint Handle, int ProcessId, string Title)
{
    // 窓の情報はmessageを送らずに読む。所有threadが待機中でも止まらない。
    internal static class Native
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(nint handle);
        [DllImport("user32.dll")]
        internal static extern bool IsWindow(nint window);
        [DllImport("user32.dll")]
        internal static extern bool IsWindowVisible(nint window);
        [DllImport("user32.dll")]
        internal static extern bool IsWindowEnabled(nint window);
        [DllImport("user32.dll")]
        internal static extern nint GetWindow(nint window, uint command);
        [DllImport("user32.dll")]
        internal static extern nint GetAncestor(nint window, uint flags);
        [DllImport("user32.dll")]
        internal static extern nint GetForegroundWindow();
        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(nint window);
        /// <summary>
        /// GetWindowThreadProcessId returns the owning thread id, or 0 on failure; ProcessOf uses
        /// that 0 to report a vanished window.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(nint window, out int processId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int InternalGetWindowText(nint window, StringBuilder text, int capacity);
        /// <summary>
        /// SetLastError lets a caller read the failure code after a 0 return.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int GetClassName(nint window, StringBuilder name, int capacity);

        /// <summary>
        /// 0 when the window no longer exists.
        /// </summary>
        internal static int ProcessOf(nint window) => GetWindowThreadProcessId(window, out var id) == 0 ? 0 : id;

        // GetWindowTextは同じprocessの窓へWM_GETTEXTを送るため、内部の文字列を直接読む。
        internal static string Title(nint window)
        {
            // The buffer holds 512 characters, and longer titles are cut to fit.
            var text = new StringBuilder(512);
            // The returned length is ignored, so a failed read gives an empty title rather than an
            // error.
            InternalGetWindowText(window, text, text.Capacity);
            return text.ToString();
        }

        /// <summary>
        /// The `is var id and not 0` pattern binds the id and rejects 0 in one test, so a window
        /// that has gone gives null.
        /// </summary>
        internal static WindowTarget? Target(nint window) =>
            ProcessOf(window) is var id and not 0 ? new WindowTarget(window, id, Title(window)) : null;
    }
}
