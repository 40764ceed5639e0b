using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calmevel.Core.Config;
using Calmevel.Core.Tunnel;

namespace Calmevel.Tests;

/// <summary>The server test through the engine stand-in (stubs/xray, handing on to Debian's v2ray),
/// against a vmess server that the test runs itself on 127.0.0.1.</summary>
public class ServerTesterTests
{
    /// <summary>
    /// The same id is used in the server's config and in the vmess link, so the client is accepted.
    /// </summary>
    const string Id = "0f8d6e9a-1c2b-4d3e-8f70-9a1b2c3d4e5f";

    static string Engine()
    {
        // Walks up from the test output folder until a folder holding stubs/xray is found.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "xray"))) return Path.Combine(dir.FullName, "stubs", "xray");
        throw new FileNotFoundException("stubs/xray");
    }

    static int FreePort() => TunnelPlanner.FreeLoopbackPorts(1)[0];

    static async Task<Process> VmessServer(TempDir dir, int port)
    {
        var config = dir.File("server.json");
        // With $$$, only {{{...}}} interpolates, so the single braces stay as JSON.
        File.WriteAllText(config, $$$"""
            {"inbounds":[{"listen":"127.0.0.1","port":{{{port}}},"protocol":"vmess","settings":{"clients":[{"id":"{{{Id}}}"}]}}],
             "outbounds":[{"protocol":"freedom"}]}
            """);
        var server = Process.Start(new ProcessStartInfo("v2ray", $"-c {config}") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Polls up to 100 times at 50 ms, about 5 s, until the port accepts connections.
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient(); await probe.ConnectAsync(IPAddress.Loopback, port); return server; }
            catch (SocketException) { await Task.Delay(50); }
        }
        server.Kill();
        throw new TimeoutException("the test's vmess server didn't start");
    }

    [Fact]
    public async Task TestsAServerThroughTheEngine()
    {
        // The trace answers "loc=de", and the result is expected as "DE".
        using var trace = new LocalHttp(_ => (200, Encoding.ASCII.GetBytes("fl=1\nip=203.0.113.7\nloc=de\n")));
        using var dir = new TempDir();
        var port = FreePort();
        using var server = await VmessServer(dir, port);
        try
        {
            var parsed = ServerParser.ParseServer($"vmess://{Id}@127.0.0.1:{port}?type=tcp#local").Server!;
            var result = await ServerTester.TestAsync(Engine(), parsed.Outbound, traceUrl: $"http://127.0.0.1:{trace.Port}/cdn-cgi/trace");
            Assert.True(result.Ok, result.Error);
            Assert.Equal(("DE", "203.0.113.7"), (result.Country, result.Ip));
            Assert.Contains("/cdn-cgi/trace", trace.Paths);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public async Task AServerThatIsDownOrAMissingEngineFailsWithAReason()
    {
        using var trace = new LocalHttp(_ => (200, Encoding.ASCII.GetBytes("ip=203.0.113.7\nloc=DE\n")));
        // Nothing listens on the fresh port, so this server is down.
        var outbound = ServerParser.ParseServer($"vmess://{Id}@127.0.0.1:{FreePort()}?type=tcp#down").Server!.Outbound;

        var down = await ServerTester.TestAsync(Engine(), outbound, traceUrl: $"http://127.0.0.1:{trace.Port}/cdn-cgi/trace");
        Assert.False(down.Ok);
        Assert.False(string.IsNullOrWhiteSpace(down.Error));
        // A failed tunnel never reaches the trace server.
        Assert.Empty(trace.Paths);

        // A missing engine gives a fixed message without the reinstall hint the helper adds.
        var missing = await ServerTester.TestAsync("/nonexistent/engine/xray.exe", outbound);
        Assert.Equal("The Xray engine is missing from the app.", missing.Error);
    }
}
