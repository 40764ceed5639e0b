using H.NotifyIcon;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Calmevel.App.ViewModels;

namespace Calmevel.App.Services;

/// <summary>
/// The notification-area icon. It is created eagerly, and its context menu stays live against
/// the same view-model as the window.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly TaskbarIcon _icon;
    private readonly AppModel _model;
    private readonly MainWindow _window;
    private readonly MenuFlyoutItem _toggle;
    private readonly MenuFlyoutItem _server;

    // Identity check — avoids reloading the icon on every progress tick.
    private bool? _shownConnected;
    private bool _disposed;

    public TrayService(MainWindow window, AppModel model)
    {
        _window = window;
        _model = model;

        // Every menu command goes through OnUi, so the work runs on the window's dispatcher and a
        // thrown exception is logged instead of escaping.
        var open = new MenuFlyoutItem { Text = "Open Calmevel", Command = new RelayCommand(() => OnUi(() =>
        {
            _window.ShowAndActivate();
            return Task.CompletedTask;
        })) };
        // Disabled so the server name reads as a label, not a command; its text and visibility are
        // set in UpdateCore.
        _server = new MenuFlyoutItem { IsEnabled = false };
        _toggle = new MenuFlyoutItem { Command = new RelayCommand(() => OnUi(() => _model.ToggleAsync())) };
        var quit = new MenuFlyoutItem { Text = "Quit Calmevel", Command = new RelayCommand(() => OnUi(() => App.QuitAsync())) };

        var menu = new MenuFlyout();
        menu.Items.Add(open);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(_server);
        menu.Items.Add(_toggle);
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(quit);

        _icon = new TaskbarIcon
        {
            // Raw .ico files loaded from the app's Assets folder.
            Icon = Load("tray-off.ico"),
            ToolTipText = "Calmevel",
            ContextFlyout = menu,
            ContextMenuMode = ContextMenuMode.PopupMenu,
            LeftClickCommand = new RelayCommand(() => _window.ShowAndActivate()),
            NoLeftClickDelay = true
        };
        _icon.ForceCreate(); // guarantee it lands in the notification area at startup

        // Both events feed the same Update, so icon, tooltip and menu always reflect the current
        // model; the direct call sets the initial state.
        _model.TunnelChanged += Update;
        _model.PropertyChanged += (_, _) => Update();
        Update();
    }

    // The flyout handlers can fire off the UI thread: run the work on the window's dispatcher
    // queue, and log a failure rather than let it take the app down.
    private void OnUi(Func<Task> work)
    {
        var queue = _window.DispatcherQueue;
        // Already on the UI thread: run inline so the command takes effect before the click
        // returns.
        if (queue.HasThreadAccess)
        {
            Safe();
            return;
        }

        // If the queue is shutting down TryEnqueue returns false and the command is silently
        // dropped.
        queue.TryEnqueue(Safe);

        // async void is what the queue accepts; the try/catch inside is the only thing stopping a
        // failure from reaching the unhandled-exception path.
        async void Safe()
        {
            try { await work(); }
            catch (Exception ex) { App.LogCrash("tray command", ex); }
        }
    }

    private void Update()
    {
        // Called from event handlers; App.Quit disposes this service — never update a disposed icon.
        if (_disposed || App.IsQuitting)
        {
            return;
        }

        try
        {
            UpdateCore();
        }
        catch (Exception ex)
        {
            // Logged rather than killing the app.
            App.LogCrash("tray update", ex);
        }
    }

    private void UpdateCore()
    {
        var connected = _model.IsConnected;
        // A nullable bool starts as null, so the first call always loads an icon even though the
        // constructor already set tray-off.
        if (_shownConnected != connected)
        {
            _shownConnected = connected;
            var old = _icon.Icon;
            _icon.Icon = Load(connected ? "tray-on.ico" : "tray-off.ico");
            old?.Dispose();
        }

        var server = _model.SelectedServer;
        // Connected shows the server if any; otherwise a working model shows its status label,
        // else plain disconnected.
        _icon.ToolTipText = connected
            ? "Calmevel — connected" + (server is null ? "" : $" · {server.DisplayName}")
            : _model.IsWorking ? $"Calmevel — {_model.StatusLabel}" : "Calmevel — disconnected";

        _toggle.Text = _model.IsActive ? "Disconnect" : "Connect";
        // Connect needs a selected server, but Disconnect must stay enabled while active even if
        // the selection is cleared.
        _toggle.IsEnabled = _model.IsActive || server is not null;
        _server.Text = server is null ? "No server selected" : server.DisplayName;
        _server.Visibility = Fx.Vis(server is not null);
    }

    /// <summary>
    /// Loads a tray icon from the Assets folder, falling back to the executable's icon and then
    /// to the stock application icon.
    /// </summary>
    private static Icon Load(string name)
    {
        try
        {
            return new Icon(Path.Combine(AppContext.BaseDirectory, "Assets", name));
        }
        catch (Exception ex)
        {
            // A missing or empty file throws here; log it and fall back.
            App.LogCrash($"tray icon {name}", ex);
        }

        try
        {
            // ProcessPath can be null in some hosting setups, so it is checked before extracting.
            var self = Environment.ProcessPath;
            if (self is not null)
            {
                var fromExe = Icon.ExtractAssociatedIcon(self);
                if (fromExe is not null)
                {
                    return fromExe;
                }
            }
        }
        catch
        {
            // Fall through to the stock application icon.
        }

        // SystemIcons are shared GDI+ instances; cloning keeps ours from being disposed out from under them.
        return (Icon)SystemIcons.Application.Clone();
    }

    /// <summary>
    /// Only the icon is disposed; the model event subscriptions stay, which is why Update checks
    /// _disposed.
    /// </summary>
    public void Dispose()
    {
        _disposed = true; // before Icon.Dispose, so later updates are skipped
        _icon.Dispose();
    }
}
