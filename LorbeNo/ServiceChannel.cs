/*
 * Opens the product's named pipe and checks the server end before any message is exchanged. The
 * pipe handle from CreateFile is wrapped in a NamedPipeClientStream, and the process ID at the
 * server end must equal the one the service manager reports for the LorbeNo service, which must
 * also be in the required state. Only then is the stream handed to a JsonConnection; on every
 * failure the handles are closed and a RemoteFault is thrown.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;

namespace LorbeNo;

public static class ServiceChannel
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafePipeHandle CreateFile(
        string name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(
        nint service, int kind, out ServiceStatusProcess status, int size, out int needed);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint handle);
    /// <summary>通信前に、接続先が実行中の製品のWindowsサービスであることを確認します。</summary>
    public static JsonConnection Connect()
    {
        var pipe = CreateFile("\\\\.\\pipe\\LorbeNo.Service.v1",
            0x0012019B, 0, 0, 3, 0x40000000 | 0x00100000 | 0x00010000, 0);
        if (pipe.IsInvalid)
        {
            // The Win32 error is read before Dispose, which could make further system calls and
            // replace it.
            var error = Marshal.GetLastWin32Error();
            pipe.Dispose();
            throw new RemoteFault("SERVICE_UNAVAILABLE", $"Windowsサービスへ接続できません。インストーラーで修復してください（{error}）。");
        }
        // The stream is created as asynchronous and already connected, and it takes ownership of
        // the handle, so disposing the client also closes the pipe.
        var client = new NamedPipeClientStream(
            PipeDirection.InOut, true, true, pipe);
        try
        {
            VerifyServer(client);
            return new(client);
        }
        catch { client.Dispose(); throw; }
    }
    public static void VerifyServer(NamedPipeClientStream stream)
    {
        // This gets the ID of the process that owns the server end of this pipe, the value
        // compared against the service below.
        if (!GetNamedPipeServerProcessId(stream.SafePipeHandle, out var connectedPid))
            throw new RemoteFault("SERVICE_IDENTITY_FAILED", "サービスの接続先を確認できませんでした。");
        var manager = OpenSCManager(null, null, 1);
        if (manager == 0) throw new RemoteFault("SERVICE_IDENTITY_FAILED", "Windowsのサービス情報を取得できませんでした。");
        try
        {
            var service = OpenService(manager, "LorbeNo", 0x0004);
            if (service == 0) throw new RemoteFault("SERVICE_IDENTITY_FAILED", "製品のサービスが登録されていません。");
            try
            {
                // Verification passes only when the query succeeds, the service reports a nonzero
                // process ID, that ID equals the pipe server's ID and the state equals 4; every
                // other result raises the same error.
                if (!QueryServiceStatusEx(service, 0, out var status,
                        Marshal.SizeOf<ServiceStatusProcess>(), out _) ||
                    status.ProcessId == 0 || status.ProcessId != connectedPid ||
                    status.State != 0x00000004)
                    throw new RemoteFault("SERVICE_IDENTITY_FAILED", "接続先が実行中の製品サービスと一致しません。");
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }
    /// <summary>
    /// The nine sequential uint fields make 36 bytes, the size passed to QueryServiceStatusEx
    /// through Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType, State, Controls, ExitCode,
            SpecificExitCode, Checkpoint, WaitHint, ProcessId, Flags;
    }
}
