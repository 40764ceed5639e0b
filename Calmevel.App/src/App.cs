using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Calmevel.App.Services;
using Calmevel.App.ViewModels;

namespace Calmevel.App;

public partial class App : Application
{
    public static MainWindow? Window { get; private set; }
    public static TrayService? Tray { get; private set; }
    private static DispatcherQueue? _ui;
    private static bool _quitting;

    public App()
    {
        InitializeComponent();
        // log, don't die on stray UI exceptions
        UnhandledException += (_, e) => { LogCrash("unhandled UI exception", e.Exception); e.Handled = true; };
        TaskScheduler.UnobservedTaskException += (_, e) => { LogCrash("unobserved task exception", e.Exception); e.SetObserved(); };
        // This handler cannot mark the exception handled; the process still ends after logging.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash("fatal exception", e.ExceptionObject as Exception);
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        _ui = DispatcherQueue.GetForCurrentThread();
        AppModel model = AppModel.Instance;
        Window = new MainWindow();

        // Never let the tray break the window — log the real error instead.
        try { Tray = new TrayService(Window, model); }
        catch (Exception ex) { LogCrash("tray start", ex); }

        // Autostart at login passes --background: stay in the tray instead of stealing focus
        if (!Environment.GetCommandLineArgs().Contains("--background") && !model.Settings.StartMinimized)
            Window.Activate();

        // background update check (never blocking)
        _ = UpdateService.Instance.RunBackgroundChecksAsync();
        // Autoconnect runs only after attaching, since IsActive and the selected server are known
        // only then, and it never starts a second connection.
        await model.AttachAsync();
        if (model.Settings.AutoConnect && !model.IsActive && model.SelectedServer is not null)
            await model.ConnectAsync();
    }

    /// <summary>
    /// Must never throw, because it is called from the crash handlers; any failure to write the log
    /// is swallowed.
    /// </summary>
    public static void LogCrash(string where, Exception? e)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            File.AppendAllText(Path.Combine(AppPaths.Data, "app-crash.log"),
                $"{DateTime.Now:s} [{where}] {e}\n\n");
        }
        catch { }
    }

    /// <summary>A second launch forwards here from SingleInstance.</summary>
    public static void OnSecondInstance() =>
        _ui?.TryEnqueue(() => { Window?.ShowAndActivate(); });

    public static bool IsQuitting => _quitting;

    /// <summary>Clean shutdown: stop the tunnel, release the helper, then exit.</summary>
    public static async Task QuitAsync()
    {
        // Guards against a second quit request, for example from the tray and the window at once,
        // running disconnect and exit twice.
        if (_quitting) return;
        _quitting = true;
        var model = AppModel.Instance;
        try
        {
            if (model.IsActive)
            {
                await model.DisconnectAsync();
                // Waits at most 40 × 250 ms = 10 s for the tunnel to reach Disconnected, then goes
                // on to release the helper anyway so quitting cannot hang.
                for (int i = 0; i < 40 && model.State != Calmevel.Core.Tunnel.TunnelState.Disconnected; i++)
                    await Task.Delay(250);
            }
            await model.ReleaseHelperAsync();
            await Task.Delay(300); // let the pipe close before exiting
        }
        catch (Exception ex) { LogCrash("quit", ex); }

        Tray?.Dispose();
        // Set before Close so the window can tell a real quit apart from the user closing it to
        // the tray.
        if (Window is not null) Window.Quitting = true;
        Window?.Close();
        Current.Exit();
    }
}
