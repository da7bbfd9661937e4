using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace LorbeNo.Service;

internal static class ServiceManager
{
    /// <summary>
    /// Rights on the service handle cover querying and changing its configuration, querying its
    /// status, starting, stopping and deletion, so one handle serves every command.
    /// </summary>
    private const uint Access = 0x10037;
    private const string DisplayName = "OL RemoteWindow";
    [DllImport("advapi32",EntryPoint = "OpenSCManagerW",CharSet = CharSet.Unicode,SetLastError = true)]
    private static extern ScHandle OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32",EntryPoint = "OpenServiceW",CharSet = CharSet.Unicode,SetLastError = true)]
    private static extern ScHandle OpenServiceW(ScHandle manager, string name, uint access);
    [DllImport("advapi32",EntryPoint = "CreateServiceW",CharSet = CharSet.Unicode,SetLastError = true)]
    private static extern ScHandle CreateServiceW(ScHandle manager, string name, string displayName,
        uint access, uint type, uint startType, uint error, string path, string? group, IntPtr tag,
        string? dependencies, string? account, string password);
    [DllImport("advapi32",EntryPoint = "ChangeServiceConfigW",CharSet = CharSet.Unicode,SetLastError = true)]
    private static extern bool ChangeServiceConfigW(ScHandle service, uint type, uint startType,
        uint error, string path, string? group, IntPtr tag, string? dependencies, string? account,
        string? password, string displayName);
    [DllImport("advapi32",EntryPoint = "ChangeServiceConfig2W",CharSet = CharSet.Unicode,SetLastError = true)]
    private static extern bool ChangeServiceConfig2W(ScHandle service, uint level, ref Description description);
    [DllImport("advapi32",EntryPoint = "ChangeServiceConfig2W",CharSet = CharSet.Unicode,SetLastError = true)]
    private static extern bool ChangeServiceConfig2W(ScHandle service, uint level, ref FailureActions actions);
    [DllImport("advapi32",EntryPoint = "ChangeServiceConfig2W",CharSet = CharSet.Unicode,SetLastError = true)]
    private static extern bool ChangeServiceConfig2W(ScHandle service, uint level, ref FailureFlags flags);
    [DllImport("advapi32",EntryPoint = "QueryServiceConfigW",CharSet = CharSet.Unicode,SetLastError = true)]
    private static extern bool QueryServiceConfigW(ScHandle service, IntPtr config, uint size, out uint needed);
    [DllImport("advapi32",EntryPoint = "QueryServiceStatus",SetLastError = true)]
    private static extern bool QueryServiceStatus(ScHandle service, out Native.ServiceStatus status);
    [DllImport("advapi32",EntryPoint = "StartServiceW",CharSet = CharSet.Unicode,SetLastError = true)]
    private static extern bool StartServiceW(ScHandle service, uint count, IntPtr arguments);
    [DllImport("advapi32",EntryPoint = "ControlService",SetLastError = true)]
    private static extern bool ControlService(ScHandle service, uint control, out Native.ServiceStatus status);
    [DllImport("advapi32",EntryPoint = "DeleteService",SetLastError = true)]
    private static extern bool DeleteService(ScHandle service);
    [DllImport("advapi32",EntryPoint = "CloseServiceHandle")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// No argument is the entry point the Service Control Manager uses. Matching is exact and
    /// case-sensitive, and more than one argument is rejected rather than partly obeyed.
    /// </summary>
    internal static Command Parse(string[] args)
    {
        if(args.Length == 0) return Command.Service;
        if(args.Length > 1) throw new ArgumentException("サービス操作は1個だけ指定してください。");
        return args[0] switch
        {
            "--self-test" => Command.SelfTest,
            "--self-test-token" => Command.SelfTestToken,
            "--self-test-pipe" => Command.SelfTestPipe,
            "--install" => Command.Install,
            "--uninstall" => Command.Uninstall,
            "--start" => Command.Start,
            "--stop" => Command.Stop,
            _ => throw new ArgumentException("サービスの引数が不正です。")
        };
    }
    internal static int Execute(Command command)
    {
        using var identity = WindowsIdentity.GetCurrent();
        // LocalSystem passes without the Administrators role check.
        if(!identity.IsSystem && !new WindowsPrincipal(identity).IsInRole(
            WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("サービス操作は管理者として実行してください。");
        var location = Installation.Location();
        if(command == Command.Install) Installation.PrepareProtection();
        else Installation.Validate(command == Command.Start);
        // Create access on the manager is requested only for install; every other command needs
        // just connect.
        using var manager = OpenSCManagerW(null, null,
            command == Command.Install ? 3u : 1u);
        if(manager.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        var service = OpenServiceW(manager, "LorbeNo", Access);
        var created = false;
        if(service.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            service.Dispose();
            // 1060 means the service is not registered. Stop and uninstall then succeed without
            // printing a message, while start fails with this error.
            if(error != 1060) throw new Win32Exception(error);
            if(command == Command.Uninstall || command == Command.Stop) return 0;
            if(command != Command.Install) throw new Win32Exception(error);
            // Protection for a new registration is applied before the service exists. For an
            // existing one it is applied only after the service has been stopped.
            Installation.Protect();
            created = true;
            service = CreateServiceW(manager,
                "LorbeNo",
                DisplayName,
                Access,
                0x10,
                2,
                1,
                Quote(location.Service),
                null,
                IntPtr.Zero,
                null,
                "LocalSystem",
                "");
            if(service.IsInvalid)
            {
                service.Dispose();
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        using(service)
        {
            if(command == Command.Install)
            {
                // An existing service is stopped before its configuration is rewritten, so the
                // restart picks up the new settings.
                Stop(service);
                if(!created) Installation.Protect();
                // For ChangeServiceConfigW, null leaves a field unchanged and an empty string
                // clears it. The load order group is cleared and dependencies are kept.
                Native.Check(ChangeServiceConfigW(service,
                    0x10,
                    2,
                    1,
                    Quote(location.Service),
                    "",
                    IntPtr.Zero,
                    null,
                    "LocalSystem",
                    "",
                    DisplayName),
                    "ChangeServiceConfigW");
                var description = new Description { Text = "選択したウィンドウと確認ポップアップの取得・入力を同じ接続で扱います。" };
                Native.Check(ChangeServiceConfig2W(service,
                    1,
                    ref description),
                    "ChangeServiceConfig2W");
                ConfigureRecovery(service);
                Start(service);
            }
            else
            {
                // Start, stop and uninstall act only on a registration whose path, account and
                // type match this location, so another service with the same name is never driven.
                VerifyRegistration(service, location.Service);
                if(command == Command.Start) Start(service);
                else Stop(service);
                // The service is stopped before deletion. Deletion completes only after the handle
                // closes, which happens when this block ends.
                if(command == Command.Uninstall)
                    Native.Check(DeleteService(service), "DeleteService");
            }
        }
        if(command == Command.Uninstall) WaitForDeletion(manager);
        Console.WriteLine(command switch
        {
            Command.Install => "OL RemoteWindowサービスを登録・更新し、起動しました。",
            Command.Uninstall => "OL RemoteWindowサービスの登録を削除しました。",
            Command.Start => "OL RemoteWindowサービスを起動しました。",
            _ => "OL RemoteWindowサービスを停止しました。"
        });
        return 0;
    }
    private static string Quote(string path) => "\"" + path + "\"";
    private static void VerifyRegistration(ScHandle service, string executable)
    {
        // The first call uses an empty buffer to learn the required size. A zero size means it
        // failed for a reason other than buffer length.
        QueryServiceConfigW(service, IntPtr.Zero, 0, out var needed);
        if(needed == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        var pointer = Marshal.AllocHGlobal((int)needed);
        try
        {
            Native.Check(QueryServiceConfigW(service, pointer, needed, out _),
                "QueryServiceConfigW");
            var config = Marshal.PtrToStructure<Config>(pointer);
            if(!string.Equals(config.BinaryPath, Quote(executable), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(config.Account, "LocalSystem", StringComparison.OrdinalIgnoreCase)
                || config.Type != 0x10)
            {
                throw new InvalidOperationException(
                    "登録済みサービスがこの配置先のLocalSystemサービスではありません。");
            }
        }
        finally { Marshal.FreeHGlobal(pointer); }
    }
    private static Native.ServiceStatus Status(ScHandle service)
    {
        Native.Check(QueryServiceStatus(service, out var status), "QueryServiceStatus");
        return status;
    }
    private static void Start(ScHandle service)
    {
        // States are 1 stopped, 2 start pending, 3 stop pending and 4 running. A pending stop is
        // allowed to finish before starting again.
        var state = Status(service).CurrentState;
        if(state == 4) return;
        if(state == 3) Wait(service, 1);
        if(state != 2 && !StartServiceW(service, 0, IntPtr.Zero))
        {
            var error = Marshal.GetLastWin32Error();
            // 1056 means another caller started the service first, which counts as success.
            if(error != 1056) throw new Win32Exception(error);
        }
        Wait(service, 4);
    }
    private static void Stop(ScHandle service)
    {
        var state = Status(service).CurrentState;
        if(state == 1) return;
        var timer = Stopwatch.StartNew();
        // A stop control is not accepted while a start is pending, so this waits up to 20 s for
        // startup to settle.
        while(state == 2)
        {
            if(timer.Elapsed >= TimeSpan.FromSeconds(20))
                throw new TimeoutException("起動中のサービスを停止できませんでした。");
            Thread.Sleep(100);
            state = Status(service).CurrentState;
        }
        if(state == 1) return;
        if(state != 3 && !ControlService(service, 1, out _))
        {
            var error = Marshal.GetLastWin32Error();
            // 1062 means the service stopped on its own in the meantime.
            if(error != 1062) throw new Win32Exception(error);
        }
        Wait(service, 1);
    }
    /// <summary>
    /// The timeout counts from the last progress, not from the first call. The timer restarts
    /// whenever the checkpoint rises or the state changes. With a WaitHint of 3000 and a stalled
    /// checkpoint, the wait fails 3 s after the last change. A hint of 0 is treated as 20 s.
    /// </summary>
    private static void Wait(ScHandle service, uint target)
    {
        var timer = Stopwatch.StartNew();
        uint checkpoint = 0, state = uint.MaxValue;
        while(true)
        {
            var status = Status(service);
            if(status.CurrentState == target) return;
            // If the service stops while a start is awaited, its exit code is raised, or 1067 when
            // it reported 0.
            if(target == 4 && status.CurrentState == 1)
                throw new Win32Exception(unchecked((int)(status.Win32ExitCode == 0 ? 1067 : status.Win32ExitCode)));
            if(status.CheckPoint > checkpoint || status.CurrentState != state)
            {
                checkpoint = status.CheckPoint;
                state = status.CurrentState;
                timer.Restart();
            }
            var waitHint = status.WaitHint == 0 ? 20000U : status.WaitHint;
            if(timer.ElapsedMilliseconds >= waitHint) break;
            Thread.Sleep(100);
        }
        throw new TimeoutException("サービスの状態変更が進みませんでした。");
    }
    /// <summary>
    /// The first failure restarts the service after 5000 ms and the second does nothing. The
    /// failure count resets after 86400 s, which is one day. The action array lives on the stack,
    /// so it is valid only until the call below returns.
    /// </summary>
    private static unsafe void ConfigureRecovery(ScHandle service)
    {
        var actions = stackalloc RecoveryAction[2];
        actions[0] = new RecoveryAction
        {
            Type = 1,
            Delay = 5000
        };
        actions[1] = new RecoveryAction
        {
            Type = 0,
            Delay = 0
        };
        var failure = new FailureActions
        {
            ResetPeriod = 86400,
            RebootMessage = "",
            Command = "",
            Count = 2,
            Actions = (IntPtr)actions
        };
        Native.Check(ChangeServiceConfig2W(service,
            2,
            ref failure),
            "ChangeServiceConfig2W");
        // With 0, recovery runs only when the process ends without reporting a stop, not when it
        // stops with a nonzero exit code.
        var flags = new FailureFlags { OnNonCrashFailures = 0 };
        Native.Check(ChangeServiceConfig2W(service,
                4,
                ref flags),
            "ChangeServiceConfig2W");
    }
    private static void WaitForDeletion(ScHandle manager)
    {
        var timer = Stopwatch.StartNew();
        while(true)
        {
            using var service = OpenServiceW(manager, "LorbeNo", 4);
            var error = Marshal.GetLastWin32Error();
            if(service.IsInvalid && error == 1060) return;
            // 1072 means the service is marked for deletion because a handle is still open
            // somewhere, so polling continues up to 20 s.
            if(service.IsInvalid && error != 1072) throw new Win32Exception(error);
            if(timer.Elapsed >= TimeSpan.FromSeconds(20))
                throw new TimeoutException("サービス登録の削除完了を確認できませんでした。");
            Thread.Sleep(100);
        }
    }
    internal static void SelfTest()
    {
        // These sizes hold only for a 64-bit process. For Config, three uints padded to 16 bytes,
        // two pointers reach 32, Tag padded reaches 40, and three more pointers give 64.
        if(Marshal.SizeOf<Config>() != 64 || Marshal.SizeOf<Description>() != 8
            || Marshal.SizeOf<FailureActions>() != 40 || Marshal.SizeOf<RecoveryAction>() != 8
            || Marshal.SizeOf<FailureFlags>() != 4)
            throw new Exception("SCMのWin32構造体サイズが不正です。");
        foreach(var expected in new[]
        {
            ("--install", Command.Install),
            ("--uninstall", Command.Uninstall),
            ("--start", Command.Start),
            ("--stop", Command.Stop),
            ("--self-test", Command.SelfTest)
        })
        {
            if(Parse([expected.Item1]) != expected.Item2)
                throw new Exception("サービス操作の解釈が不正です。");
        }
        if(Parse([]) != Command.Service) throw new Exception("SCM入口の解釈が不正です。");
        foreach(var invalid in new[]
        {
            new[] { "--install", @"C:\arbitrary.exe" },
            new[] { "--install", "--start" },
            new[] { "--delete" },
            new[] { "--self-test", "--install" },
            new[] { "--INSTALL" }
        })
        {
            try
            {
                _ = Parse(invalid);
                throw new Exception("不正なサービスCLIを受理しました。");
            }
            catch(ArgumentException) { }
        }
        Console.WriteLine("サービスCLIの解釈・余分な引数の拒否に成功しました。");
    }
    /// <summary>
    /// The handle is closed with CloseServiceHandle. Zero or -1 marks a failed open.
    /// </summary>
    private sealed class ScHandle:SafeHandleZeroOrMinusOneIsInvalid
    {
        public ScHandle() : base(true) { }
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    [StructLayout(LayoutKind.Sequential,CharSet = CharSet.Unicode)]
    private struct Config
    {
        public uint Type;
        public uint StartType;
        public uint ErrorControl;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string BinaryPath;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? LoadOrderGroup;
        public uint Tag;
        public IntPtr Dependencies;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Account;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string DisplayName;
    }
    [StructLayout(LayoutKind.Sequential,CharSet = CharSet.Unicode)]
    private struct Description
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Text;
    }
    [StructLayout(LayoutKind.Sequential,CharSet = CharSet.Unicode)]
    private struct FailureActions
    {
        public uint ResetPeriod;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? RebootMessage;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Command;
        public uint Count;
        public IntPtr Actions;
    }
    private struct FailureFlags
    {
        public uint OnNonCrashFailures;
    }
    private struct RecoveryAction
    {
        public uint Type;
        public uint Delay;
    }
}
