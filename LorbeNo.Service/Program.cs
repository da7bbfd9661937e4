using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using LorbeNo.Shared;

namespace LorbeNo.Service;

internal static class Program
{
    private const string ServiceName = "LorbeNo";
    private const uint StopPending = 3;
    private static readonly object statusLock = new();
    // Held in fields: the SCM calls them through native pointers for the life of the process.
    private static readonly Native.ServiceMain serviceMain = RunService;
    private static readonly Native.ServiceHandler handler = Control;
    private static readonly CancellationTokenSource stop = new();
    private static nint statusHandle;
    // 0x10 is SERVICE_WIN32_OWN_PROCESS.
    private static Native.ServiceStatus status = new() { ServiceType = 0x10 };

    internal static int Main(string[] args)
    {
        Command command;
        try { command = ServiceManager.Parse(args); }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 2;
        }
        try
        {
            switch (command)
            {
                case Command.Service:
                    // Returns once the service has stopped. Run from a console it fails with 1063.
                    Native.Check(Native.StartServiceCtrlDispatcherW(
                        [new() { Name = ServiceName, Main = serviceMain }, new()]), "StartServiceCtrlDispatcherW");
                    return 0;
                case Command.SelfTest:
                    return Protocol.SelfTest();
                case Command.SelfTestToken:
                    SelfTestToken();
                    return 0;
                case Command.SelfTestPipe:
                    Broker.SelfTestPipeAsync().GetAwaiter().GetResult();
                    Console.WriteLine("限定権限パイプで命令とイベントを往復できました。");
                    return 0;
                default:
                    return ServiceManager.Execute(command);
            }
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    private static void RunService(int count, nint arguments)
    {
        statusHandle = Native.RegisterServiceCtrlHandlerExW(ServiceName, handler, 0);
        if (statusHandle == 0)
        {
            Native.LogError("サービス制御ハンドラーを登録できません（" + Marshal.GetLastWin32Error() + "）。");
            return;
        }
        SetState(2);
        uint exitCode = 0;
        try
        {
            var broker = new Broker(Installation.Validate());
            broker.RunAsync(stop.Token, () => SetState(4)).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception exception)
        {
            Native.LogError("サービスを停止しました: " + exception);
            // ERROR_SERVICE_SPECIFIC_ERROR: the cause is in the event log.
            exitCode = 1066;
        }
        SetState(1, exitCode);
    }

    private static uint Control(uint control, uint eventType, nint eventData, nint context)
    {
        // 4 (interrogate) asks only for the status the SCM already holds.
        if (control == 4) return 0;
        // ERROR_CALL_NOT_IMPLEMENTED for everything but stop (1).
        if (control != 1) return 120;
        SetState(StopPending);
        // Cancelled off this thread, so the broker's cleanup never runs on the control dispatcher.
        _ = stop.CancelAsync();
        return 0;
    }

    private static void SetState(uint state, uint exitCode = 0)
    {
        lock (statusLock)
        {
            status.CurrentState = state;
            // Stop is accepted only once running, when the broker's pipe exists.
            status.ControlsAccepted = state == 4 ? 1u : 0u;
            status.Win32ExitCode = exitCode;
            status.ServiceSpecificExitCode = exitCode == 1066 ? 1u : 0u;
            status.CheckPoint = 0;
            // ServiceManager.Wait gives up after WaitHint without progress; each stop step (worker,
            // guard: up to 5 s) raises the checkpoint sooner.
            status.WaitHint = state is 2 or StopPending ? 10000u : 0u;
            // A failed report leaves the SCM to time out; nothing here could repair it.
            _ = Native.SetServiceStatus(statusHandle, ref status);
        }
    }

    /// <summary>
    /// Raises the stop checkpoint while a stop is pending; does nothing otherwise (a session ending
    /// on its own, the self-tests).
    /// </summary>
    internal static void ReportStopProgress()
    {
        lock (statusLock)
        {
            if (status.CurrentState != StopPending) return;
            status.CheckPoint++;
            _ = Native.SetServiceStatus(statusHandle, ref status);
        }
    }

    private static void SelfTestToken()
    {
        // 8 is TOKEN_QUERY.
        Native.Check(Native.OpenProcessToken(Native.GetCurrentProcess(), 8, out var token), "OpenProcessToken");
        using (token)
        {
            var session = Native.TokenSession(token);
            var logon = Native.LogonSid(token);
            if (session != (uint)System.Diagnostics.Process.GetCurrentProcess().SessionId)
                throw new Exception("トークンのセッションが現在のprocessと一致しません。");
            // Logon SIDs are S-1-5-5-X-Y.
            if (!logon.StartsWith("S-1-5-5-", StringComparison.Ordinal))
                throw new Exception("トークンのログオンSIDが不正です: " + logon);
            Console.WriteLine($"現在のprocessのトークンからセッション{session}とログオンSID {logon} を取得しました。");
        }
    }
}

internal static class Installation
{
    /// <summary>
    /// Owners and allow-rule holders must be one of these SIDs; compared ordinally against
    /// SecurityIdentifier.Value, which is always upper-case "S-1-..." form.
    /// </summary>
    private static readonly HashSet<string> Administrators = new(StringComparer.Ordinal)
    {
        "S-1-5-18",
        "S-1-5-32-544",
        "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"
    };

    // 0x40000000 = GENERIC_WRITE, 0x10000000 = GENERIC_ALL
    private const FileSystemRights Mutation =
        FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories |
        FileSystemRights.AppendData | FileSystemRights.WriteData |
        FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.WriteAttributes | FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership |
        (FileSystemRights)0x40000000 | (FileSystemRights)0x10000000;

    internal static (string Service, string Directory, string ProgramFiles) Location()
    {
        string service = Environment.ProcessPath ?? throw new InvalidOperationException("サービスの配置先を取得できません。");
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return Resolve(service, programFiles);
    }

    internal static (string Service, string Directory, string ProgramFiles) Resolve(string service, string programFiles)
    {
        // Relative paths are rejected before GetFullPath so nothing resolves against the current
        // directory; the bare file name case in SelfTest depends on this.
        if (!Path.IsPathFullyQualified(service) || !Path.IsPathFullyQualified(programFiles))
            throw new InvalidOperationException("配置先は絶対パスが必要です。");

        // GetFullPath collapses ".." first, so "OL RemoteWindow\bin\..\X" is accepted while "OL
        // RemoteWindow\..\..\X" lands in the drive root and fails the prefix test.
        service = Path.GetFullPath(service);
        // The trailing separator is trimmed so the one appended below is never doubled.
        programFiles = Path.TrimEndingDirectorySeparator(Path.GetFullPath(programFiles));

        string? directory = Path.GetDirectoryName(service);
        bool exactName = Path.GetFileName(service).Equals("LorbeNo.Service.exe", StringComparison.OrdinalIgnoreCase);
        // The appended separator keeps "C:\Program FilesOther" from matching, and also rejects a
        // service placed directly in Program Files.
        if (!exactName || directory is null || !directory.StartsWith(programFiles + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("サービスはProgram Filesの管理者保護フォルダーに配置してください。");

        return (service, directory, programFiles);
    }

    internal static string Validate(bool requireWorker = true)
    {
        var location = Location();
        string directory = location.Directory, programFiles = location.ProgramFiles;

        // Ancestors are checked first, so a folder a non-admin could rename or replace fails
        // before its contents are trusted.
        CheckAncestors(directory, programFiles);
        string worker = Path.Combine(directory, "LorbeNo.exe");
        Check(new FileInfo(location.Service));
        // With requireWorker false, a worker that is present is still checked by the tree walk
        // below.
        if (requireWorker) Check(new FileInfo(worker));
        foreach (FileSystemInfo entry in Tree(new DirectoryInfo(directory))) Check(entry);
        return worker;
    }

    internal static void PrepareProtection()
    {
        var location = Location();
        CheckAncestors(location.Directory, location.ProgramFiles);
        // Only existence and reparse points matter here, since Protect replaces every ACL
        // afterwards.
        foreach (FileSystemInfo entry in Tree(new DirectoryInfo(location.Directory))) RequireNormal(entry);
    }

    internal static void Protect()
    {
        PrepareProtection();
        foreach (FileSystemInfo entry in Tree(new DirectoryInfo(Location().Directory)))
        {
            RequireNormal(entry);
            bool directory = entry is DirectoryInfo;
            FileSystemSecurity security = entry is DirectoryInfo ? new DirectorySecurity() : new FileSecurity();
            // Inherited rules are dropped, not copied, so the final ACL is exactly the three rules
            // added below.
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(new SecurityIdentifier("S-1-5-32-544"));

            var inheritance = directory
                ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
                : InheritanceFlags.None;

            foreach (string sid in new[] { "S-1-5-18", "S-1-5-32-544", "S-1-5-32-545" })
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid),
                    sid == "S-1-5-32-545" ? FileSystemRights.Read | FileSystemRights.ReadAndExecute : FileSystemRights.FullControl,
                    inheritance, PropagationFlags.None, AccessControlType.Allow));
            }
            if (entry is DirectoryInfo dir) dir.SetAccessControl((DirectorySecurity)security);
            else ((FileInfo)entry).SetAccessControl((FileSecurity)security);
        }
        // Re-running Validate confirms the rewritten ACLs pass the same checks.
        Validate(requireWorker: true);
    }

    private static void CheckAncestors(string directory, string programFiles)
    {
        RequireNormal(new DirectoryInfo(directory));
        DirectoryInfo? current = new DirectoryInfo(directory).Parent;
        while (current is not null)
        {
            Check(current);
            // The walk stops after checking Program Files itself; reaching the volume root without
            // a match throws.
            if (current.FullName.Equals(programFiles, StringComparison.OrdinalIgnoreCase)) return;
            current = current.Parent;
        }
        throw new InvalidOperationException("配置先の祖先をProgram Filesまで検証できません。");
    }

    private static IEnumerable<FileSystemInfo> Tree(DirectoryInfo root)
    {
        // Each entry is tested before descending, so a junction or symlink inside the tree aborts
        // the walk instead of being followed.
        RequireNormal(root);
        yield return root;
        foreach (FileSystemInfo entry in root.EnumerateFileSystemInfos())
        {
            RequireNormal(entry);
            if (entry is DirectoryInfo directory)
                foreach (FileSystemInfo child in Tree(directory)) yield return child;
            else yield return entry;
        }
    }

    private static void RequireNormal(FileSystemInfo entry)
    {
        // Refresh discards cached attributes so the test reflects the entry as it is now.
        entry.Refresh();
        if (!entry.Exists || entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidOperationException("配置先が存在しないか再解析ポイントです: " + entry.FullName);
    }

    private static void Check(FileSystemInfo entry)
    {
        RequireNormal(entry);
        FileSystemSecurity security = entry is DirectoryInfo directory
            ? directory.GetAccessControl()
            : ((FileInfo)entry).GetAccessControl();
        CheckSecurity(security, entry.FullName);
    }

    private static void CheckSecurity(FileSystemSecurity security, string path)
    {
        // A null DACL grants everyone full access yet yields no rules below, so it must be
        // rejected explicitly.
        var descriptor = new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0);
        if (descriptor.DiscretionaryAcl is null)
            throw new InvalidOperationException("配置先のDACLが全アクセスを許可しています: " + path);

        var owner = security.GetOwner(typeof(SecurityIdentifier));
        if (owner is null || !Administrators.Contains(owner.Value))
            throw new InvalidOperationException("配置先の所有者が管理者ではありません: " + path);

        // Inherited rules are included, so a writable parent's propagated grant is caught too.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // InheritOnly rules do not apply to this object; its children are checked on their
            // own.
            bool applies = !rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly);
            // Deny rules are ignored; a single allow rule with any Mutation bit for a non-admin
            // SID fails.
            if (applies && rule.AccessControlType == AccessControlType.Allow
                && (rule.FileSystemRights & Mutation) != 0
                && !Administrators.Contains(rule.IdentityReference.Value))
                throw new InvalidOperationException("配置先に管理者以外の書込権限があります: " + path);
        }
    }

    internal static void SelfTest()
    {
        // Invariant: 配置先は固定名・Program Files配下・意味的に正規化でき、
        // 非管理者の書込みは現在・継承のいずれも拒否される。
        foreach (string valid in new[]
        {
            @"C:\Program Files\OL RemoteWindow\LorbeNo.Service.exe",
            @"c:\PROGRAM FILES\OL RemoteWindow\bin\..\LorbeNo.Service.exe"
        })
            Resolve(valid, @"C:\Program Files");
        foreach (string invalid in new[]
        {
            @"C:\Program Files\LorbeNo.Service.exe",
            @"C:\Program FilesOther\LorbeNo.Service.exe",
            @"C:\Program Files\OL RemoteWindow\..\..\LorbeNo.Service.exe",
            @"C:\Users\public\LorbeNo.Service.exe",
            @"C:\Program Files\OL RemoteWindow\arbitrary.exe",
            "LorbeNo.Service.exe"
        })
        {
            try { Resolve(invalid, @"C:\Program Files"); throw new Exception("不正な配置先を受理しました。"); }
            catch (InvalidOperationException) { }
        }

        var admin = new DirectorySecurity();
        admin.SetOwner(new SecurityIdentifier("S-1-5-32-544"));
        admin.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier("S-1-5-32-545"),
            FileSystemRights.ReadAndExecute,
            AccessControlType.Allow));
        CheckSecurity(admin, "自己テスト");
        admin.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier("S-1-5-32-545"),
            FileSystemRights.Write,
            AccessControlType.Allow));
        try { CheckSecurity(admin, "自己テスト"); throw new Exception("非管理者の書込ACLを受理しました。"); }
        catch (InvalidOperationException) { }
        var nullDacl = new DirectorySecurity();
        // NO_ACCESS_CONTROL yields a null DACL.
        nullDacl.SetSecurityDescriptorSddlForm("O:BAG:BAD:NO_ACCESS_CONTROL");
        try { CheckSecurity(nullDacl, "自己テスト"); throw new Exception("NULL DACLを受理しました。"); }
        catch (InvalidOperationException) { }

        var root = Directory.CreateTempSubdirectory("LorbeNo.Service.Test.");
        try
        {
            string child = root.CreateSubdirectory(Path.Combine("ffmpeg", "bin")).FullName;
            File.WriteAllBytes(Path.Combine(child, "codec.dll"), []);
            FileSystemInfo[] tree = Tree(root).ToArray();
            // Four entries: the root, ffmpeg, bin and codec.dll.
            if (tree.Length != 4 || !tree.Any(x => x.Name == "codec.dll"))
                throw new Exception("入れ子の依存ファイルを検証対象に含めていません。");
        }
        finally { root.Delete(recursive: true); }
        Console.WriteLine("Program Filesのパス境界・固定ファイル名・書込ACL拒否・依存フォルダー再帰検査に成功しました。");
    }
}

/// <summary>
/// Zero and -1 both count as invalid; the parameterless constructor lets marshalling create the
/// handle.
/// </summary>
internal sealed class KernelHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
{
    public KernelHandle() : base(true) { }
    internal KernelHandle(nint value) : base(true) { SetHandle(value); }
    protected override bool ReleaseHandle() => Native.CloseHandle(handle);
}
