using LorbeNo;
using LorbeNo.Shared;
using Xunit;

namespace LorbeNo.Tests;

// Text input without Windows: InputController.Inject stands in for SendInput.
public sealed class InputTextTests : IDisposable
{
    private readonly Func<InputGuardian.Input[], uint> original = InputController.Inject;
    private readonly List<int> calls = [];

    public void Dispose() => InputController.Inject = original;

    private void Accept(Func<int, uint> accepted) =>
        InputController.Inject = inputs => { calls.Add(inputs.Length); return accepted(inputs.Length); };

    [Fact]
    public void TextClosesTheImeThenSendsEachUtf16UnitDownAndUp()
    {
        // U+1F600 is two UTF-16 units; each goes as its own KEYEVENTF_UNICODE press and release.
        Assert.Equal([(0x1A, 0, 0u), (0x1A, 0, 2u), (0, 0xD83D, 4u), (0, 0xD83D, 6u), (0, 0xDE00, 4u), (0, 0xDE00, 6u)],
            InputController.TextKeys("\U0001F600").Select(key => ((int)key.VirtualKey, (int)key.ScanCode, key.Flags)));
    }

    [Fact]
    public void TextFailsUnlessWindowsTakesEveryInputAndIsNotResent()
    {
        Accept(count => (uint)count - 1);
        Assert.Equal("INPUT_DENIED", Assert.Throws<RemoteFault>(() => InputController.TypeText("日本語")).Code);
        Accept(_ => 0);
        Assert.Equal("INPUT_DENIED", Assert.Throws<RemoteFault>(() => InputController.TypeText("の")).Code);
        Assert.Equal([8, 4], calls);
    }

    [Fact]
    public void TextOverTheLimitIsRefusedBeforeAnythingIsSent()
    {
        Accept(count => (uint)count);
        Assert.Equal("TEXT_TOO_LONG", Assert.Throws<RemoteFault>(() => InputController.TypeText(new string('あ', 4097))).Code);
        InputController.TypeText(new string('あ', 4096));
        Assert.Equal([2 + 4096 * 2], calls);
    }

    [Fact]
    public void EmptyTextSendsNothing()
    {
        Accept(_ => 0);
        InputController.TypeText("");
        Assert.Empty(calls);
    }
}
