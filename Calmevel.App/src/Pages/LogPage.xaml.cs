/*
 * Follows the tunnel's access log file, parses each new line into an entry and shows the newest
 * matching entries with the route each one took. A one-second timer calls PollAsync, which reads
 * newly appended bytes on a worker thread through ReadNew, keeps a bounded list of entries and
 * calls Rebuild when something changed. Rebuild applies the route and search filters, walking from
 * newest to oldest, and gives the list at most 500 rows. UpdateEmptyState picks the message shown
 * when no rows are visible. The timer and the model subscription run between Loaded and Unloaded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Calmevel.App.Services;
using Calmevel.App.ViewModels;
using Calmevel.Core;
using Calmevel.Core.Tunnel;

namespace Calmevel.App.Pages;

/// <summary>
/// A friendly view of what the tunnel is doing — which sites are blocked, which ones
/// are answered directly rather than through the VPN, and where everything else goes.
/// </summary>
public sealed partial class LogPage : Page
{
    /// <summary>
    /// MaxKept caps the entries held in memory and MaxShown caps the rows given to the list, so the
    /// matched count can exceed what is shown.
    /// </summary>
    private const int MaxKept = 5000;
    private const int MaxShown = 500;

    private readonly AppModel _model = AppModel.Instance;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly List<AccessLogEntry> _all = new();
    /// <summary>
    /// A value of -1 means nothing has been read yet, which makes the first read start near the
    /// end; otherwise it is the byte offset of the next unread byte.
    /// </summary>
    private long _position = -1;
    /// <summary>
    /// Holds the text after the last newline, which is joined to the front of the next chunk.
    /// </summary>
    private string _partialLine = "";
    /// <summary>
    /// Stops overlapping polls, since a timer tick, Loaded or Pause_Click can start one while
    /// another is still awaiting its worker thread.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// Starts true so control events raised while the page is set up do not write settings or
    /// rebuild.
    /// </summary>
    private bool _loading = true;
    private bool _dirty = true;

    public LogPage()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) => await PollAsync();
        Loaded += async (_, _) =>
        {
            _model.PropertyChanged += OnModelChanged;
            _loading = true;
            // Setting IsOn raises Toggled, and _loading keeps that from being saved back as a user
            // change.
            RecordToggle.IsOn = _model.Settings.VerboseLog;
            _loading = false;
            await PollAsync();
            _timer.Start();
            // Needed when paused, because PollAsync then returns at once and does not rebuild.
            Rebuild();
        };
        Unloaded += (_, _) =>
        {
            _model.PropertyChanged -= OnModelChanged;
            _timer.Stop();
        };
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Fx.SetOpen(ReconnectBar, _model.IsActive && _model.LogChangePending);
        // Marks the page dirty because server display names come from the model, so the next tick
        // rebuilds even when no lines arrived.
        _dirty = true;
        UpdateEmptyState();
    }

    // ------------------------------------------------------------------ reading the file

    private async Task PollAsync()
    {
        // While paused, the file offset stays where it is, so resuming catches up on everything
        // written in the meantime.
        if (_polling || PauseButton.IsChecked == true) return;
        _polling = true;
        try
        {
            var (lines, truncated) = await Task.Run(ReadNew);
            if (truncated) _all.Clear();
            foreach (var line in lines)
            {
                var e = AccessLog.Parse(line);
                // Lines that do not parse and internal entries are dropped.
                if (e is null || e.IsInternal) continue;
                _all.Add(e);
            }
            // Drops the oldest entries, which sit at the front: 5,200 entries become 5,000 after
            // removing 200.
            if (_all.Count > MaxKept)
                _all.RemoveRange(0, _all.Count - MaxKept);
            if (truncated || lines.Count > 0) _dirty = true;
            if (_dirty) Rebuild();
        }
        catch (Exception ex)
        {
            // Errors are logged rather than rethrown because callers are timer and event handlers.
            App.LogCrash("log page poll", ex);
        }
        finally
        {
            _polling = false;
        }
    }

    /// <summary>
    /// Reads whatever was appended since the last poll. When the file has become shorter
    /// than the position handed to us, it was replaced — we notice, start again from
    /// offset 0 and tell the UI to forget.
    /// </summary>
    private (List<string> Lines, bool Truncated) ReadNew()
    {
        var lines = new List<string>();
        string path = AppPaths.XrayAccessLog;
        if (!File.Exists(path))
        {
            // A missing file after something was read counts as truncation so the list is cleared.
            // Resetting to 0 also means a file that appears later is read from its start, not its
            // tail.
            bool hadRead = _position > 0;
            _position = 0;
            _partialLine = "";
            return (lines, hadRead);
        }

        // These share flags let the writer keep appending to the file and replace or delete it
        // while it is open here.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        bool truncated = false;

        if (_position < 0)
        {
            // First poll after opening the page — show the tail rather than the whole file.
            _position = Math.Max(0, fs.Length - 1_000_000);
            // For a 3,500,000-byte file, reading starts at 2,500,000 and then skips to just past
            // the next newline. Files up to 1,000,000 bytes are read from offset 0 with no skip.
            if (_position > 0)
            {
                fs.Seek(_position, SeekOrigin.Begin);
                SkipPartialLine(fs);
                _position = fs.Position;
            }
        }
        else if (fs.Length < _position)
        {
            // Real-file truncation (e.g. restart rotated the log) — start over.
            _position   = 0;
            _partialLine = "";
            truncated   = true;
        }

        // Returns without reading when nothing new was written.
        if (fs.Length == _position) return (lines, truncated);

        fs.Seek(_position, SeekOrigin.Begin);
        // Reads at most 2,000,000 bytes per poll, and the rest comes on later ticks. The offset
        // advances by the count actually read.
        var bytes = new byte[Math.Min(fs.Length - _position, 2_000_000)];
        int read = fs.Read(bytes, 0, bytes.Length);
        _position += read;

        // The last fragment may arrive without a newline yet — keep it for next time so a
        // line is never read half-written.
        var text = _partialLine + Encoding.UTF8.GetString(bytes, 0, read);
        // The last piece is whatever follows the final newline, which is empty when the chunk ends
        // with one. For example, "a\nb" yields line "a" and keeps "b".
        var parts = text.Split('\n');
        _partialLine = parts[^1];
        for (int i = 0; i < parts.Length - 1; i++)
            lines.Add(parts[i].TrimEnd('\r'));
        return (lines, truncated);
    }

    /// <summary>Throws away the rest of a line we landed in the middle of.</summary>
    private static void SkipPartialLine(FileStream fs)
    {
        int b;
        // Stops just past a newline, or at end of file if there is none.
        do { b = fs.ReadByte(); } while (b != -1 && b != (byte)'\n');
    }

    // ------------------------------------------------------------------ filtering

    private void Rebuild()
    {
        _dirty = false;
        var search = SearchBox.Text.Trim();
        // Index 0, or any other value, means all routes.
        string? kind = RouteBox.SelectedIndex switch
        {
            1 => "server",
            2 => "direct",
            3 => "block",
            _ => null
        };

        var shown = new List<LogRow>(MaxShown);
        int matched = 0;
        // Entries are stored in file order, so walking backwards puts the newest first.
        for (int i = _all.Count - 1; i >= 0; i--)
        {
            var e = _all[i];
            if (kind is not null && e.RouteKind != kind) continue;
            var route = RouteName(e);
            // The search text is matched without regard to case against destination, route label,
            // source and network, and any one match keeps the entry.
            if (search.Length > 0
                && !e.Destination.Contains(search, StringComparison.OrdinalIgnoreCase)
                && !route.Contains(search, StringComparison.OrdinalIgnoreCase)
                && !e.Source.Contains(search, StringComparison.OrdinalIgnoreCase)
                && !e.Network.Contains(search, StringComparison.OrdinalIgnoreCase))
                continue;

            matched++;
            // Matching continues past the cap so the count text can report the full total.
            if (shown.Count >= MaxShown)
                continue;
            shown.Add(new LogRow
            {
                Destination = e.Destination,
                Detail = $"{e.Time:HH:mm:ss} · " + (e.Network.Length > 0 ? e.Network + " · " : "") + e.Source,
                RouteName = route,
                RouteKind = e.RouteKind,
            });
        }

        Entries.ItemsSource = shown;
        // For example, 1,234 matches with 500 rows gives "Showing the newest 500 of 1,234". The
        // text is empty when no entries are stored.
        CountText.Text = _all.Count == 0 ? ""
            : matched > shown.Count ? $"Showing the newest {shown.Count} of {matched:N0}"
            : $"{matched:N0} connection{(matched==1?"":"s")}";
        UpdateEmptyState(shown.Count);
    }

    /// <summary>
    /// Any kind other than direct or block is labelled with the display name of the server found by
    /// the entry's id, or "Server" if there is none.
    /// </summary>
    private string RouteName(AccessLogEntry e) => e.RouteKind switch
    {
        "direct" => "Direct",
        "block" => "Blocked",
        _ => _model.ServerById(e.ServerId)?.DisplayName ?? "Server"
    };

    private void UpdateEmptyState(int? shown = null)
    {
        // Without an argument, the row count comes from the list currently bound.
        shown ??= (Entries.ItemsSource as List<LogRow>)?.Count ?? 0;
        bool empty = shown == 0;
        EmptyState.Visibility = Fx.Vis(empty);
        Entries.Visibility = Fx.Vis(!empty);
        if (!empty) return;

        // The checks run in order: stored entries that are all filtered out, recording off, then
        // not connected.
        if (_all.Count > 0)
        {
            EmptyTitle.Text = "Nothing matches the filter";
            EmptyText.Text = "Clear the filter or choose “All routes”.";
        }
        else if (!_model.Settings.VerboseLog)
        {
            EmptyTitle.Text = "Recording is off";
            EmptyText.Text = "Turn on Record, then connect (or reconnect) to see every connection and the route it takes.";
        }
        else if (!_model.IsActive)
        {
            EmptyTitle.Text = "Not connected";
            EmptyText.Text = "Connect to start recording. The log is replaced each time you connect.";
        }
        else
        {
            EmptyTitle.Text = "Waiting for connections…";
            EmptyText.Text = "New connections appear here as they happen.";
        }
    }

    // ------------------------------------------------------------------ controls

    private void Record_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // The reconnect bar is shown when connected and the model reports a pending log change.
        _model.UpdateSettings(s => s with { VerboseLog = RecordToggle.IsOn });
        Fx.SetOpen(ReconnectBar, _model.IsActive && _model.LogChangePending);
        UpdateEmptyState();
    }

    private async void Reconnect_Click(object sender, RoutedEventArgs e) =>
        await _model.ConnectAsync();

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loading) Rebuild();
    }

    private void Route_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading) Rebuild();
    }

    private async void Pause_Click(object sender, RoutedEventArgs e)
    {
        bool paused = PauseButton.IsChecked == true;
        PauseIcon.Glyph = paused ? "\uE768" : "\uE769"; // Play / Pause
        // Resuming reads right away instead of waiting for the next tick.
        if (!paused) await PollAsync();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Only the in-memory entries are cleared; the file offset stays, so cleared lines are not
        // read again.
        _all.Clear();
        Rebuild();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (Entries.ItemsSource is not List<LogRow> rows || rows.Count == 0) return;
        var text = string.Join(Environment.NewLine,
            rows.Select(r => $"{r.Detail.Split(" · ")[0]}\t{r.Destination}\t{r.RouteName}"));
        Fx.CopyText(text);
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(AppPaths.XrayAccessLog)) return;
        // Opens the file with whatever program the shell has assigned to it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.XrayAccessLog) { UseShellExecute = true });
    }
}
