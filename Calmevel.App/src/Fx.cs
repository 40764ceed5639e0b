using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace Calmevel.App;

/// <summary>Small view helpers the pages and the tray share.</summary>
public static class Fx
{
    public static Visibility Vis(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Visible when the text has something in it.</summary>
    public static Visibility VisIf(string? text) => Vis(!string.IsNullOrEmpty(text));

    /// <summary>Opens or closes the bar only when that changes it, so a refresh raises no Closed.</summary>
    public static void SetOpen(InfoBar bar, bool open)
    {
        if (bar.IsOpen != open) bar.IsOpen = open;
    }

    /// <summary>Keeps the column as wide as the visible area, so a long line in a field wraps or
    /// scrolls inside the field instead of widening the page.</summary>
    public static void FitColumn(ScrollViewer scroller, FrameworkElement column) =>
        scroller.SizeChanged += (_, e) => column.Width = e.NewSize.Width;

    public static string Speed(double bytesPerSecond) => Bytes((long)bytesPerSecond) + "/s";

    /// <summary>1536 gives "1.5 KB".</summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        for (; value >= 1024 && unit < units.Length - 1; unit++) value /= 1024;
        return unit == 0 ? $"{bytes} B" : $"{value:0.#} {units[unit]}";
    }

    /// <summary>Time since the moment, as m:ss or h:mm:ss.</summary>
    public static string Duration(DateTimeOffset since)
    {
        var span = DateTimeOffset.Now - since;
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours}:{span:mm\\:ss}" : span.ToString("m\\:ss");
    }

    /// <summary>The clipboard's text, or "" when it holds none or can't be read.</summary>
    public static async Task<string> ClipboardTextAsync()
    {
        try
        {
            var content = Clipboard.GetContent();
            return content.Contains(StandardDataFormats.Text) ? await content.GetTextAsync() : "";
        }
        catch (Exception) { return ""; }
    }

    public static void CopyText(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        Clipboard.Flush();
    }

    /// <summary>What adding pasted servers did, for the notice bar.</summary>
    public static string AddServersMessage(int added, List<string> invalid)
    {
        var servers = added == 1 ? "1 server" : $"{added} servers";
        return (added, invalid.Count) switch
        {
            (0, 0) => "No new servers: there was nothing to add, or they’re all in the list already.",
            (0, _) => "Nothing was added: " + invalid[0],
            (_, 0) => $"Added {servers}.",
            (_, 1) => $"Added {servers}. One couldn’t be read: {invalid[0]}",
            _ => $"Added {servers}. {invalid.Count} couldn’t be read, the first: {invalid[0]}",
        };
    }

    public static InfoBarSeverity SeverityFor(int added, List<string> invalid) => (added, invalid.Count) switch
    {
        (0, 0) => InfoBarSeverity.Informational,
        (0, _) => InfoBarSeverity.Error,
        (_, 0) => InfoBarSeverity.Success,
        _ => InfoBarSeverity.Warning,
    };

    /// <summary>A brush from the app's resources (theme brushes included).</summary>
    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];
}
