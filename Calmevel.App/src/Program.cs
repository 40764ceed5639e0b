using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Calmevel.App;

/// <summary>calmevel-vpn.exe's entry point: the helper roles first, then the window.</summary>
public static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // --service, --install, --uninstall, --restore and --diagnose end here.
        if (Calmevel.Tunnel.TunnelHost.TryRun(args, out var code))
            return code;

        // A second launch hands over to the running window and ends.
        if (!SingleInstance.TryBecomeFirst())
            return 0;

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
        return 0;
    }
}

/// <summary>One window per user session: the first launch listens for later ones, and a later one
/// only tells the first to show its window.</summary>
internal static class SingleInstance
{
    private const string Name = @"Local\Calmevel.SingleInstance";
    private static Mutex? _mutex; // held for the life of the first instance

    public static bool TryBecomeFirst()
    {
        _mutex = new Mutex(true, Name, out var first);
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, Name + ".Show");
        if (!first)
        {
            show.Set();
            return false;
        }
        new Thread(() => { while (show.WaitOne()) App.OnSecondInstance(); }) { IsBackground = true }.Start();
        return true;
    }
}
