/*
 * Fills the settings controls from the shared AppModel settings, the routing kill switch, the
 * startup registration and the tunnel service state, then writes each user change back, mostly
 * through AppModel.UpdateSettings. The _loading flag is true while LoadAsync fills the controls,
 * so the Toggled and SelectionChanged handlers don't save values the page sets itself. The update
 * panel is redrawn whenever UpdateService raises Changed; the page subscribes on Loaded and
 * unsubscribes on Unloaded. Buttons open logs and the data folder through the shell, restore
 * network access, remove the tunnel service and quit, and every outcome is reported in one InfoBar
 * through Notice.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Calmevel.App.Services;
using Calmevel.App.ViewModels;

namespace Calmevel.App.Pages;

public sealed partial class SettingsPage : Page
{
    private readonly AppModel _model = AppModel.Instance;
    /// <summary>
    /// Starts true, so any handler that fires before LoadAsync finishes returns without saving;
    /// LoadAsync clears it as its last step.
    /// </summary>
    private bool _loading = true;

    public SettingsPage()
    {
        InitializeComponent();
        Fx.FitColumn(Scroller, Column);
        // Subscribing here and unsubscribing in Unloaded pairs the handlers on the singleton
        // service. Each Loaded also re-reads every setting into the controls.
        Loaded += async (_, _) =>
        {
            UpdateService.Instance.Changed += OnUpdateChanged;
            await LoadAsync();
        };
        Unloaded += (_, _) => UpdateService.Instance.Changed -= OnUpdateChanged;
    }

    /// <summary>
    /// TryEnqueue runs the redraw on the page's dispatcher thread, where control properties must be
    /// set.
    /// </summary>
    private void OnUpdateChanged() => DispatcherQueue.TryEnqueue(RefreshUpdatePanel);

    private void RefreshUpdatePanel()
    {
        UpdatePanel.Visibility = Fx.Vis(UpdateService.Supported);
        if (!UpdateService.Supported) return;

        var s = UpdateService.Instance;
        // Checking, Downloading, Installing and Failed show the service's own Message; any other
        // state gives empty text, which the next line hides.
        UpdateText.Text = s.State switch
        {
            UpdateState.Available => $"Calmevel {s.AvailableVersion} is available.",
            UpdateState.UpToDate => "You have the latest version.",
            UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing or UpdateState.Failed => s.Message,
            _ => "",
        };
        UpdateText.Visibility = Fx.VisIf(UpdateText.Text);
        UpdateProgress.Visibility = Fx.Vis(s.State == UpdateState.Downloading);
        UpdateProgress.Value = s.Progress;
        CheckUpdateButton.IsEnabled = !s.Busy;
        // The `is A or B` pattern binds tighter than &&, so Install shows only when an update is
        // known and the state is Available or Failed.
        var showInstall = s.Available is not null && s.State is UpdateState.Available or UpdateState.Failed;
        InstallUpdateButton.Visibility = Fx.Vis(showInstall);
        InstallUpdateButton.Content = s.State == UpdateState.Failed ? "Try update again" : $"Update to {s.AvailableVersion}";
        InstallUpdateButton.IsEnabled = !s.Busy;
        // When Install is hidden, Check widens to fill both grid columns.
        Grid.SetColumnSpan(CheckUpdateButton, showInstall ? 1 : 2);
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e) => await UpdateService.Instance.CheckAsync(manual: true);

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e) => await UpdatePrompt.ConfirmAndInstallAsync(XamlRoot);

    private void UpdateToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _model.UpdateSettings(s => s with { CheckForUpdates = UpdateToggle.IsOn });
    }

    private async Task LoadAsync()
    {
        _loading = true;
        var settings = _model.Settings;
        // "light" maps to 1 and "dark" to 2; any other value, null included, selects index 0.
        ThemeBox.SelectedIndex = settings.Theme switch { "light" => 1, "dark" => 2, _ => 0 };
        TrayToggle.IsOn = settings.CloseToTray;
        MinimizedToggle.IsOn = settings.StartMinimized;
        AutoConnectToggle.IsOn = settings.AutoConnect;
        VerboseToggle.IsOn = settings.VerboseLog;
        ProxyToggle.IsOn = settings.LocalProxy;
        UpdateToggle.IsOn = settings.CheckForUpdates;
        // Called here as well so the panel is drawn on first load, before any Changed event
        // arrives.
        RefreshUpdatePanel();
        // The range is set before the saved port is assigned, so the assigned value is checked
        // against 1024–65535.
        ProxyPort.Minimum = 1024;
        ProxyPort.Maximum = 65535;
        ProxyPort.Value = settings.LocalProxyPort;
        UpdateProxyHint();
        KillSwitchToggle.IsOn = _model.Routing.Settings.KillSwitch;
        // _loading is still true across this await, so setting the toggle doesn't call
        // StartupService.SetAsync.
        StartupToggle.IsOn = await StartupService.IsEnabledAsync();

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
        VersionText.Text = "Version " + version + (AppPaths.IsPackaged ? "" : " (unpackaged)");

        // A null state is treated as "no service installed", and the message depends on packaging.
        var service = HelperClient.ServiceState();
        HelperText.Text = service switch
        {
            null => AppPaths.IsPackaged ? "Tunnel service: missing (reinstall Calmevel)." : "Tunnel service: not installed yet. It is installed the first time you connect (one administrator prompt).",
            System.ServiceProcess.ServiceControllerStatus.Running => "Tunnel service: running" + (_model.Status.Version is { } v ? $" (version {v})" : "") + ". No administrator prompt is needed to connect.",
            _ => $"Tunnel service: {service.ToString()!.ToLowerInvariant()}. It starts when you connect.",
        };
        // Remove is offered only for an installed service in an unpackaged build; otherwise the
        // data folder button spans both columns.
        RemoveServiceButton.Visibility = Fx.Vis(service != null && !AppPaths.IsPackaged);
        Grid.SetColumnSpan(DataFolderButton, RemoveServiceButton.Visibility == Visibility.Visible ? 1 : 2);

        _loading = false;
    }

    private void Theme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only items whose Tag is a string are applied; that Tag is stored as the theme value.
        if (_loading || ThemeBox.SelectedItem is not ComboBoxItem { Tag: string theme }) return;
        _model.UpdateSettings(s => s with { Theme = theme });
        App.Window?.ApplyTheme();
    }

    private async void Startup_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var error = await StartupService.SetAsync(StartupToggle.IsOn);
        if (error is not null)
        {
            Notice(error, InfoBarSeverity.Warning);
            // _loading is raised while the toggle is reset to the real state, so the reset doesn't
            // call SetAsync again.
            _loading = true;
            StartupToggle.IsOn = await StartupService.IsEnabledAsync();
            _loading = false;
        }
    }

    private void Tray_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_loading) _model.UpdateSettings(s => s with { CloseToTray = TrayToggle.IsOn });
    }

    private void Minimized_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_loading) _model.UpdateSettings(s => s with { StartMinimized = MinimizedToggle.IsOn });
    }

    private void AutoConnect_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_loading) _model.UpdateSettings(s => s with { AutoConnect = AutoConnectToggle.IsOn });
    }

    private void UpdateProxyHint()
    {
        // An empty NumberBox reports NaN; the hint then falls back to the saved port instead.
        var port = (int)(double.IsNaN(ProxyPort.Value) ? _model.Settings.LocalProxyPort : ProxyPort.Value);
        ProxyHint.Text = ProxyToggle.IsOn ? $"socks5://127.0.0.1:{port}  ·  http://127.0.0.1:{port}" : "Off";
    }

    private void Proxy_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _model.UpdateSettings(s => s with { LocalProxy = ProxyToggle.IsOn });
        UpdateProxyHint();
    }

    private void ProxyPort_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // Clearing the box (NaN) leaves the stored port unchanged. The cast truncates, e.g. 8080.7
        // becomes 8080.
        if (_loading || double.IsNaN(args.NewValue)) return;
        var port = (int)args.NewValue;
        _model.UpdateSettings(s => s with { LocalProxyPort = port });
        UpdateProxyHint();
    }

    private void Verbose_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_loading) _model.UpdateSettings(s => s with { VerboseLog = VerboseToggle.IsOn });
    }

    private void OpenAccessLog_Click(object sender, RoutedEventArgs e)
    {
        // Checks for the file first, so a missing log gives a notice instead of a shell launch on
        // a nonexistent path.
        if (!File.Exists(AppPaths.XrayAccessLog))
        {
            Notice("No connection log yet: turn the option on and connect.", InfoBarSeverity.Informational);
            return;
        }
        // UseShellExecute opens the file with its associated application.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.XrayAccessLog) { UseShellExecute = true });
    }

    private void KillSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        // The kill switch goes through SetKillSwitch and lives in the routing settings (read in
        // LoadAsync), not in the general settings.
        if (!_loading) _model.SetKillSwitch(KillSwitchToggle.IsOn);
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_model.IsActive)
        {
            Notice("Disconnect first, then restore.", InfoBarSeverity.Informational);
            return;
        }
        // Task.Run keeps the helper call off the UI thread; a null result means success.
        var error = await Task.Run(HelperClient.RestoreNetwork);
        Notice(error is null ? "Network access restored." : "Couldn’t restore: " + error, error is null ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(AppPaths.HelperLog))
        {
            Notice("No log yet.", InfoBarSeverity.Informational);
            return;
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.HelperLog) { UseShellExecute = true });
    }

    private void OpenData_Click(object sender, RoutedEventArgs e)
    {
        // CreateDirectory does nothing if the folder exists; it ensures the shell has a folder to
        // open.
        Directory.CreateDirectory(AppPaths.Data);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.Data) { UseShellExecute = true });
    }

    private async void RemoveService_Click(object sender, RoutedEventArgs e)
    {
        if (_model.IsActive)
        {
            // An active connection is disconnected first, followed by a fixed 1.5 s wait before
            // the uninstall.
            await _model.DisconnectAsync();
            await Task.Delay(1500);
        }
        var error = await Task.Run(HelperClient.UninstallService);
        Notice(error ?? "The tunnel service was removed.", error is null ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        // Reloading refreshes the service text and the Remove button's visibility after the
        // change.
        await LoadAsync();
    }

    private async void Quit_Click(object sender, RoutedEventArgs e) => await App.QuitAsync();

    private void Notice(string text, InfoBarSeverity severity)
    {
        // One bar is reused, so each notice replaces the previous one.
        NoticeBar.Message = text;
        NoticeBar.Severity = severity;
        Fx.SetOpen(NoticeBar, true);
    }
}
