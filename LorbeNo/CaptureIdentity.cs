using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace LorbeNo;

/// <summary>
/// Who the encoder processes run as. The worker runs with the service's SYSTEM token in the user's
/// session: window capture needs the signed-in user, and only SYSTEM can reach the secure desktop.
/// </summary>
internal static class CaptureIdentity
{
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int session, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out SafeAccessTokenHandle token);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    // 画面の取得方式に合う利用者のprimary tokenを返す。呼び出し元が破棄する。
    internal static SafeAccessTokenHandle UserToken(bool secure)
    {
        // ASSIGN_PRIMARY, DUPLICATE, IMPERSONATE and QUERY cover CreateProcessAsUser and
        // CreateEnvironmentBlock.
        using var current = System.Diagnostics.Process.GetCurrentProcess();
        SafeAccessTokenHandle token;
        if (secure ? OpenProcessToken(current.Handle, 0xF, out token) : WTSQueryUserToken(current.SessionId, out token))
            return token;
        var error = Marshal.GetLastWin32Error();
        token.Dispose();
        throw new RemoteFault("CAPTURE_IDENTITY_FAILED", $"画面を取得する利用者を確認できませんでした（{error}）。");
    }

    /// <summary>
    /// The pipe the audio encoder reads samples from. Only the token's user may open it, only for
    /// reading, and the name cannot be taken first by another process.
    /// </summary>
    internal static NamedPipeServerStream AudioPipe(string name, SafeAccessTokenHandle token)
    {
        using var reader = new WindowsIdentity(token.DangerousGetHandle());
        using var self = WindowsIdentity.GetCurrent();
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(self.User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(reader.User!, PipeAccessRights.Read | PipeAccessRights.Synchronize, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 0, 0, security);
    }

    // 接続したのが起動した音声の圧縮processであることを確かめる。
    internal static void VerifyAudioReader(NamedPipeServerStream pipe, int processId)
    {
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var client))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "音声の受け取り先を確認できませんでした。");
        if (client != processId) throw new InvalidDataException("音声の受け取り先が圧縮processと一致しません。");
    }
}
