/*
 * Dashboard page that mirrors AppModel's connection and server state and UpdateService's update
 * state. Loaded subscribes to both sources and starts a one-second timer, and Unloaded undoes each
 * of those. Every model property change runs Refresh, which rebuilds the view from the model's
 * current values: visual state, hero card, banners, kill switch, route rows and server list. The
 * timer samples the TUN adapter's IPv4 counters for throughput and updates the session clock.
 * Button and list handlers pass their actions to AppModel or UpdateService and report results
 * through the shared notice bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Calmevel.App.Controls;
using Calmevel.App.Services;
using Calmevel.App.ViewModels;
using Calmevel.Core;
using Calmevel.Core.Config;
using Calmevel.Core.Tunnel;
using Calmevel.Core.Update;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace Calmevel.App.Pages;

/// <summary>The dashboard: connection status and power button, the selected server, the routes the running
/// connection takes, and the list of servers.</summary>
public sealed partial class HomePage : Page
{
    /// <summary>
    /// The page reads from the shared model and calls into it, and holds no connection state of its
    /// own.
    /// </summary>
    private readonly AppModel _model = AppModel.Instance;
    /// <summary>
    /// Each tick runs UpdateTimer. The timer runs only while the page is loaded.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// True while RefreshUpdateBar is changing the bar, so a Closed event raised by that code is
    /// not taken as the user dismissing the update.
    /// </summary>
    private bool _refreshingUpdateBar;

    // Speed is the bytes that crossed the TUN adapter since the last sample. _lastSample is reset while not
    // connected, so the first sample after connecting only seeds the counters.
    private long _lastRx;
    private long _lastTx;
    private DateTime _lastSample;

    public HomePage()
    {
        InitializeComponent();
        Fx.FitColumn(Scroller, Column);
        _timer.Tick += (_, _) => UpdateTimer();
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the singletons from holding on
        // to a page that is off screen. Refresh runs right away because changes made while the
        // page was unloaded were never delivered.
        Loaded += (_, _) =>
        {
            _model.PropertyChanged += OnChanged;
            UpdateService.Instance.Changed += OnUpdateChanged;
            _timer.Start();
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            _model.PropertyChanged -= OnChanged;
            UpdateService.Instance.Changed -= OnUpdateChanged;
            _timer.Stop();
        };
    }

    /// <summary>
    /// TryEnqueue runs the refresh on this page's UI thread, which is where the bar's controls may
    /// be touched.
    /// </summary>
    private void OnUpdateChanged() => DispatcherQueue.TryEnqueue(RefreshUpdateBar);

    private void RefreshUpdateBar()
    {
        var update = UpdateService.Instance;
        // When updates are not supported, the bar stays closed whatever the service state is.
        if (!UpdateService.Supported)
        {
            Fx.SetOpen(UpdateBar, false);
            return;
        }

        _refreshingUpdateBar = true;
        try
        {
            // Any state that no case below matches, or that fails a case's when-clause, falls
            // through to closing the bar.
            switch (update.State)
            {
                // An offer whose version equals DismissedVersion fails this guard, so a dismissed
                // version stays hidden.
                case UpdateState.Available when update.Available is { } info && info.Version != update.DismissedVersion:
                    UpdateBar.Severity = InfoBarSeverity.Informational;
                    UpdateBar.Title = "Update available";
                    // An empty service message is replaced with a generated line that names the
                    // version.
                    UpdateBar.Message = update.Message.Length > 0 ? update.Message : $"Calmevel {update.AvailableVersion} is available.";
                    UpdateBar.IsClosable = true;
                    UpdateButton.Content = "Update";
                    UpdateButton.Visibility = Visibility.Visible;
                    Fx.SetOpen(UpdateBar, true);
                    return;

                case UpdateState.Downloading or UpdateState.Installing:
                    UpdateBar.Severity = InfoBarSeverity.Informational;
                    UpdateBar.Title = "Updating Calmevel";
                    UpdateBar.Message = update.Message;
                    // While downloading or installing, the bar cannot be closed and the button is
                    // hidden, so the page offers no second install.
                    UpdateBar.IsClosable = false;
                    UpdateButton.Visibility = Visibility.Collapsed;
                    Fx.SetOpen(UpdateBar, true);
                    return;

                // A failure is shown only when there is still an offer to retry. With no offer,
                // the bar closes.
                case UpdateState.Failed when update.Available is not null:
                    UpdateBar.Severity = InfoBarSeverity.Error;
                    UpdateBar.Title = "Update failed";
                    UpdateBar.Message = update.Message;
                    UpdateBar.IsClosable = true;
                    UpdateButton.Content = "Try again";
                    UpdateButton.Visibility = Visibility.Visible;
                    Fx.SetOpen(UpdateBar, true);
                    return;
            }

            Fx.SetOpen(UpdateBar, false);
        }
        finally
        {
            // Clearing the flag in finally means a later user close still counts as a dismissal,
            // even if an assignment above throws.
            _refreshingUpdateBar = false;
        }
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // A retry after a failure first runs a fresh manual check, then goes to the same
        // confirm-and-install prompt.
        if (UpdateService.Instance.State == UpdateState.Failed && UpdateService.Instance.Available is not null)
            await UpdateService.Instance.CheckAsync(manual: true);

        await UpdatePrompt.ConfirmAndInstallAsync(XamlRoot);
    }

    private void UpdateBar_Closed(InfoBar sender, InfoBarClosedEventArgs args)
    {
        // Only a close made while no refresh is running is a user dismissal.
        if (!_refreshingUpdateBar)
            UpdateService.Instance.Dismiss();
    }

    /// <summary>Used by the function bindings in the page's item templates.</summary>
    public static Visibility Vis(bool v) => Fx.Vis(v);

    /// <summary>Opacity of a server row: servers that cannot be read are faded.</summary>
    public static double Dim(bool readable) => readable ? 1 : .5;

    /// <summary>
    /// Bindings use this to bold the selected server's row.
    /// </summary>
    public static Windows.UI.Text.FontWeight Weight(bool selected) => selected ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        var connected = _model.IsConnected;
        var working = _model.IsWorking;

        // Connected takes priority over Working, so a busy model that is also connected shows the
        // Connected state.
        VisualStateManager.GoToState(this, connected ? "Connected" : working ? "Working" : "Idle", true);

        StatusText.Text = _model.StatusLabel;
        // The clock and speed update at once here instead of waiting for the next tick.
        UpdateTimer();

        var selected = _model.SelectedServer;
        // The onboarding card depends on whether any server exists, readable or not. The switcher
        // lists only readable servers.
        var hasServer = _model.Servers.Servers.Count > 0;
        OnboardCard.Visibility = Vis(!hasServer);
        HeroCard.Visibility = Vis(hasServer);
        BuildSwitcher();
        HeroFlag.Code = selected?.CountryCode;
        HeroServer.Text = selected is null ? "No server yet" : selected.DisplayName;
        // The button is off while the model is working, so a second toggle cannot start before the
        // first one settles.
        PowerButton.IsEnabled = selected is not null && !_model.IsWorking;
        // No AutomationProperties here: the button is an icon, and announcing "Icon Button" would hand a screen-reader
        // user the same information the icon already gives everyone else.
        ToolTipService.SetToolTip(PowerButton, _model.IsActive ? "Disconnect" : "Connect");

        // The exit IP appears only when connected with a server selected. The exit's reported
        // country then replaces the server's flag.
        var exit = connected && selected is not null ? _model.Exits?.PrimaryExit : null;
        HeroIp.Visibility = Vis(exit?.Ip is not null);
        HeroIpText.Text = exit?.Ip ?? "";
        if (connected && exit?.Country is { } country)
            HeroFlag.Code = country;

        var error = _model.Error;
        ErrorText.Text = error ?? "";
        ErrorText.Visibility = Fx.VisIf(error);

        Fx.SetOpen(StaleBar, _model.Stale);
        Fx.SetOpen(BlockingBar, _model.Blocking);
        RefreshUpdateBar();

        // Detaching the handler before setting IsOn stops this programmatic change from calling
        // SetKillSwitch back into the model.
        KillSwitchToggle.Toggled -= KillSwitch_Toggled;
        KillSwitchToggle.IsOn = _model.Routing.Settings.KillSwitch;
        KillSwitchToggle.Toggled += KillSwitch_Toggled;

        var proxyPort = _model.LocalProxyPort;
        // Disconnected, the switcher spans three columns and the name may be 220 wide. Connected,
        // it shrinks to one column and 84 wide so the rules, speed, session and proxy cells fit.
        ServerSwitcher.SetValue(Grid.ColumnSpanProperty, connected ? 1 : 3);
        HeroServer.MaxWidth = connected ? 84 : 220;
        RulesLink.Visibility = SpeedCell.Visibility = SessionCell.Visibility = ProxyCell.Visibility = Vis(connected);
        var rules = _model.Routing.Rules.Count(r => r.Enabled);
        // Only enabled rules are counted: 0 gives "No rules", 1 gives "1 rule", 3 gives "3 rules".
        RulesText.Text = rules == 1 ? "1 rule" : rules > 1 ? $"{rules} rules" : "No rules";
        ProxyOn.Visibility = Vis(proxyPort is not null);
        ProxyOff.Visibility = Vis(proxyPort is null);
        ProxyAddress.Text = proxyPort is { } port ? $"127.0.0.1:{port}" : "";

        RefreshRoutes(connected);

        // The list source is reassigned from the model on every refresh, and the empty placeholder
        // shows when it has no items.
        var items = _model.ServerItems;
        EmptyServers.Visibility = Vis(items.Count == 0);
        ServerList.Visibility = Vis(items.Count > 0);
        ServerList.ItemsSource = items;
    }

    /// <summary>The server name is the control: one click opens a list of every readable server, the pick checked.</summary>
    private void BuildSwitcher()
    {
        var flyout = new MenuFlyout();
        // The flyout is rebuilt on every refresh, so its checks follow the item marked Selected.
        foreach (var item in _model.ServerItems.Where(i => i.Readable))
        {
            var menu = new ToggleMenuFlyoutItem { Text = item.Name, IsChecked = item.Selected };
            // The server id travels on Tag, and the click handler reads it back from the sender.
            menu.Tag = item.Id;
            menu.Click += async (s, _) =>
            {
                if ((s as FrameworkElement)?.Tag is string id)
                    await _model.SelectAsync(id);
            };
            flyout.Items.Add(menu);
        }
        flyout.Items.Add(new MenuFlyoutSeparator());
        var manage = new MenuFlyoutItem { Text = "Manage servers…" };
        manage.Click += (_, _) => App.Window?.Navigate("servers");
        flyout.Items.Add(manage);
        ServerSwitcher.Flyout = flyout;
    }

    private void UpdateSpeed()
    {
        if (!_model.IsConnected) { _lastSample = default; return; }

        try
        {
            // The adapter the service created, looked up by name each tick; it goes away on its own when the
            // tunnel is torn down.
            var iface = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == TunnelPlanner.TunName);
            // With no adapter found, the last sample and texts stay as they are.
            if (iface is null) return;

            var stats = iface.GetIPv4Statistics();
            var rx = stats.BytesReceived;
            var tx = stats.BytesSent;
            var now = DateTime.UtcNow;

            // Both conditions must hold before a rate is computed: a previous sample, and a clock
            // that moved forward, which rules out division by zero. Example: rx grew by 3,000,000
            // bytes over 1.5 s, so 2,000,000 bytes per second is passed to Fx.Speed. A negative
            // delta is clamped to 0.
            if (_lastSample != default && now > _lastSample)
            {
                var seconds = (now - _lastSample).TotalSeconds;
                DownText.Text = Fx.Speed(Math.Max(0, (rx - _lastRx) / seconds));
                UpText.Text = Fx.Speed(Math.Max(0, (tx - _lastTx) / seconds));
            }

            // Totals, not deltas.
            SessionDownText.Text = Fx.Bytes(rx);
            SessionUpText.Text = Fx.Bytes(tx);

            _lastRx = rx;
            _lastTx = tx;
            _lastSample = now;
        }
        catch
        {
            // Adapter statistics are genuinely best-effort; leave the last numbers rather than flashing zeros.
        }
    }

    private void UpdateTimer()
    {
        UpdateSpeed();
        // Without a ConnectedAt time the session clock is hidden.
        if (_model.ConnectedAt is { } at)
        {
            TimerText.Text = Fx.Duration(at);
            TimerText.Visibility = Visibility.Visible;
        }
        else
        {
            TimerText.Visibility = Visibility.Collapsed;
        }
    }

    private void RefreshRoutes(bool connected)
    {
        // When not connected, the list is empty, so the routes card is hidden.
        IReadOnlyList<RouteLine> lines = connected ? _model.RouteLines : Array.Empty<RouteLine>();
        RoutesCard.Visibility = Vis(lines.Count > 0);
        RoutesList.ItemsSource = lines.Select(Row).ToList();
    }

    /// <summary>Nothing is cached: each row is recomputed from the current exits whenever the page refreshes.</summary>
    private RouteRowVm Row(RouteLine line)
    {
        // A line with no outbound tag gets a blocked row and no exit lookup.
        if (line.OutboundTag is not { } tag)
            return new RouteRowVm { Name = line.Name, Blocked = true };

        // The exit is looked up by outbound tag in the model's current exit map. A missing map or
        // key leaves it null.
        RouteExits.Exit? exit = _model.Exits is { } exits && exits.Exits.TryGetValue(tag, out var e) ? e : null;

        // The flag falls back to the server's own country while the exit has not reported one.
        var server = line.Target is RuleTarget.Server target ? _model.ServerById(target.Id ?? line.PrimaryId) : null;
        // A row shows as checking until its exit entry exists and reports either an IP or an
        // error. An error also sets the tooltip that carries the reason.
        return new RouteRowVm
        {
            Name = line.Name,
            Direct = line.IsDirect,
            Ip = exit?.Ip,
            FlagCode = exit?.Country ?? server?.CountryCode,
            Error = exit?.Error is not null,
            Tooltip = exit?.Error is { } reason ? $"Unreachable: {reason}" : null,
            Checking = exit is null || (exit.Ip is null && exit.Error is null),
        };
    }

    private async void Power_Click(object sender, RoutedEventArgs e) => await _model.ToggleAsync();
    private async void Reconnect_Click(object sender, RoutedEventArgs e) => await _model.ConnectAsync();

    private void Unblock_Click(object sender, RoutedEventArgs e)
    {
        // The disconnect is started and the notice shown right away, without waiting for the
        // disconnect to finish.
        _model.DisconnectAsync();
        Notice("Restoring internet access…", InfoBarSeverity.Informational);
    }

    private void KillSwitch_Toggled(object sender, RoutedEventArgs e) => _model.SetKillSwitch(KillSwitchToggle.IsOn);

    private async void Server_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicks on unreadable rows do nothing.
        if (e.ClickedItem is ServerItem item && item.Readable)
            await _model.SelectAsync(item.Id);
    }

    private async void PasteServers_Click(object sender, RoutedEventArgs e)
    {
        var text = await Fx.ClipboardTextAsync();
        // Add returns how many entries were added and how many were invalid. Both counts choose
        // the notice text and its severity.
        var (added, invalid) = _model.Servers.Add(text);
        Notice(Fx.AddServersMessage(added, invalid), Fx.SeverityFor(added, invalid));
    }

    private void Manage_Click(object sender, RoutedEventArgs e) => App.Window?.Navigate("servers");

    private void CopyProxy_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is copied or announced while the local proxy is off.
        if (_model.LocalProxyPort is { } port)
        {
            Fx.CopyText($"127.0.0.1:{port}");
            Notice($"Copied 127.0.0.1:{port}", InfoBarSeverity.Success);
        }
    }

    private void Rules_Click(object sender, RoutedEventArgs e) => App.Window?.Navigate("rules");

    private void CopyHeroIp_Click(object sender, RoutedEventArgs e)
    {
        // The copy runs only when an exit IP is on display.
        if (HeroIpText.Text.Length > 0)
        {
            Fx.CopyText(HeroIpText.Text);
            Notice("Copied your IP address.", InfoBarSeverity.Success);
        }
    }

    private void CopyIp_Click(object sender, RoutedEventArgs e)
    {
        // The IP comes from the clicked element's Tag. A missing or empty Tag does nothing.
        if ((sender as FrameworkElement)?.Tag is string ip && ip.Length > 0)
        {
            Fx.CopyText(ip);
            Notice($"Copied {ip}", InfoBarSeverity.Success);
        }
    }

    private async void Ping_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag carries the id of the server to test.
        if ((sender as FrameworkElement)?.Tag is string id)
            await _model.TestServerAsync(id);
    }

    private async void TestAll_Click(object sender, RoutedEventArgs e) => await _model.TestAllAsync();

    private void Notice(string text, InfoBarSeverity severity)
    {
        // The page has a single notice bar, so each notice replaces the one before it.
        NoticeBar.Message = text;
        NoticeBar.Severity = severity;
        Fx.SetOpen(NoticeBar, true);
    }
}
