using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Calmevel.App.Services;
using Calmevel.Core;
using Calmevel.Core.Config;
using Calmevel.Core.Tunnel;
using ConfigRouting = Calmevel.Core.Config.Routing;

namespace Calmevel.App.ViewModels;

/// <summary>
/// One row in the Routing card: a rule's target, resolved against the chosen server.
/// </summary>
public sealed record RouteLine(string Id, string Name, RuleTarget Target, string PrimaryId)
{
    public string OutboundTag => Routing.OutboundTag(Target, PrimaryId);
    public bool IsBlock => Target is RuleTarget.BlockTarget;
    public bool IsDirect => Target is RuleTarget.DirectTarget;
}

/// <summary>
/// The client's state for the window and the tray icon: the saved servers, rules and settings,
/// the tunnel status the helper last reported, and whether anything has been changed since the
/// running tunnel was set up.
/// </summary>
/// <remarks>
/// It also starts, stops and switches the tunnel through the helper, and runs the server tests.
/// </remarks>
public sealed partial class AppModel : ObservableObject, INotifyPropertyChanged
{
    public static AppModel Instance { get; } = new();

    public ServerStore Servers { get; }
    public HelperClient Helper { get; } = new HelperClient();
    public RoutingStore Routing { get; }
    public RuleFileStore RuleFiles { get; }
    public AppSettings Settings { get; private set; }

    /// <summary>Raised on the UI thread when the tunnel's state changes, so the tray and the chrome can redraw.</summary>
    public event Action? TunnelChanged;

    private readonly JsonFile<AppSettings> _settingsFile = new(AppPaths.SettingsFile);
    /// <summary>
    /// GetForCurrentThread binds to whichever thread builds the model, so Instance must first be
    /// touched on the UI thread. Otherwise OnUi has no queue to post to.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string? _appError;

    /// <summary>The config the running tunnel was set up with. See `Stale`.</summary>
    private string? _connectedKey;

    /// <summary>
    /// Each server's link by its id, as of the last connect or attach, so the exit countries the
    /// helper reports by outbound tag can be put back on the right server.
    /// </summary>
    private Dictionary<string, string> _connectedUrls = new();

    private AppModel()
    {
        Servers = new ServerStore(AppPaths.ServersFile);
        Routing = new RoutingStore(AppPaths.RoutingFile);
        RuleFiles = new RuleFileStore(AppPaths.RulesDir);
        Settings = _settingsFile.Load();
        // The stores may raise Changed off the UI thread, so the notice is marshalled first. An
        // empty property name tells bindings that every property may have changed.
        Servers.Changed += () => OnUi(() => OnPropertyChanged(string.Empty));
        Routing.Changed += () => OnUi(() => OnPropertyChanged(string.Empty));
        RuleFiles.Changed += () => OnUi(() => OnPropertyChanged(nameof(RuleFiles)));

        // Status is recomputed from Helper on every read, so one refresh of all properties here
        // covers State, Error, Exits and the rest.
        Helper.StatusChanged += status => OnUi(() => OnStatus(status));
    }

    // Listeners are called from a copy of the list, so one that subscribes or unsubscribes while
    // the round is running doesn't upset it, and one that throws is logged without keeping the
    // rest from hearing about the change.
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        foreach (var handler in GetListeners())
        {
            try
            {
                handler(this, e);
            }
            catch (Exception ex)
            {
                App.LogCrash("PropertyChanged listener", ex);
            }
        }
    }

    private PropertyChangedEventHandler[] GetListeners() => _listeners.ToArray();

    /// <summary>Who listens to PropertyChanged; see OnPropertyChanged.</summary>
    private readonly List<PropertyChangedEventHandler> _listeners = new();

    public new event PropertyChangedEventHandler? PropertyChanged
    {
        // Null handlers are ignored. Remove takes out one registration, so a handler added twice
        // must be removed twice.
        add { if (value is not null) _listeners.Add(value); }
        remove { if (value is not null) _listeners.Remove(value); }
    }

    // Bindings subscribe through the interface; they join the same list.
    event PropertyChangedEventHandler? INotifyPropertyChanged.PropertyChanged
    {
        add => PropertyChanged += value;
        remove => PropertyChanged -= value;
    }

    private void OnUi(Action action)
    {
        // On the UI thread the action runs at once instead of being queued, so notices raised
        // there keep their order with the code around them.
        if (_ui.HasThreadAccess) action();
        else _ui.TryEnqueue(() => action());
    }

    public HelperStatus Status => Helper.Status;
    public TunnelState State => Status.State;
    public bool IsConnected => State == TunnelState.Connected;
    public bool IsActive => Status.IsActive;
    /// <summary>
    /// Busy covers the gap before the helper reports Connecting, while rule lists download or the
    /// helper is launched.
    /// </summary>
    public bool IsWorking => Busy || State is TunnelState.Connecting or TunnelState.Disconnecting or TunnelState.Reconnecting;
    public DateTimeOffset? ConnectedAt => IsConnected ? Status.ConnectedAt : null;
    public RouteExits? Exits => Status.Exits;

    /// <summary>
    /// Disconnected while Busy still reads "Connecting…", because ConnectAsync is running but the
    /// helper hasn't moved yet.
    /// </summary>
    public string StatusLabel => State switch
    {
        TunnelState.Connected => "Connected",
        TunnelState.Connecting => "Connecting…",
        TunnelState.Disconnecting => "Disconnecting…",
        TunnelState.Reconnecting => "Reconnecting…",
        _ => Busy ? "Connecting…" : "Disconnected",
    };

    /// <summary>
    /// What to show under the status: the last thing that went wrong. The app's own error (a
    /// list that wouldn't download, a helper that couldn't be reached) wins; the helper's is
    /// shown only while the tunnel is disconnected.
    /// </summary>
    public string? Error => AppError ?? (State is TunnelState.Disconnected ? Status.Error : null);
    /// <summary>
    /// The helper's block is only reported while disconnected.
    /// </summary>
    public bool Blocking => Status.Blocking && State == TunnelState.Disconnected;

    private void OnStatus(HelperStatus status)
    {
        OnPropertyChanged(string.Empty);
        // The helper reports which country each exit sits in, named by outbound tag; the
        // `server-<id>` ones are this app's servers, and their flags are updated from it.
        var exits = status.Exits;
        if (exits is not null)
        {
            foreach (var (tag, e) in exits.Exits)
            {
                // Tags that aren't this app's servers, such as direct or block exits, carry no
                // flag to update.
                if (!tag.StartsWith("server-")) continue;
                if (e.Country is not { } country) continue;
                // For example, "server-abc" gives the id "abc".
                var id = tag["server-".Length..];
                // The link saved at connect time goes with the country. This ties the flag to the
                // link that was running, even if the server has since been edited.
                if (_connectedUrls.TryGetValue(id, out var url)) Servers.SetExitCountry(country, id, url);
            }
        }
        TunnelChanged?.Invoke();
    }

    public Server? SelectedServer => Servers.Selected;

    /// <summary>The config the selected server's rules produce — the same one Connect sends.</summary>
    public BuiltConfig? Built
    {
        get
        {
            // There is no config without a readable selected server. The selected one also appears
            // among the others.
            if (Servers.Selected?.Parsed is not { } parsed) return null;
            var others = Servers.Servers
                .Where(s => s.Parsed is not null)
                .Select(s => new ConfigServer(s.Id, s.Parsed.Outbound))
                .ToList();
            return ConfigRouting.BuildConfig(
                new ConfigServer(Servers.Selected.Id, parsed.Outbound),
                others, Routing.Rules, Routing.Settings.RestTarget);
        }
    }

    /// <summary>Has anything been changed since the running tunnel was set up?</summary>
    public bool Stale => IsActive && _connectedKey is not null && Built is { } b && Key(b) != _connectedKey;

    /// <summary>
    /// The port must be in 1–65535. A port of 0 or 65536 gives null, as if the local proxy were
    /// off.
    /// </summary>
    public int? LocalProxyPort =>
        Settings.LocalProxy && Settings.LocalProxyPort is > 0 and < 65536
            ? Settings.LocalProxyPort : null;

    /// <summary>
    /// Everything that shapes the tunnel: the config, the kill switch, the local proxy port and
    /// how chatty Xray is. What the tunnel *is*.
    /// </summary>
    private string Key(BuiltConfig built) =>
        Js.JsonString(built.Config, pretty: true) + (Routing.Settings.KillSwitch ? ":ks" : "")
        + (LocalProxyPort is { } p ? $":lp{p}" : "")
        + (Settings.VerboseLog ? ":log" : "");

    /// <summary>The verbosity the running tunnel was started with.</summary>
    private bool _connectedVerbose;
    /// <summary>
    /// Compares against the verbosity the tunnel was started with, so toggling the setting back
    /// clears the notice.
    /// </summary>
    public bool LogChangePending => IsActive && _connectedVerbose != Settings.VerboseLog;

    public Task ToggleAsync() => IsActive ? DisconnectAsync() : ConnectAsync();

    public async Task ConnectAsync()
    {
        // Nothing to send without a readable selected server. The config is built once here so the
        // key and the request describe the same thing.
        if (Servers.Selected?.Parsed is null || Built is not { } built) return;
        Busy = true;
        AppError = null;
        try
        {
            // Xray reads the rule lists from disk, so download any list a rule names that isn't
            // there yet; a missing file reads as an unknown code and those domains would just
            // drop out of the rule.
            if (RuleFiles.Missing(built.RuleFiles) is { Count: > 0 } missing)
            {
                // A failed download stops the connect before the helper is touched, so a running
                // tunnel is left as it was.
                try { await RuleFiles.DownloadAsync(missing); }
                catch (Exception ex)
                {
                    AppError = $"Couldn’t download the community lists your rules use ({ex.Message}). Turn those rules off, or try again on another network.";
                    return;
                }
            }
            // The links are snapshotted before starting, because exit countries arrive later by
            // tag and must map to these links.
            _connectedUrls = Servers.List.Servers.ToDictionary(s => s.Id, s => s.Url);
            // A non-null result is the reason the helper couldn't be reached; it is shown instead
            // of starting.
            var error = await Helper.EnsureAsync();
            if (error is not null) { AppError = error; return; }
            // The key is recorded before the start request, so Stale compares later edits against
            // exactly this config.
            _connectedKey = Key(built);
            _connectedVerbose = Settings.VerboseLog;
            // The config is sent compact; the pretty form is only used for the key.
            await Helper.SendAsync(new HelperRequest
            {
                Type = "start",
                Config = Js.JsonString(built.Config, pretty: false),
                RulesDir = AppPaths.RulesDir,
                KillSwitch = Routing.Settings.KillSwitch,
                Verbose = Settings.VerboseLog,
                LocalProxyPort = LocalProxyPort,
            });
        }
        catch (Exception ex) { AppError = ex.Message; }
        finally { Busy = false; OnPropertyChanged(string.Empty); }
    }

    public async Task DisconnectAsync()
    {
        AppError = null;
        // With launch: false, disconnecting never starts a helper just to stop it. If none is
        // reachable, nothing is sent.
        try { if (await Helper.EnsureAsync(launch: false) is null) await Helper.SendAsync(new HelperRequest { Type = "stop" }); }
        catch (Exception ex) { AppError = ex.Message; }
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Make another server the chosen one. If the tunnel is running, it follows — it doesn't
    /// stay on the old server until someone remembers to reconnect.
    /// </summary>
    public async Task SelectAsync(string id)
    {
        if (id == Servers.Selected?.Id) return;
        Servers.Select(id);
        AppError = null;
        // While active, ConnectAsync sends a fresh start with the new server's config, switching
        // the running tunnel.
        if (IsActive) await ConnectAsync();
    }

    public async Task AttachAsync()
    {
        // Only an already-running helper is adopted; none is launched.
        if (await Helper.EnsureAsync(launch: false) is null)
        {
            await Helper.SendAsync(new HelperRequest { Type = "status" });
            _connectedUrls = Servers.List.Servers.ToDictionary(s => s.Id, s => s.Url);
            // A key is only taken while active, so an idle helper leaves Stale false. Edits made
            // before this attach can't be detected.
            _connectedKey = Built is { } b && IsActive ? Key(b) : null;
        }
        OnPropertyChanged(string.Empty);
    }

    public async Task ReleaseHelperAsync()
    {
        // Errors are ignored, since the helper may already be gone at exit.
        try { if (Helper.Connected) await Helper.SendAsync(new HelperRequest { Type = "shutdown" }); } catch { }
    }

    // ── Bound views of the state ────────────────────────────────────────────

    public IReadOnlyList<ServerItem> ServerItems =>
        Servers.Servers.Select(s => new ServerItem(
            Id: s.Id,
            Name: s.DisplayName,
            CountryCode: s.CountryCode,
            Subtitle: s.Parsed is { } p ? $"{p.ProtocolLabel} · {p.Transport} · {p.Security}" : "This server’s link can’t be read",
            Address: s.Parsed is { } q ? $"{q.Host}:{q.Port}" : "",
            Warning: s.Parsed?.Warning,
            Selected: s.Id == Servers.Selected?.Id,
            Readable: s.Parsed is not null,
            Link: s.Stored.Url,
            PingText: PingText(s.Id),
            PingKind: PingKind(s.Id),
            PingTip: PingTip(s.Id),
            Testing: _pings.TryGetValue(s.Id, out var st) && st.Testing))
        .ToList();

    private static string XrayPath => Path.Combine(AppContext.BaseDirectory, "engine", "xray.exe");

    /// <summary>
    /// At most this many server tests run at once, so a "Test all" stays bounded.
    /// </summary>
    private readonly SemaphoreSlim _testSlots = new(TestConcurrency);
    /// <summary>
    /// With 10 servers, "Test all" runs 4, then 4, then 2.
    /// </summary>
    private const int TestConcurrency = 4;

    private readonly Dictionary<string, PingState> _pings = new();

    private string PingText(string id) =>
        _pings.TryGetValue(id, out var st) && !st.Testing
            ? (st.LatencyMs is { } ms ? $"{ms} ms" : "failed")
            : "";

    /// <summary>
    /// Latency under 300 ms is "good", under 800 is "slow", and anything else is "bad". For
    /// example, 250 → good, 500 → slow, 900 → bad, and a failure is also bad.
    /// </summary>
    private string PingKind(string id) =>
        _pings.TryGetValue(id, out var st) && !st.Testing
            ? (st.LatencyMs is { } ms ? (ms < 300 ? "good" : ms < 800 ? "slow" : "bad") : "bad")
            : "";

    private string PingTip(string id) =>
        _pings.TryGetValue(id, out var st) && !st.Testing
            ? (st.LatencyMs is null ? $"Test failed: {st.Error}"
                : "Time for a request through this server (it also updated the flag to the real exit country)")
            : "";

    /// <summary>
    /// Time a request through this server. A successful test also records the country the
    /// request came out in, so the sidebar's flag shows the real exit.
    /// </summary>
    public async Task TestServerAsync(string id)
    {
        var server = Servers.Servers.FirstOrDefault(s => s.Id == id);
        if (server?.Parsed is not { } parsed) return;
        // A second request for a server already under test is dropped rather than queued.
        if (_pings.TryGetValue(id, out var busy) && busy.Testing) return;
        // Marked as testing before waiting for a slot, so queued servers show as testing too.
        _pings[id] = new PingState(Testing: true, LatencyMs: null, Error: null);
        OnPropertyChanged(string.Empty);
        // Waiting happens outside the try, so Release runs only once a slot was actually taken.
        await _testSlots.WaitAsync();
        ServerTestResult r;
        try
        {
            // Off the UI thread, so the sidebar stays responsive during a batch test.
            r = await Task.Run(() => ServerTester.TestAsync(XrayPath, parsed.Outbound));
        }
        catch (Exception ex) { r = new ServerTestResult(null, null, null, ex.Message); }
        finally { _testSlots.Release(); }
        _pings[id] = new PingState(Testing: false, r.LatencyMs, r.Error);
        // Only a successful test with a country moves the flag. The stored link is passed so the
        // country stays with that link.
        if (r.Ok && r.Country is { } country) Servers.SetExitCountry(country, id, server.Stored.Url);
        OnPropertyChanged(string.Empty);
    }

    public Task TestAllAsync() =>
        Task.WhenAll(Servers.Servers.Where(s => s.Parsed is not null).Select(s => TestServerAsync(s.Id)));
    public IReadOnlyList<RuleItem> RuleItems =>
        Routing.Rules.Select(r => new RuleItem(
            Id: r.Id,
            Name: r.Name,
            Description: ConfigRouting.DescribeMatch(r.Match),
            TargetLabel: ConfigRouting.TargetLabel(r.Target, Servers.List.Servers),
            TargetKind: r.Target switch { RuleTarget.BlockTarget => "block", RuleTarget.DirectTarget => "direct", _ => "server" },
            Enabled: r.Enabled,
            Rule: r))
        .ToList();

    /// <summary>
    /// What the Routing card lists: every enabled rule, bar those pointing at a server whose link
    /// can't be read, then where the rest of traffic goes.
    /// </summary>
    public IReadOnlyList<RouteLine> RouteLines
    {
        get
        {
            if (Servers.Selected is not { } selected) return Array.Empty<RouteLine>();
            // No rest target saved means the rest goes to the selected server.
            var rest = Routing.Settings.RestTarget ?? RuleTarget.Selected;
            var lines = Routing.Rules.Where(r => r.Enabled)
                .Where(r => r.Target is not RuleTarget.Server { Id: { } sid } || Servers.Servers.FirstOrDefault(s => s.Id == sid)?.Parsed is not null)
                .Select(r => new RouteLine(r.Id, r.Name, r.Target, selected.Id))
                .ToList();
            // Nothing to list when no rule applies and the rest goes to the chosen server anyway.
            var restIsChosen = rest is RuleTarget.Server restServer && (restServer.Id is null || restServer.Id == selected.Id);
            // With no rules and the rest going to the chosen server, the list is empty rather than
            // a lone "Rest of traffic" line.
            if (lines.Count == 0 && restIsChosen) return Array.Empty<RouteLine>();
            lines.Add(new RouteLine(ConfigRouting.RestRuleId, ConfigRouting.RestRuleName, rest, selected.Id));
            return lines;
        }
    }

    public Server? ServerById(string id) => id is null ? null : Servers.Servers.FirstOrDefault(s => s.Id == id);

    /// <summary>Tell the window that something changed that isn't settings or the tunnel.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    public void UpdateSettings(Func<AppSettings, AppSettings> change)
    {
        // change gets the current settings and returns the replacement, which is saved before
        // listeners hear of it.
        Settings = change(Settings);
        _settingsFile.Save(Settings);
        OnPropertyChanged(nameof(Settings));
    }

    /// <summary>The kill switch lives in the routing file.</summary>
    public void SetKillSwitch(bool on) => Routing.SetKillSwitch(on);
}
