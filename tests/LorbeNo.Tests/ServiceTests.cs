using System.Runtime.InteropServices;
using System.Text;
using LorbeNo.Service;
using LorbeNo.Shared;
using Xunit;

namespace LorbeNo.Tests;

public class ServiceTests
{
    [Theory]
    // Commands the service forwards to the worker.
    [InlineData(false, "select", "{\"type\":\"select\",\"window\":3,\"processId\":7}")]
    [InlineData(false, "start", "{\"type\":\"start\",\"videoPort\":65535,\"audioPort\":1,\"quality\":\"smooth\",\"encoder\":\"auto\"}")]
    [InlineData(false, "control", "{\"type\":\"control\",\"message\":{\"type\":\"key\"}}")]
    [InlineData(false, "stop", "{\"type\":\"stop\",\"stopId\":9}")]
    [InlineData(false, "repaint", "{\"type\":\"repaint\",\"videoSsrc\":4294967295}")]
    [InlineData(false, "shutdown", "{\"type\":\"shutdown\"}")]
    // Events the worker sends back.
    [InlineData(true, "worker_ready", "{\"type\":\"worker_ready\",\"processId\":5,\"sessionId\":1,\"isSystem\":true,\"uiAccess\":false,\"desktopThreadId\":8}")]
    [InlineData(true, "confirmation_changed", "{\"type\":\"confirmation_changed\",\"eventId\":\"0123456789abcdef0123456789abcdef\",\"active\":false}")]
    [InlineData(true, "confirmation_monitor_status", "{\"type\":\"confirmation_monitor_status\",\"available\":true,\"code\":\"\",\"message\":\"\"}")]
    [InlineData(true, "confirmation_monitor_status", "{\"type\":\"confirmation_monitor_status\",\"available\":false,\"code\":\"DESKTOP_UNAVAILABLE\",\"message\":\"x\"}")]
    [InlineData(true, "stats", "{\"type\":\"stats\",\"fps\":30,\"anything\":[1]}")]
    [InlineData(true, "send", "{\"type\":\"send\",\"message\":{\"type\":\"windows\"}}")]
    [InlineData(true, "status", "{\"type\":\"status\",\"state\":\"stopped\",\"stopId\":9}")]
    [InlineData(true, "status", "{\"type\":\"status\",\"state\":\"running\",\"message\":\"\"}")]
    [InlineData(true, "fault", "{\"type\":\"fault\",\"code\":\"X\",\"message\":\"y\"}")]
    public void ProtocolLetsEachSideSendItsMessages(bool fromWorker, string type, string line) =>
        Assert.Equal(type, Protocol.Validate(Encoding.UTF8.GetBytes(line), fromWorker));

    [Theory]
    // Each side's messages are refused from the other side.
    [InlineData(true, "{\"type\":\"stop\",\"stopId\":1}")]
    [InlineData(false, "{\"type\":\"fault\",\"code\":\"X\",\"message\":\"y\"}")]
    [InlineData(false, "{\"type\":\"execute\",\"path\":\"cmd\"}")]
    [InlineData(false, "[\"stop\"]")]
    [InlineData(false, "{\"type\":7}")]
    [InlineData(false, "{\"type\":\"stop\",\"stopId\":1,\"type\":\"stop\"}")]
    [InlineData(false, "{\"type\":\"stop\",\"stopId\":0}")]
    [InlineData(false, "{\"type\":\"stop\",\"stopId\":1.5}")]
    [InlineData(false, "{\"type\":\"select\",\"hwnd\":3,\"processId\":7}")]
    [InlineData(false, "{\"type\":\"select\",\"window\":3,\"processId\":2147483648}")]
    [InlineData(false, "{\"type\":\"start\",\"videoPort\":1,\"audioPort\":1,\"quality\":\"\",\"encoder\":\"e\"}")]
    [InlineData(false, "{\"type\":\"repaint\",\"videoSsrc\":\"1\"}")]
    [InlineData(false, "{\"type\":\"control\",\"message\":[]}")]
    [InlineData(true, "{\"type\":\"worker_ready\",\"processId\":5,\"sessionId\":0,\"isSystem\":true,\"uiAccess\":true,\"desktopThreadId\":8}")]
    [InlineData(true, "{\"type\":\"worker_ready\",\"processId\":5,\"sessionId\":1,\"isSystem\":1,\"uiAccess\":true,\"desktopThreadId\":8}")]
    [InlineData(true, "{\"type\":\"confirmation_changed\",\"eventId\":\"01234567-89ab-cdef-0123-456789abcdef\",\"active\":true}")]
    [InlineData(true, "{\"type\":\"confirmation_monitor_status\",\"available\":true,\"code\":\"X\",\"message\":\"\"}")]
    [InlineData(true, "{\"type\":\"confirmation_monitor_status\",\"available\":false,\"code\":\"OTHER\",\"message\":\"x\"}")]
    [InlineData(true, "{\"type\":\"confirmation_monitor_status\",\"available\":false,\"code\":\"DESKTOP_ATTACH_FAILED\",\"message\":\" \"}")]
    [InlineData(true, "{\"type\":\"status\",\"state\":\"stopped\"}")]
    [InlineData(true, "{\"type\":\"status\",\"state\":\"running\",\"stopId\":1}")]
    [InlineData(true, "{\"type\":\"fault\",\"code\":\"\",\"message\":\"y\"}")]
    public void ProtocolRefusesHostileOrMisdirectedMessages(bool fromWorker, string line) =>
        Assert.Throws<InvalidDataException>(() => Protocol.Validate(Encoding.UTF8.GetBytes(line), fromWorker));

    [Fact]
    public async Task JsonLinesCarriesLinesAcrossReadsUntilTheEnd()
    {
        using var stream = new MemoryStream();
        // The middle line outgrows one read buffer, so the reader must carry the rest over.
        var longLine = Encoding.ASCII.GetBytes(new string('x', 70_000));
        await JsonLines.WriteAsync(stream, "{\"type\":\"shutdown\"}"u8.ToArray(), default);
        await JsonLines.WriteAsync(stream, longLine, default);
        await JsonLines.WriteAsync(stream, ""u8.ToArray(), default);
        stream.Position = 0;
        var lines = new JsonLines(stream);
        Assert.Equal("shutdown", Protocol.Validate(await lines.ReadAsync(), false));
        Assert.Equal(longLine, await lines.ReadAsync());
        Assert.Empty((await lines.ReadAsync())!);
        Assert.Null(await lines.ReadAsync());
        Assert.Null(await lines.ReadAsync());
    }

    [Fact]
    public async Task JsonLinesAcceptsExactlyOneMebibyte()
    {
        var exact = Enumerable.Repeat((byte)' ', JsonLines.MaxLine).Append((byte)'\n').ToArray();
        Assert.Equal(JsonLines.MaxLine, (await new JsonLines(new MemoryStream(exact)).ReadAsync())!.Length);
        var over = Enumerable.Repeat((byte)' ', JsonLines.MaxLine + 1).Append((byte)'\n').ToArray();
        await Assert.ThrowsAsync<InvalidDataException>(() => new JsonLines(new MemoryStream(over)).ReadAsync());
    }

    [Fact]
    public async Task JsonLinesRefusesAStreamEndingInsideALine() =>
        await Assert.ThrowsAsync<EndOfStreamException>(() =>
            new JsonLines(new MemoryStream("{\"type\""u8.ToArray())).ReadAsync());

    [Theory]
    [InlineData("--self-test", nameof(Command.SelfTest))]
    [InlineData("--self-test-token", nameof(Command.SelfTestToken))]
    [InlineData("--self-test-pipe", nameof(Command.SelfTestPipe))]
    [InlineData("--install", nameof(Command.Install))]
    [InlineData("--uninstall", nameof(Command.Uninstall))]
    [InlineData("--start", nameof(Command.Start))]
    [InlineData("--stop", nameof(Command.Stop))]
    public void ParseMapsEachCommand(string argument, string expected) =>
        Assert.Equal(Enum.Parse<Command>(expected), ServiceManager.Parse([argument]));

    [Fact]
    public void ParseRunsTheServiceWithoutArgumentsAndRefusesRepeatsAndOtherCase()
    {
        Assert.Equal(Command.Service, ServiceManager.Parse([]));
        Assert.Throws<ArgumentException>(() => ServiceManager.Parse(["--start", "--start"]));
        Assert.Throws<ArgumentException>(() => ServiceManager.Parse(["--START"]));
    }

    [Fact]
    public void BadArgumentExitsWithTwo()
    {
        var error = Console.Error;
        try
        {
            Console.SetError(TextWriter.Null);
            Assert.Equal(2, LorbeNo.Service.Program.Main(["--invalid-cleanup-test"]));
        }
        finally { Console.SetError(error); }
    }

    [Fact]
    public void ResolveKeepsTheServiceInsideProgramFiles()
    {
        var root = Path.Combine(Path.GetTempPath(), "pf");
        var service = Installation.Resolve(Path.Combine(root, "App", "bin", "..", "LorbeNo.Service.exe"), root + Path.DirectorySeparatorChar);
        Assert.Equal(Path.Combine(root, "App"), service.Directory);
        Assert.Equal(root, service.ProgramFiles);
        foreach (var invalid in new[]
        {
            Path.Combine(root, "LorbeNo.Service.exe"),
            Path.Combine(root + "Other", "App", "LorbeNo.Service.exe"),
            Path.Combine(root, "App", "..", "..", "LorbeNo.Service.exe"),
            Path.Combine(root, "App", "other.exe"),
            "LorbeNo.Service.exe"
        })
            Assert.Throws<InvalidOperationException>(() => Installation.Resolve(invalid, root));
        Assert.Throws<InvalidOperationException>(() => Installation.Resolve(Path.Combine(root, "App", "LorbeNo.Service.exe"), "pf"));
    }

    [Fact]
    public void NativeStructuresHaveTheirWin64Sizes()
    {
        Assert.Equal(104, Marshal.SizeOf<Native.StartupInfo>());
        Assert.Equal(144, Marshal.SizeOf<Native.ExtendedLimits>());
        Assert.Equal(64, Marshal.SizeOf<Native.BasicLimits>());
        Assert.Equal(48, Marshal.SizeOf<Native.JobAccounting>());
        Assert.Equal(28, Marshal.SizeOf<Native.ServiceStatus>());
        Assert.Equal(24, Marshal.SizeOf<Native.SecurityAttributes>());
        Assert.Equal(24, Marshal.SizeOf<Native.ProcessInformation>());
        Assert.Equal(16, Marshal.SizeOf<Native.ServiceTableEntry>());
        Assert.Equal(40, Marshal.SizeOf<InputGuardian.Input>());
    }

    [Fact]
    public void GuardianSelfTestKeepsWhatIsHeld() => InputGuardian.SelfTest();

    [Fact]
    public void GuardianAppliesAButtonPressedAndReleasedInOneReportAsReleased()
    {
        var guardian = new InputGuardian();
        // XDOWN|XUP for XBUTTON1 while LEFTDOWN stays: only the left button is left to release.
        guardian.Apply(Encoding.UTF8.GetString(InputGuardian.MouseReport(0x2 | 0x80 | 0x100, 1)));
        // A wheel turn holds nothing.
        guardian.Apply(Encoding.UTF8.GetString(InputGuardian.MouseReport(0x800, 120)));
        Assert.Equal(["m4/0"], guardian.Releases().Select(InputGuardian.Describe));
    }

    [Theory]
    [InlineData("{\"type\":\"inject\",\"vk\":1,\"scan\":0,\"flags\":0}")]
    [InlineData("{\"type\":\"key\",\"vk\":65536,\"scan\":0,\"flags\":0}")]
    [InlineData("{\"type\":\"key\",\"vk\":65,\"flags\":0}")]
    [InlineData("{\"type\":\"mouse\",\"flags\":-1,\"data\":0}")]
    public void GuardianRefusesMalformedReports(string line)
    {
        var guardian = new InputGuardian();
        Assert.Throws<InvalidDataException>(() => guardian.Apply(line));
        Assert.Empty(guardian.Releases());
    }
}
