using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using Calmevel.Core.Tunnel;

namespace Calmevel.App.Services;

/// <summary>
/// The window's end of the helper's pipe: one JSON request a line out, one status a line back. It
/// installs or starts the service when asked to, and reconnects by itself when the pipe drops.
/// </summary>
public sealed class HelperClient
{
    private const string ServiceName = "CalmevelHelper";

    private readonly SemaphoreSlim _connect = new(1, 1);
    private readonly SemaphoreSlim _send = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private StreamWriter? _writer;
    private TaskCompletionSource? _firstStatus;
    private bool _reconnecting;

    /// <summary>What the service last said; Disconnected until it says anything.</summary>
    public HelperStatus Status { get; private set; } = new();

    /// <summary>Raised on the pipe's reader thread for each status line, and when the pipe drops.</summary>
    public event Action<HelperStatus>? StatusChanged;

    public bool Connected => _pipe?.IsConnected == true;

    /// <returns>null once connected and the first status line has come; otherwise the reason.</returns>
    public async Task<string?> EnsureAsync(bool launch = true)
    {
        await _connect.WaitAsync();
        try
        {
            if (Connected) return null;
            var state = ServiceState();
            if (state is null)
            {
                if (!launch) return "The tunnel service isn’t installed.";
                // First use: install it, elevated (one administrator prompt).
                if (await Task.Run(() => RunElevated("--install")) is { } error) return error;
            }
            else if (state != ServiceControllerStatus.Running)
            {
                if (!launch) return "The tunnel service isn’t running.";
                if (await Task.Run(StartService) is { } error) return error;
            }
            return await ConnectAsync(TimeSpan.FromSeconds(launch ? 20 : 3));
        }
        finally
        {
            _connect.Release();
        }
    }

    public async Task SendAsync(HelperRequest request)
    {
        await _send.WaitAsync();
        try
        {
            if (_writer is null || !Connected) throw new InvalidOperationException("The tunnel service isn’t connected.");
            await _writer.WriteLineAsync(JsonSerializer.Serialize(request, HelperPipe.Options));
        }
        finally
        {
            _send.Release();
        }
    }

    private async Task<string?> ConnectAsync(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            var pipe = new NamedPipeClientStream(".", HelperPipe.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // A service that has just started may not have its pipe up yet: try until the time is up.
                await pipe.ConnectAsync(TimeSpan.FromSeconds(2), CancellationToken.None);
                _firstStatus = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _pipe = pipe;
                _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
                _ = Task.Run(() => ReadAsync(pipe));
                // The service sends its status as soon as a client connects.
                if (await Task.WhenAny(_firstStatus.Task, Task.Delay(TimeSpan.FromSeconds(5))) == _firstStatus.Task)
                    return null;
                return "The tunnel service didn’t answer.";
            }
            catch (Exception e) when (e is System.TimeoutException or IOException)
            {
                pipe.Dispose();
                if (DateTime.UtcNow >= until) return "Couldn’t reach the tunnel service. Try again, or restore the network from Settings.";
                await Task.Delay(300);
            }
        }
    }

    private async Task ReadAsync(NamedPipeClientStream pipe)
    {
        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            while (await reader.ReadLineAsync() is { } line)
            {
                HelperStatus? status;
                try { status = JsonSerializer.Deserialize<HelperStatus>(line, HelperPipe.Options); }
                catch (JsonException) { continue; }
                if (status is null) continue;
                Status = status;
                _firstStatus?.TrySetResult();
                StatusChanged?.Invoke(status);
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }

        // The pipe dropped: nothing is known about the tunnel until the service answers again.
        if (_pipe == pipe) { _pipe = null; _writer = null; }
        pipe.Dispose();
        Status = new HelperStatus();
        StatusChanged?.Invoke(Status);
        _ = ReconnectAsync();
    }

    /// <summary>Tries to get the pipe back while the service is there, as the service expects.</summary>
    private async Task ReconnectAsync()
    {
        if (_reconnecting) return;
        _reconnecting = true;
        try
        {
            while (!Connected)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                if (await EnsureAsync(launch: false) is null) return;
            }
        }
        finally
        {
            _reconnecting = false;
        }
    }

    /// <summary>The service's state, or null when it isn't installed.</summary>
    public static ServiceControllerStatus? ServiceState()
    {
        try
        {
            using var service = new ServiceController(ServiceName);
            return service.Status;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Runs --restore elevated: kill switch off, leftover adapter and routes removed.</summary>
    public static string? RestoreNetwork() => RunElevated("--restore");

    public static string? UninstallService() => RunElevated("--uninstall");

    /// <summary>Starting needs no administrator: the service's SDDL lets signed-in users start it.</summary>
    private static string? StartService()
    {
        try
        {
            using var service = new ServiceController(ServiceName);
            if (service.Status != ServiceControllerStatus.Running)
            {
                if (service.Status != ServiceControllerStatus.StartPending) service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            }
            return null;
        }
        catch (Exception e)
        {
            return "Couldn’t start the tunnel service: " + e.Message;
        }
    }

    /// <summary>This executable with a helper flag, behind one administrator prompt.</summary>
    private static string? RunElevated(string flag)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, flag)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            })!;
            process.WaitForExit();
            return process.ExitCode == 0 ? null : $"The tunnel service setup ended with code {process.ExitCode}.";
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            return "Administrator permission was declined.";
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }
}
