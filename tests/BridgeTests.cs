using Xunit;

public class BridgeTests
{
    [Fact]
    public async Task StartsAdvertisesAndStopsOnCtrlC()
    {
        using var bridge = await Bridge.Start("abc");
        Assert.Equal("READY 3001", bridge.Ready);
        Assert.Matches(@"^ADVERTISING f7a42b9c-6d31-4f58-9b47-2f4cce218601 at 127\.0\.0\.1:\d+ 0x100=250C", bridge.Advertising);
        var (exitCode, errors) = await bridge.Stop();
        Assert.Equal(0, exitCode);
        Assert.Contains("STOPPED f7a42b9c-6d31-4f58-9b47-2f4cce218601", errors);
    }
}
