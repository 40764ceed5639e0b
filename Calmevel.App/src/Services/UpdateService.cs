/*
 * Checks a signed update feed, downloads the newer installer it names, checks the file against the
 * feed's checksum and starts it, quitting the app once it has launched. Every outcome goes through
 * Set, which updates State, Message and Progress together and raises Changed for the UI.
 * CheckAsync must find an update and store it in Available before InstallAsync will act.
 * RunBackgroundChecksAsync repeats the quiet check, and all steps append to a log file in the app
 * data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Calmevel.App.ViewModels;
using Calmevel.Core.Update;

namespace Calmevel.App.Services;

/// <summary>
/// Keeps the installed client up to date from a signed update feed: the feed's signature is checked
/// against the key kept here, and the downloaded file is verified against its checksum before the
/// installer runs.
/// </summary>
public sealed class UpdateService
{
    public const string DefaultFeedUrl = "https://updates.example/windows/update.json";
    internal const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJ8p4R/KmVjdlmJmIiK8tr/pbwobRJS/dU0O0bfYly+bfSuGiDmkpjlPuRZ5rF+AWiaEQwufzlj7v/6nNKYe96w==";

    /// <summary>Can be overridden through the CALMEVEL_UPDATE_URL environment variable.</summary>
    public static string FeedUrl =>
        Environment.GetEnvironmentVariable("CALMEVEL_UPDATE_URL") is { Length: > 0 } url ? url : DefaultFeedUrl;

    /// <summary>True when not running as a package.</summary>
    public static bool Supported => !AppPaths.IsPackaged;

    /// <summary>
    /// Falls back to 0.0 when the assembly carries no version, so every feed version with a higher
    /// number counts as newer.
    /// </summary>
    public static Version Installed =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

    /// <summary>
    /// One client is shared by the feed check and the download for the life of the process.
    /// </summary>
    static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        // With cookies off, nothing the servers send is kept for later requests.
        var handler = new HttpClientHandler { UseCookies = false };
        // The infinite client timeout leaves each caller to bound its own request: the feed check
        // uses a 20-second token, while the installer download stops only when nothing arrives
        // for 60 seconds.
        var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Calmevel/" + Installed.ToString(3));
        return http;
    }

    /// <summary>
    /// Guards the State, Message and Progress trio so readers on other threads never see a mix of
    /// two updates.
    /// </summary>
    readonly object _lock = new();
    public UpdateState State { get; private set; }
    public string Message { get; private set; } = "";
    public UpdateManifest? Available { get; private set; }
    public double Progress { get; private set; }

    /// <summary>The version the user dismissed.</summary>
    public string? DismissedVersion { get; private set; }

    public event Action? Changed;

    public static UpdateService Instance { get; } = new();

    public bool Busy => State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Installing;

    /// <summary>The available version as x.y.z, or as the feed wrote it when it can't be parsed.</summary>
    public string AvailableVersion =>
        Available is { } manifest
            ? UpdateFeed.TryParseVersion(manifest.Version) is { } v ? $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}" : manifest.Version
            : "";

    /// <summary>
    /// Only records the version the user dismissed; State and Available stay as they were.
    /// </summary>
    public void Dismiss()
    {
        DismissedVersion = Available?.Version;
        Changed?.Invoke();
    }

    void Set(UpdateState state, string message = "", double progress = 0)
    {
        lock (_lock)
        {
            State = state;
            Message = message;
            Progress = progress;
        }
        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke();
    }

    public async Task CheckAsync(bool manual)
    {
        // A check is skipped while another check, a download or an install is running.
        if (!Supported || Busy)
            return;
        // A background check does not replace an update that has already been found; only a manual
        // check does.
        if (State == UpdateState.Available && !manual)
            return;
        // Background checks show no text, so the UI stays quiet unless the user asked.
        Set(UpdateState.Checking, manual ? "Checking for updates…" : "");
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var response = await Http.GetAsync(FeedUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"The update server answered {(int)response.StatusCode}.");
            // This rejects the body only when the server states a length above 65,536 bytes.
            if (response.Content.Headers.ContentLength is > 64 * 1024)
                throw new InvalidDataException("The update information is too large.");

            var (manifest, error) = UpdateFeed.Parse(await response.Content.ReadAsStringAsync(cts.Token));
            if (manifest == null)
                throw new InvalidDataException(error!);
            // Bad signature → the feed is discarded entirely; no partially-trusted fields drive anything.
            if (UpdateFeed.Verify(manifest, PublicKey) is { } signatureError)
                throw new InvalidDataException(signatureError);

            // The version is compared only after the signature passes, so an unsigned feed can
            // never mark an update as available.
            if (UpdateFeed.IsNewer(manifest.Version, Installed))
            {
                Available = manifest;
                Log($"update available: {manifest.Version} (installed {Installed.ToString(3)})");
                Set(UpdateState.Available, "Calmevel " + AvailableVersion + " is available.");
            }
            else
            {
                Available = null;
                Set(UpdateState.UpToDate, manual ? "You have the latest version." : "");
            }
        }
        catch (Exception ex)
        {
            Log("update check failed: " + ex.Message);
            // A manual check shows the error to the user. A background failure returns to Idle, or
            // to Available if an earlier check found an update, and keeps the empty message that
            // was set when the check began.
            if (manual)
                Set(UpdateState.Failed,
                    ex is InvalidDataException
                        ? ex.Message
                        : "Couldn’t check for updates. Check your internet connection and try again.");
            else
                Set(Available == null ? UpdateState.Idle : UpdateState.Available, Message);
        }
    }

    /// <summary>Downloads the installer, verifies it, and hands off to it.</summary>
    public async Task InstallAsync()
    {
        if (!Supported || Busy || Available is not { } manifest)
            return;

        string? installer = null;
        try
        {
            // Checked again before any URL or checksum from the manifest is used, since Available
            // may have been set long before.
            if (UpdateFeed.Verify(manifest, PublicKey) is { } signatureError)
                throw new InvalidDataException(signatureError);

            // Old downloads in the folder are removed first.
            var dir = Path.Combine(Path.GetTempPath(), "Calmevel-Update");
            Directory.CreateDirectory(dir);
            foreach (var old in Directory.GetFiles(dir))
            {
                try { File.Delete(old); }
                catch { }
            }
            // The file name uses the normalized x.y.z version; for example, a feed version of 2.1
            // gives Calmevel-Setup-2.1.0.exe.
            installer = Path.Combine(dir, "Calmevel-Setup-" + AvailableVersion + ".exe");

            Set(UpdateState.Downloading, "Downloading…", 0);
            // The same token limits the wait for headers and each read, so a server that sends
            // nothing for 60 seconds cancels the download.
            using var stalled = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            using (var response = await Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, stalled.Token))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"The download failed ({(int)response.StatusCode}).");
                // This checks the stated size up front; the running total below enforces the same
                // limit when the header is missing or wrong.
                if (response.Content.Headers.ContentLength is > UpdateFeed.MaxDownloadBytes)
                    throw new InvalidDataException("The download is larger than expected, so it was stopped.");

                await using (var net = await response.Content.ReadAsStreamAsync())
                await using (var file = File.Create(installer))
                {
                    var buffer = new byte[128 * 1024];
                    long total = 0;
                    var lastPaint = Stopwatch.StartNew();
                    int read;
                    while ((read = await net.ReadAsync(buffer, stalled.Token)) > 0)
                    {
                        // Each chunk that arrives pushes the deadline back, so a slow but steady
                        // download never times out.
                        stalled.CancelAfter(TimeSpan.FromSeconds(60));
                        total += read;
                        if (total > UpdateFeed.MaxDownloadBytes)
                            throw new InvalidDataException("The download is larger than expected, so it was stopped.");
                        await file.WriteAsync(buffer.AsMemory(0, read));
                        // The UI is refreshed at most about every 150 ms instead of on every 128
                        // KiB chunk.
                        if (lastPaint.ElapsedMilliseconds > 150)
                        {
                            lastPaint.Restart();
                            // Example: 3 MB received of a stated 12 MB gives 0.25, shown as about
                            // 25%. The value is capped at 1 and stays 0 when no length is known.
                            var fraction = response.Content.Headers.ContentLength is > 0 ? Math.Min(1, (double)total / response.Content.Headers.ContentLength.Value) : 0;
                            Set(
                                UpdateState.Downloading,
                                response.Content.Headers.ContentLength is > 0
                                    ? $"Downloading… {fraction:P0}"
                                    : "Downloading…",
                                fraction);
                        }
                    }
                }
            }

            Set(UpdateState.Downloading, "Checking the download…", 1);
            // The feed's hash is trimmed and compared without regard to case, so upper- or
            // lower-case hex both match.
            if (!string.Equals(await UpdateFeed.Sha256OfAsync(installer), manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded file doesn’t match the published checksum, so it was not installed.");

            Set(UpdateState.Installing, "Installing…");

            // An active tunnel is taken down first so the installer does not replace files while
            // the connection is still using them.
            var model = AppModel.Instance;
            if (model.IsActive)
            {
                await model.DisconnectAsync();
                // Waits up to 40 × 250 ms = 10 seconds for the tunnel to reach Disconnected, then
                // goes on to start the installer regardless.
                for (var i = 0; i < 40 && model.State is not Calmevel.Core.Tunnel.TunnelState.Disconnected; i++)
                    await Task.Delay(250);
            }

            try
            {
                Process.Start(new ProcessStartInfo(installer, "/SILENT /SUPPRESSMSGBOXES /NORESTART /RESTART=1")
                {
                    UseShellExecute = true,
                });
            }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
            {
                // Declining the elevation prompt is not a failure worth surfacing as one.
                Set(UpdateState.Available, "The update was cancelled. You can try again any time.");
                return;
            }

            Log($"update {manifest.Version}: installer started, quitting");
            // The app quits only after the installer process has started.
            await App.QuitAsync();
        }
        catch (Exception ex)
        {
            Log("update failed: " + ex);
            // A partial or rejected download is deleted so it cannot be run later.
            if (installer != null)
            {
                try { File.Delete(installer); }
                catch { }
            }
            // A stalled download's cancellation is neither of these types, so it gets the generic
            // message.
            Set(UpdateState.Failed,
                ex is InvalidDataException or HttpRequestException
                    ? ex.Message
                    : "The update didn’t work. Try again, or download Calmevel again from the website.");
        }
    }

    /// <summary>Quiet background checks, once a day while enabled in the settings.</summary>
    public async Task RunBackgroundChecksAsync()
    {
        if (!Supported)
            return;
        // The first check waits 30 seconds after start, and later checks follow every 24 hours.
        await Task.Delay(TimeSpan.FromSeconds(30));
        while (true)
        {
            // The setting is read again each round, so turning it on or off takes effect at the
            // next round without a restart.
            if (AppModel.Instance.Settings.CheckForUpdates && !App.IsQuitting)
                await CheckAsync(manual: false);
            await Task.Delay(TimeSpan.FromHours(24));
        }
    }

    static void Log(string line)
    {
        // Logging failures are ignored so that writing to the log can never break an update step;
        // lines carry a sortable local timestamp.
        try { File.AppendAllText(Path.Combine(AppPaths.Data, "app.log"), $"{DateTime.Now:s} {line}{Environment.NewLine}"); }
        catch { }
    }
}
