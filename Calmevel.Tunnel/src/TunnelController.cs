using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Calmevel.Core;
using Calmevel.Core.Tunnel;

namespace Calmevel.Tunnel;

/// <summary>Drives one tunnel connection — the adapter, Xray, routes and kill switch.</summary>
internal sealed class TunnelController {
    private readonly SemaphoreSlim _gate = new(1, 1); // one operation at a time
    private readonly object _statusLock = new(); // guards _status
    private readonly StringBuilder _xrayLog = new();
    private CancellationTokenSource? _run;
    private Process? _xray;
    private NetworkSetup? _network;
    private HelperStatus _status = new() { State = TunnelState.Disconnected, Version = TunnelHost.Version };
    /// <summary>
    /// Volatile because StopAsync sets it without holding _gate while WatchXrayAsync reads it.
    /// </summary>
    private volatile bool _stopRequested;

    public event Action<HelperStatus>? StatusChanged;

    /// <summary>Read from other threads, so it's taken under the lock.</summary>
    public HelperStatus Status { get { lock (_statusLock) return _status; } }

    /// <summary>
    /// The change runs under the lock, so it must only compute a new status; the event is raised
    /// outside the lock so slow handlers don't hold up readers of Status.
    /// </summary>
    private void Set(Func<HelperStatus, HelperStatus> change) {
        HelperStatus status;
        lock (_statusLock)
            _status = status = change(_status);
        StatusChanged?.Invoke(status);
    }

    public static string EngineDir => Path.Combine(AppContext.BaseDirectory, "engine");
    public static string XrayPath => Path.Combine(EngineDir, "xray.exe");

    public async Task StartAsync(HelperRequest request) {
        await _gate.WaitAsync();
        try {
            // A new start replaces any active session, and the kill switch is dropped with it.
            if (Status.IsActive)
                await StopCoreAsync(keepError: false);
            _stopRequested = false;
            Set(s => s with { State = TunnelState.Connecting, Error = null, Exits = null, ConnectedAt = null });
            _run = new CancellationTokenSource();
            try {
                await ConnectAsync(request, _run.Token);
            } catch (Exception problem) {
                // Anything that goes wrong after xray has started must still tear it down, or it is
                // left running with the kill-switch rules still loaded.
                var reason = problem is OperationCanceledException ? "Connection cancelled" : problem.Message;
                Log.Write($"connect failed: {problem}");
                var log = XrayOutput();
                if (log.Length > 0)
                    Log.Write("connect: xray output was: " + log.Replace("\r", "").Replace("\n", " | "));
                await StopCoreAsync(keepError: true);
                // Blocking tells the window whether the kill switch is still cutting traffic after
                // the failure.
                Set(s => s with { State = TunnelState.Disconnected, Error = reason, Blocking = KillSwitch.Active });
            }
        } finally {
            _gate.Release();
        }
    }

    private async Task ConnectAsync(HelperRequest request, CancellationToken ct) {
        // Only rules files may be read from the user's folder; refuse anything else.
        if (request.RulesDir is { Length: > 0 } rulesDir && (!Path.IsPathFullyQualified(rulesDir) || rulesDir.StartsWith("\\\\", StringComparison.Ordinal)))
            throw new InvalidOperationException("The rules folder must be a local folder.");
        // A null port leaves the choice to the planner; ports below 1024 are refused.
        if (request.LocalProxyPort is { } localPort && localPort is < 1024 or > 65535)
            throw new InvalidOperationException("The local proxy port must be between 1024 and 65535.");
        if (!File.Exists(XrayPath))
            throw new FileNotFoundException("The Xray engine is missing from the app. Reinstall Calmevel.");
        if (!File.Exists(Path.Combine(EngineDir, "wintun.dll")))
            throw new FileNotFoundException("wintun.dll is missing from the app. Reinstall Calmevel.");

        var appConfig = JsonNode.Parse(request.Config ?? throw new InvalidOperationException("No server in the request")) as JsonObject
                     ?? throw new InvalidOperationException("The saved server config isn’t valid");

        await NetworkSetup.CleanLeftoversAsync();
        _network = new NetworkSetup();
        if (!_network.FindPhysical())
            throw new InvalidOperationException("No network connection. Connect to a network and try again.");

        var plan = TunnelPlanner.Plan(appConfig,
                                      rulesDir: request.RulesDir ?? EngineDir,
                                      resolve: hosts => TunnelPlanner.ResolveAll(hosts),
                                      physicalInterface: _network.Physical.Name,
                                      freePorts: TunnelPlanner.FreeLoopbackPorts,
                                      accessLog: request.Verbose ? AccessLogPath() : null,
                                      localProxyPort: request.LocalProxyPort);
        Log.Write($"connect: windows {Environment.OSVersion.Version}, os {RuntimeInformation.OSArchitecture}, app {RuntimeInformation.ProcessArchitecture}");
        Log.Write($"connect: planned {plan.Probes.Count} route(s), {plan.ServerIps.Count} server ip(s), adapter {_network.Physical.Name}, kill switch {request.KillSwitch}");

        // Enabled before Xray starts; if anything below throws, the catch in StartAsync tears down
        // with keepError and an active kill switch stays on.
        if (request.KillSwitch)
            await KillSwitch.EnableAsync(XrayPath, ct);

        // Right after a disconnect Windows may still be holding the local port and the old adapter,
        // so Xray can fail to listen or find the adapter already exists for a few seconds. Retry instead of failing.
        var attempt = 1;
        while (true) {
            StartXray(plan.Config);
            // An Xray still running after 1.2 s is taken as started; a later exit is caught by the
            // checks further down.
            await Task.Delay(1200, ct);
            if (!_xray!.HasExited)
                break;

            var failure = XrayFailure();
            var busyPort = failure.Contains("failed to listen", StringComparison.OrdinalIgnoreCase);
            var busyAdapter = failure.Contains("already exists", StringComparison.OrdinalIgnoreCase);
            // Only a busy port or an existing adapter is retried, up to 5 attempts, about 13.5 s
            // at most.
            if (!(busyPort || busyAdapter) || attempt >= 5) {
                // The port is named only when the user chose it; otherwise Xray's own message is
                // shown.
                if (busyPort && request.LocalProxyPort is { } p)
                    throw new InvalidOperationException($"Port {p} is in use by another program (v2rayN or another proxy?). Close it or choose a different local proxy port in Settings.");
                throw new InvalidOperationException(failure);
            }

            Log.Write($"connect: xray could not start yet ({(busyAdapter ? "old tunnel adapter" : "port busy")}, attempt {attempt}), retrying");
            // The exited process is disposed here because the next StartXray overwrites _xray.
            _xray.Dispose();
            _xray = null;
            if (busyAdapter)
                await NetworkSetup.CleanLeftoversAsync();
            await Task.Delay(1500, ct);
            attempt++;
        }

        var tun = await NetworkSetup.WaitForTun(ct, TimeSpan.FromSeconds(45));
        // Logged before throwing so the log records whether Xray was still running when the
        // adapter never appeared.
        if (tun is null)
            Log.Write($"connect: no '{TunnelPlanner.TunName}' adapter after 45 s (xray running: {!_xray.HasExited}); wintun.dll: {File.Exists(Path.Combine(EngineDir, "wintun.dll"))}");
        // An exited Xray is reported first, since its own output says more than a missing adapter.
        if (_xray.HasExited)
            throw new InvalidOperationException(XrayFailure());
        if (tun is null)
            throw new InvalidOperationException("Xray didn’t create the tunnel adapter. " + XrayFailure());

        Log.Write("connect: tunnel adapter is up, configuring routes");
        await _network.ConfigureAsync(plan.ServerIps, ct);

        Log.Write("connect: routes ready, checking the selected server");
        // The other routes are checked in the background; every result is published as it comes back.
        var recorder = new ExitsRecorder(plan.Probes[0].OutboundTag, exits => Set(s => s with { Exits = exits }));
        foreach (var probe in plan.Probes.Skip(1))
            _ = Task.Run(async () => recorder.Record(probe.OutboundTag, await ExitProbe.RunAsync(probe, attempts: 2, ct)), ct);
        var primary = await ExitProbe.RunAsync(plan.Probes[0], attempts: 3, ct);
        Log.Write("connect: server check -> " + (primary.Error is null ? $"{primary.Country} {primary.Ip}" : "failed: " + primary.Error));
        recorder.Record(plan.Probes[0].OutboundTag, primary);

        // The tunnel can die in the window between the adapter coming up and this check finishing.
        if (_xray.HasExited)
            throw new InvalidOperationException(XrayFailure());

        if (primary.Error is not null)
            throw new InvalidOperationException($"The server didn’t respond ({primary.Error}). Check that it’s online and the link is right.");

        Set(s => s with { State = TunnelState.Connected, ConnectedAt = DateTimeOffset.Now, Blocking = false });
        // Not awaited; it runs until Xray exits or ct is cancelled.
        _ = WatchXrayAsync(_xray, request, ct);
    }

    /// <summary>Verbose logging goes to a shared folder under ProgramData, emptied at the start of each session.</summary>
    private static string AccessLogPath() {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Calmevel", "xray-access.log");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try {
            // Deleting a missing file doesn't throw, so the catch only covers a file in use or
            // denied.
            File.Delete(path); // start each session with an empty log
        } catch {
            // The log is optional, so a file that can't be removed isn't worth failing the session.
        }
        return path;
    }

    private void StartXray(JsonObject config) {
        _xrayLog.Clear();
        var startInfo = new ProcessStartInfo(XrayPath, "run -format json -c stdin:") {
            WorkingDirectory = EngineDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        var xray = Process.Start(startInfo) ?? throw new InvalidOperationException("Couldn’t start Xray");
        Native.KillOnHelperExit(xray);
        // Handlers are attached before the reads begin so no early line is lost.
        xray.OutputDataReceived += (_, e) => CaptureOutput(e.Data);
        xray.ErrorDataReceived += (_, e) => CaptureOutput(e.Data);
        xray.BeginOutputReadLine();
        xray.BeginErrorReadLine();
        // The config goes through stdin and never to disk; closing the stream ends the input that
        // "stdin:" reads.
        xray.StandardInput.Write(config.ToJsonString());
        xray.StandardInput.Close();
        _xray = xray;
    }

    /// <summary>The last 2000 characters of what xray has said so far, newest last.</summary>
    private string XrayOutput() {
        lock (_xrayLog) {
            var text = _xrayLog.ToString().Trim();
            // For example 5000 characters gives the last 2000.
            return text.Length <= 2000 ? text : text[^2000..];
        }
    }

    private string XrayFailure() {
        string output;
        lock (_xrayLog)
            output = _xrayLog.ToString();
        var lines = output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // Prefers the last line with "Failed to start" or "error", else the last line; no output
        // at all gives the generic message.
        var reason = lines.LastOrDefault(l => l.Contains("Failed to start", StringComparison.OrdinalIgnoreCase)
                                           || l.Contains("error", StringComparison.OrdinalIgnoreCase))
                    ?? lines.LastOrDefault();
        return reason is not null ? "Xray: " + reason : "Xray stopped unexpectedly.";
    }

    private async Task WatchXrayAsync(Process xray, HelperRequest request, CancellationToken ct) {
        try {
            await xray.WaitForExitAsync(ct);
        } catch (OperationCanceledException) {
            return;
        }
        // Checked once to skip waiting on the gate, and again under it because a stop or restart
        // may have run in between.
        if (_stopRequested || xray != _xray)
            return; // shutdown, or an Xray we've already replaced

        Log.Write("xray exited unexpectedly: " + XrayFailure());
        await _gate.WaitAsync();
        try {
            if (_stopRequested || xray != _xray)
                return;
            var reason = "The connection was lost. " + XrayFailure();
            // A kill switch the user asked for stays on after a lost connection.
            await StopCoreAsync(keepError: true, keepKillSwitch: request.KillSwitch);
            Set(s => s with { State = TunnelState.Disconnected, Error = reason, Blocking = KillSwitch.Active });
        } finally {
            _gate.Release();
        }
    }

    public async Task StopAsync() {
        // Flag and cancel come before the gate so a connect in progress aborts instead of holding
        // the gate until it finishes.
        _stopRequested = true;
        // An operation inside the gate may have disposed it already; it has cancelled it first.
        try { _run?.Cancel(); } catch (ObjectDisposedException) { }
        await _gate.WaitAsync();
        try {
            Set(s => s with { State = TunnelState.Disconnecting, Error = null });
            await StopCoreAsync(keepError: false);
            Set(s => s with { State = TunnelState.Disconnected, ConnectedAt = null, Exits = null, Error = null, Blocking = false });
        } finally {
            _gate.Release();
        }
    }

    private async Task StopCoreAsync(bool keepError, bool keepKillSwitch = false) {
        var xray = _xray;
        // Cleared before the kill so WatchXrayAsync sees a different _xray and ignores this exit.
        _xray = null;
        if (xray is not null) {
            try {
                if (!xray.HasExited) {
                    xray.Kill(entireProcessTree: true);
                    await xray.WaitForExitAsync();
                }
            } catch {
                // already gone
            }
            xray.Dispose();
        }
        if (_network is not null) {
            await _network.TeardownAsync();
            _network = null;
        }
        // After a failed or lost connection an active kill switch stays on, so traffic stays
        // blocked while the error is shown.
        if (!keepKillSwitch && (!keepError || !KillSwitch.Active))
            await KillSwitch.DisableAsync();
        // Cancelled first, so the background probes of this session stop with it.
        _run?.Cancel();
        _run?.Dispose();
        _run = null;
        Set(s => s with { ConnectedAt = null });
    }

    /// <summary>Service stop: give back the adapter, routes and kill switch if the GUI never sent
    /// disconnect (crash / force-kill). Safe no-op when nothing is connected.</summary>
    public async Task ShutdownAsync() {
        await _gate.WaitAsync();
        try {
            await StopCoreAsync(keepError: false);
        } finally {
            _gate.Release();
        }
    }

    /// <summary>Called after the service (and so the tunnel) is gone: turn the kill switch off
    /// and remove any adapter Xray left behind.</summary>
    public static async Task RecoverAsync() {
        await KillSwitch.DisableAsync();
        await NetworkSetup.CleanLeftoversAsync();
    }

    private void CaptureOutput(string? line) {
        if (line is null)
            return;
        lock (_xrayLog) {
            _xrayLog.AppendLine(line);
            // Over 8000 characters the oldest 4000 are dropped, so 8001 becomes 4001; the cut can
            // fall mid-line.
            if (_xrayLog.Length > 8000)
                _xrayLog.Remove(0, 4000);
        }
    }
}

/// <summary>The result of the probes so far, built up as they come back. Each probe owns its own
/// slot, so they can finish in any order without overwriting each other.</summary>
internal sealed class ExitsRecorder {
    private readonly RouteExits _exits;
    private readonly Action<RouteExits> _publish;
    private readonly object _lock = new();

    public ExitsRecorder(string primary, Action<RouteExits> publish) {
        _exits = new RouteExits { Primary = primary };
        _publish = publish;
        publish(new RouteExits { Primary = primary }); // show the empty list straight away, so the window can start drawing
    }

    public void Record(string tag, RouteExits.Exit exit) {
        RouteExits snapshot;
        lock (_lock) {
            _exits.Exits[tag] = exit;
            // The dictionary is copied under the lock so later Record calls can't change a
            // snapshot already published.
            snapshot = new RouteExits { Primary = _exits.Primary, Exits = new(_exits.Exits) };
        }
        _publish(snapshot);
    }
}
