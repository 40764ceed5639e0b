using System.Security.Principal;
using System.ServiceProcess;
using Calmevel.Core.Tunnel;

namespace Calmevel.Tunnel;

/// <summary>The Windows service CalmevelHelper (what <c>--service</c> runs): the tunnel controller,
/// and the pipe server that the window talks to.</summary>
internal sealed class CalmevelService : ServiceBase {
    private TunnelController? _controller;
    private CancellationTokenSource? _quit;
    private Task? _pipe;
    private volatile bool _stopping;

    public CalmevelService() {
        ServiceName = "CalmevelHelper";
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args) {
        Log.Write($"service started (version {TunnelHost.Version})");
        _controller = new TunnelController();
        _quit = new CancellationTokenSource();
        // Any locally signed-in user may use the pipe; PipeServer itself turns network logons away.
        var users = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
        var server = new PipeServer(HelperPipe.PipeName, users, _controller, _quit);
        _pipe = Task.Run(server.RunAsync);
        // A shutdown request from the window ends the pipe server; the service then stops too, and
        // the window starts it again when it next connects.
        _pipe.ContinueWith(_ => { if (!_stopping) Stop(); });
    }

    protected override void OnStop() {
        _stopping = true;
        _quit?.Cancel();
        // Gives back the adapter, routes and kill switch before the process ends.
        _controller?.ShutdownAsync().GetAwaiter().GetResult();
        try { _pipe?.Wait(TimeSpan.FromSeconds(5)); } catch { }
        Log.Write("service stopped");
    }

    protected override void OnShutdown() => OnStop();
}
