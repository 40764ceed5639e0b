/*
 * Measures one outbound by running a throwaway Xray whose only inbound is an HTTP proxy on a free
 * loopback port and whose only outbound is the given one, then timing a GET of a trace URL through
 * it. TestAsync feeds the config on stdin, polls the port until it accepts TCP, sends the request,
 * and kills the process tree on every exit path. Output and error lines collect in a shared log,
 * which FirstProblem mines for a readable reason when Xray exits, never listens or the request
 * fails. Failures come back as a result with only Error set.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Calmevel.Core.Config;

namespace Calmevel.Core.Tunnel;

/// <summary>
/// Ok needs both: a result built by Fail has a null latency and a message, while a success has a
/// latency and a null error.
/// </summary>
public sealed record ServerTestResult(int? LatencyMs, string? Country, string? Ip, string? Error)
{
    /// <summary>A request went through: there is a latency and no error.</summary>
    public bool Ok => Error is null && LatencyMs is not null;
}

/// <summary>
/// Test one server by actually connecting through it:
/// a small Xray with this outbound, proxied to by an HTTP probe
/// </summary>
public static class ServerTester
{
    public static async Task<ServerTestResult> TestAsync(
        string xrayPath,
        JsonObject outbound,
        CancellationToken ct = default,
        string? traceUrl = null,
        TimeSpan? timeout = null)
    {
        if (!File.Exists(xrayPath)) return Fail("The Xray engine is missing from the app.");
        // The default of ten seconds covers the HTTP request alone; waiting for Xray to start has
        // its own five-second limit below.
        timeout ??= TimeSpan.FromSeconds(10);
        traceUrl ??= "http://cp.cloudflare.com/cdn-cgi/trace";

        var ob = Js.CloneObject(outbound);
        // As the only outbound it is also Xray's default route, so everything arriving on the test
        // inbound goes through it; any sendThrough source address is dropped.
        ob["tag"] = "proxy";
        ob.Remove("sendThrough");

        var port = TunnelPlanner.FreeLoopbackPorts(1)[0];
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning" },
            ["inbounds"] = new JsonArray(
                new JsonObject
                {
                    ["protocol"] = "http",
                    ["listen"] = "127.0.0.1",
                    ["port"] = port,
                    ["tag"] = "test-in",
                }),
            ["outbounds"] = new JsonArray(ob),
        };

        var log = new StringBuilder();
        // Output and error events are raised on separate threads, so the appends and
        // FirstProblem's read share a lock on log.
        void Line(string? line)
        {
            if (line is null) return;
            lock (log) { log.AppendLine(line); }
        }

        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(xrayPath, "run -format json -c stdin:")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            },
        };
        process.OutputDataReceived += (_, e) => Line(e.Data);
        process.ErrorDataReceived += (_, e) => Line(e.Data);

        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // The arguments tell Xray to read a JSON config from stdin; closing the stream ends
            // that input so Xray can parse it and start.
            await process.StandardInput.WriteAsync(config.ToJsonString());
            process.StandardInput.Close();

            var listening = false;
            // Polls for up to five seconds: a successful TCP connect means the HTTP inbound is up,
            // a refused connect waits 60 ms and retries, and an exited process fails at once with
            // its logged reason.
            var until = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < until && !ct.IsCancellationRequested)
            {
                if (process.HasExited)
                    return Fail(FirstProblem(log) ?? "Xray stopped unexpectedly.");
                try
                {
                    using var probe = new TcpClient();
                    await probe.ConnectAsync(IPAddress.Loopback, port, ct);
                    listening = true;
                    break;
                }
                catch (SocketException) { await Task.Delay(60, ct); }
            }
            if (!listening) return Fail(FirstProblem(log) ?? "Xray didn’t start.");

            using var handler = new HttpClientHandler
            {
                Proxy = new WebProxy($"http://127.0.0.1:{port}"),
                UseProxy = true,
            };
            using var http = new HttpClient(handler) { Timeout = timeout.Value };

            // The timing covers the whole request and body read through the proxy, so it includes
            // setting up the connection through the server, not just a round trip.
            var clock = Stopwatch.StartNew();
            using var response = await http.GetAsync(traceUrl, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            clock.Stop();
            if (!response.IsSuccessStatusCode) return Fail($"HTTP {(int)response.StatusCode}");

            // Country and IP are taken from the trace body by ExitProbe.
            return new ServerTestResult((int)clock.ElapsedMilliseconds,
                ExitProbe.Country(body), ExitProbe.Ip(body), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's token counts as cancellation; an HttpClient timeout also throws
            // TaskCanceledException but leaves ct untouched, so it falls to the next handler and
            // reads Timed out.
            return Fail("Cancelled");
        }
        catch (TaskCanceledException) { return Fail("Timed out"); }
        catch (HttpRequestException e)
        {
            // Xray's log is tried first, then the inner exception's message, then the outer one.
            return Fail(FirstProblem(log) ?? e.InnerException?.Message ?? e.Message);
        }
        catch (Exception e) { return Fail(e.Message); }
        finally
        {
            // Kill(true) takes the whole process tree; the wait is capped at two seconds, and any
            // exception, such as for a process that never started, is ignored so cleanup cannot
            // replace the result.
            try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(2000); } }
            catch { }
        }
    }

    private static ServerTestResult Fail(string message) => new(null, null, null, message);

    /// <summary>Xray’s own words about why it didn’t start</summary>
    private static string? FirstProblem(StringBuilder log)
    {
        string text;
        lock (log) { text = log.ToString(); }
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // Picks the last line mentioning Failed to start, else the last containing error, else the
        // last non-empty line; a 200-character line comes back as its first 160 characters plus an
        // ellipsis, and an empty log gives null so callers use their own message.
        var reason = lines.LastOrDefault(l => l.Contains("Failed to start", StringComparison.OrdinalIgnoreCase))
                     ?? lines.LastOrDefault(l => l.Contains("error", StringComparison.OrdinalIgnoreCase))
                     ?? lines.LastOrDefault();
        return reason is null ? null : reason.Length <= 160 ? reason : reason[..160] + "…";
    }
}
