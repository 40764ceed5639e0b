using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Calmevel.Core.Tunnel;

namespace Calmevel.Tunnel;

internal sealed class PipeServer
{
    // Request lines are small; the cap is checked before parsing.
    private const int MaxLine = 8 * 1024 * 1024;

    private readonly string _name;
    private readonly SecurityIdentifier _allowed;
    private readonly TunnelController _controller;
    private readonly CancellationTokenSource _quit;
    private readonly List<Channel<string>> _clients = new();
    private int _idleVersion;

    public PipeServer(string name, SecurityIdentifier allowed, TunnelController controller, CancellationTokenSource quit)
    {
        _name = name;
        _allowed = allowed;
        _controller = controller;
        _quit = quit;
        controller.StatusChanged += Broadcast;
    }

    // Armed when the last client disconnects. The app normally reconnects within
    // moments, so the version check lets that reconnect cancel the pending stop.
    private void ArmIdleStop(TimeSpan delay)
    {
        // Every arm gets a new version; only the most recent arm can still match when its delay
        // ends.
        var version = Interlocked.Increment(ref _idleVersion);
        _ = Task.Run(async () =>
        {
            await Task.Delay(delay);
            lock (_clients)
            {
                // Both checks are needed: a client may have connected and left again during the
                // delay, leaving the list empty but the version bumped, and that newer disconnect
                // arms its own stop.
                if (_clients.Count > 0 || version != _idleVersion)
                    return;
            }

            if (_controller.Status.IsActive || _controller.Status.Blocking)
            {
                Log.Write("no app connected: stopping the tunnel");
                await _controller.StopAsync();
            }
        });
    }

    public async Task RunAsync()
    {
        var security = new PipeSecurity();
        // Deny network logons so this admin endpoint can't be
        // remote-controlled over a share; local + system access stays allowed.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(_allowed, PipeAccessRights.ReadData | PipeAccessRights.WriteData
            | PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadExtendedAttributes
            | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes
            | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.FullControl, AccessControlType.Allow));

        var tasks = new List<Task>();
        while (!_quit.IsCancellationRequested)
        {
            // A fresh instance is created per connection, so another client can connect while
            // earlier ones are still served.
            var pipe = NamedPipeServerStreamAcl.Create(_name, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 64 * 1024, 64 * 1024, security);
            try
            {
                await pipe.WaitForConnectionAsync(_quit.Token);
            }
            catch (OperationCanceledException)
            {
                pipe.Dispose();
                break;
            }
            tasks.Add(Task.Run(() => Serve(pipe)));
            // Finished client tasks are pruned so the list only holds live connections for the
            // final wait.
            tasks.RemoveAll(t => t.IsCompleted);
        }

        // Let connected clients finish their final status lines briefly before exit.
        try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
    }

    private async Task Serve(NamedPipeServerStream pipe)
    {
        using var owned = pipe;
        // Capacity 32 with DropOldest means TryWrite always succeeds; when the writer falls
        // behind, the oldest queued lines are discarded and only the newest 32 remain.
        var outbox = Channel.CreateBounded<string>(new BoundedChannelOptions(32)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
        });
        lock (_clients) _clients.Add(outbox);
        // Bumping the version here makes any pending idle stop see a mismatch and return, even if
        // this client disconnects again before it fires.
        Interlocked.Increment(ref _idleVersion); // a (re)connect cancels a pending idle stop
        using var reader = new StreamReader(pipe, Encoding.UTF8);

        // Dedicated writer loop: broadcasts and replies are buffered here, so a
        // slow client backs up (and is dropped by its bounded channel) instead of
        // stalling the core's log/status callbacks that produce the events.
        var writerTask = Task.Run(async () =>
        {
            try
            {
                var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                await foreach (var line in outbox.Reader.ReadAllAsync())
                    await writer.WriteLineAsync(line);
            }
            catch (Exception)
            {
                // Broken pipe / cancelled — this client is gone.
            }
        });

        try
        {
            // Each client receives the current status as soon as it connects, before it sends any
            // request.
            Enqueue(outbox, _controller.Status);
            await foreach (var line in ReadLinesAsync(reader))
            {
                // Null marks a request that exceeded MaxLine; the connection stays open and
                // reading continues.
                if (line is null)
                {
                    Log.Write("dropped an oversized request");
                    continue;
                }

                HelperRequest? request;
                // Malformed JSON is ignored line by line rather than closing the connection.
                try { request = JsonSerializer.Deserialize<HelperRequest>(line, HelperPipe.Options); }
                catch { continue; }

                switch (request?.Type)
                {
                    case "start":
                        // Start and stop run off this loop, so the reader keeps taking requests;
                        // their results reach clients through StatusChanged broadcasts.
                        _ = Task.Run(() => _controller.StartAsync(request));
                        break;
                    case "stop":
                        _ = Task.Run(_controller.StopAsync);
                        break;
                    case "shutdown":
                        // The window is quitting: the tunnel stops, then the helper itself.
                        _ = Task.Run(async () => { await _controller.StopAsync(); _quit.Cancel(); });
                        break;
                    case "status":
                        Enqueue(outbox, _controller.Status);
                        break;
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            bool idle;
            lock (_clients)
            {
                _clients.Remove(outbox);
                idle = _clients.Count == 0;
            }
            // Completing the channel ends the writer's ReadAllAsync loop, so the writer can finish
            // once it has sent what is queued.
            outbox.Writer.TryComplete();
            if (idle && !_quit.IsCancellationRequested)
                // Normally only a transient close: the app reconnects on its own.
                // A reconnect within the grace period cancels, otherwise the tunnel stops.
                ArmIdleStop(TimeSpan.FromSeconds(8));

            // The pipe is disposed when this method returns, so the writer gets at most one second
            // to send its remaining lines first.
            try { await writerTask.WaitAsync(TimeSpan.FromSeconds(1)); } catch { }
        }
    }

    // Splits the stream into lines like ReadLine, but never holds more than
    // MaxLine characters of one line; a longer line is skipped and yielded as null.
    private static async IAsyncEnumerable<string?> ReadLinesAsync(StreamReader reader)
    {
        var line = new StringBuilder();
        var oversized = false;
        var afterCr = false;
        var buffer = new char[4096];
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory())) > 0)
        {
            for (var i = 0; i < read; i++)
            {
                var c = buffer[i];
                if (c == '\n' && afterCr)
                {
                    afterCr = false;
                    continue;
                }
                // A lone '\r' ends a line and sets this flag, so a '\n' that directly follows is
                // swallowed and "\r\n" yields one line, not an extra empty one.
                afterCr = c == '\r';
                if (c == '\n' || c == '\r')
                {
                    yield return oversized ? null : line.ToString();
                    line.Clear();
                    oversized = false;
                    continue;
                }
                if (oversized)
                    continue;
                // Once the cap is hit, the partial text is dropped and the rest of the line is
                // skipped up to the next terminator, which then yields null.
                if (line.Length >= MaxLine)
                {
                    oversized = true;
                    line.Clear();
                    continue;
                }
                line.Append(c);
            }
        }

        // Text left when the stream ends without a terminator still counts as a line; an empty
        // tail yields nothing.
        if (oversized)
            yield return null;
        else if (line.Length > 0)
            yield return line.ToString();
    }

    private void Broadcast(HelperStatus status)
    {
        Channel<string>[] targets;
        // The list is copied under the lock so enqueuing never happens while holding it.
        lock (_clients) targets = _clients.ToArray();
        foreach (var client in targets)
            Enqueue(client, status);
    }

    private static void Enqueue(Channel<string> outbox, HelperStatus status)
        => outbox.Writer.TryWrite(JsonSerializer.Serialize(status, HelperPipe.Options));
}
