using System.Net;
using System.Net.Http;

namespace Calmevel.Core.Tunnel;

/// <summary>
/// Asks a subscription server what exit address it hands out — through that server's own local
/// proxy port — for the page that compares routes.
///
/// This runs while the real VPN is up, so the only way to learn where a given server exits is to
/// push a request through that server's own port.
/// </summary>
public static class ExitProbe
{
    /// <summary>Asks the probe and returns what exit it saw; when no attempt produced one, the last error.</summary>
    public static async Task<RouteExits.Exit> RunAsync(ProbeSpec probe, int attempts, CancellationToken ct)
    {
        var error = "no response";
        // Zero or negative attempts skip the loop and return "no response".
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                // A new handler per attempt so a failed proxy connection is not reused on the
                // retry.
                using var handler = new HttpClientHandler
                {
                    Proxy = new WebProxy($"http://127.0.0.1:{probe.Port}")
                    {
                        Credentials = new NetworkCredential(probe.User, probe.Pass),
                    },
                    UseProxy = true,
                };
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };

                // Plain HTTP on purpose: the request passes through the server's local HTTP proxy
                // port, and the trace body reports the address the request left from.
                using var response = await http.GetAsync(
                    "http://cp.cloudflare.com/cdn-cgi/trace", ct);
                if (!response.IsSuccessStatusCode)
                {
                    error = $"HTTP {(int)response.StatusCode}";
                    // A non-success status counts as a failed attempt and retries; only the last
                    // error is kept.
                    continue;
                }

                var text = await response.Content.ReadAsStringAsync(ct);
                return new RouteExits.Exit { Country = Country(text), Ip = Ip(text) };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from the caller propagates; an HttpClient timeout also
                // surfaces as TaskCanceledException and is caught next as "timed out".
                throw;
            }
            catch (TaskCanceledException)
            {
                error = "timed out";
            }
            catch (Exception e)
            {
                // The inner exception usually names the socket or proxy failure, which is more
                // telling than HttpRequestException's own message.
                error = e.InnerException?.Message ?? e.Message;
            }
        }
        return new RouteExits.Exit { Error = error };
    }

    /// <summary>The country code a /cdn-cgi/trace body reports, or null — never a guess.</summary>
    public static string? Country(string text)
    {
        foreach (var line in text.Split('\n').Select(l => l.Trim()))
        {
            // A two-letter uppercase code only; "loc=us" is accepted as "US", while "loc=XX" or a
            // three-letter value gives null.
            if (line.StartsWith("loc=", StringComparison.Ordinal)
                && line[4..].ToUpperInvariant() is string loc and { Length: 2 }
                && loc.All(c => c is >= 'A' and <= 'Z')
                && loc != "XX") // trace's own "unknown" marker, not an answer
                return loc;
        }
        return null;
    }

    /// <summary>The exit address a /cdn-cgi/trace body reports, or null.</summary>
    public static string? Ip(string text)
    {
        foreach (var line in text.Split('\n').Select(l => l.Trim()))
        {
            // The address is returned as written only when it parses as IPv4 or IPv6, so junk
            // after "ip=" is ignored.
            if (line.StartsWith("ip=", StringComparison.Ordinal)
                && IPAddress.TryParse(line[3..], out _))
                return line[3..];
        }
        return null;
    }
}
