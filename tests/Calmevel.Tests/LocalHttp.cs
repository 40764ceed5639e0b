using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Calmevel.Tests;

/// <summary>A one-request-per-connection HTTP server on 127.0.0.1 for the tests: each request's path
/// goes to <c>answer</c>, which gives the status and the body; status 0 never answers.</summary>
sealed class LocalHttp : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    public List<string> Paths { get; } = [];
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public LocalHttp(Func<string, (int Status, byte[] Body)> answer)
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(_stop.Token); } catch { return; }
                _ = Task.Run(async () =>
                {
                    using var c = client;
                    var stream = c.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var request = await reader.ReadLineAsync() ?? "";
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    var path = request.Split(' ').ElementAtOrDefault(1) ?? "";
                    lock (Paths) Paths.Add(path);
                    var (status, body) = answer(path);
                    if (status == 0) { try { await Task.Delay(Timeout.Infinite, _stop.Token); } catch { } return; }
                    var head = $"HTTP/1.1 {status} X\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(body).ToArray());
                });
            }
        });
    }

    public void Dispose() { _stop.Cancel(); _listener.Stop(); }
}

/// <summary>Sends every request to the local server, keeping its path: how the tests reach the
/// real download addresses without the internet.</summary>
sealed class ToLocal(int port) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
        return base.SendAsync(request, ct);
    }
}

/// <summary>A fresh folder under the system temp folder, removed afterwards.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("calmevel-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}
