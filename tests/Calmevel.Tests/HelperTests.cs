using Calmevel.Core;
using Calmevel.Core.Tunnel;
using Calmevel.Tunnel;

namespace Calmevel.Tests;

public class HelperTests
{
    /// <summary>
    /// Each call uses a fresh controller and records every State the event reports, in order.
    /// </summary>
    static async Task<(HelperStatus Final, List<TunnelState> States)> Start(HelperRequest request)
    {
        var controller = new TunnelController();
        var states = new List<TunnelState>();
        controller.StatusChanged += s => states.Add(s.State);
        await controller.StartAsync(request);
        return (controller.Status, states);
    }

    [Fact]
    public async Task StartWithoutTheEngineEndsDisconnectedWithoutAKillSwitch()
    {
        // This expects no engine/xray.exe next to the tests, so Start fails at the file check
        // before the kill switch is enabled.
        var (status, states) = await Start(new HelperRequest { Type = "start", Config = "{}", KillSwitch = true, RulesDir = Path.GetTempPath() });
        Assert.Equal(TunnelState.Disconnected, status.State);
        Assert.StartsWith("The Xray engine is missing from the app.", status.Error);
        Assert.False(status.Blocking);
        Assert.Equal(TunnelState.Connecting, states[0]);
        Assert.Equal(TunnelState.Disconnected, states[^1]);
    }

    [Theory]
    [InlineData("rules", null, "The rules folder must be a local folder.")]
    [InlineData(@"\\server\share\rules", null, "The rules folder must be a local folder.")]
    [InlineData(null, 80, "The local proxy port must be between 1024 and 65535.")]
    public async Task UnsafeRequestsAreRefused(string? rulesDir, int? port, string error)
    {
        // Config "{}" is never used; the rules-folder and port checks fail first.
        var (status, _) = await Start(new HelperRequest { Type = "start", Config = "{}", RulesDir = rulesDir, LocalProxyPort = port });
        Assert.Equal((TunnelState.Disconnected, error), (status.State, status.Error));
    }

    [Fact]
    public void ExitsArePublishedEmptyFirstThenEachInItsOwnSlot()
    {
        var published = new List<RouteExits>();
        var recorder = new ExitsRecorder("server-p", published.Add);
        // The non-primary tag is recorded first, so slots are shown to be independent of order.
        recorder.Record("server-o", new RouteExits.Exit { Error = "timed out" });
        recorder.Record("server-p", new RouteExits.Exit { Country = "DE", Ip = "203.0.113.7" });

        // One empty publish from the constructor plus one per Record.
        Assert.Equal(3, published.Count);
        Assert.Empty(published[0].Exits);
        Assert.Equal(["server-o"], published[1].Exits.Keys);
        Assert.Equal(("DE", "timed out"), (published[2].PrimaryExit!.Country, published[2].Exits["server-o"].Error));
    }
}
