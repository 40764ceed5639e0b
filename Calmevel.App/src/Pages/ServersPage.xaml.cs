/*
 * Shows the stored servers as a list that mirrors the app model's ServerItems, and lets the user
 * select, add, rename, edit, copy, delete, test and reorder them. Refresh copies the model's list
 * into a collection the page owns, with a flag set so that its own edits are not taken for a drag.
 * A reorder made by dragging later runs SyncOrder, which writes the new order back to the model's
 * server list. The page listens for model changes only between Loaded and Unloaded. Row buttons
 * read the server id or link from the sender's Tag, and results are reported through one shared
 * notice bar.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Calmevel.App.Controls;
using Calmevel.App.ViewModels;
using Calmevel.Core;
using Calmevel.Core.Config;

namespace Calmevel.App.Pages;

public sealed partial class ServersPage : Page
{
    // The rows live in a collection the page owns and the ListView only renders it;
    // a reorder made by dragging comes back through the collection's change events.

    private readonly AppModel _model = AppModel.Instance;
    /// <summary>
    /// Source for the ListView. Refresh keeps it in the same order as the model's ServerItems, and
    /// a drag reorders it directly.
    /// </summary>
    private readonly ObservableCollection<ServerItem> _items = [];
    /// <summary>
    /// True only while Refresh is editing _items, so that those edits don't queue an order save.
    /// </summary>
    private bool _refreshing;

    public ServersPage()
    {
        InitializeComponent();
        Fx.FitColumn(Scroller, Column);

        List.ItemsSource = _items;
        // Every change to the collection fires this handler, including each step of a refresh.
        // Only changes made outside a refresh count as user reorders. Low priority lets pending
        // higher-priority UI work run before the order is compared.
        _items.CollectionChanged += (_, _) =>
        {
            if (!_refreshing)
            {
                // A drag changes the collection's order; save it once the drop has settled.
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, SyncOrder);
            }
        };

        // Subscribing on Loaded pairs with the removal on Unloaded, so a page that has left the
        // visual tree stops reacting to model changes. The Refresh on load picks up anything that
        // changed while the page was away.
        Loaded += (_, _) =>
        {
            _model.PropertyChanged += OnChanged;
            Refresh();
        };
        Unloaded += (_, _) => _model.PropertyChanged -= OnChanged;
    }

    /// <summary>
    /// Any property change on the model, whatever its name, triggers a full Refresh. The in-place
    /// diff keeps this cheap when the list itself is unchanged.
    /// </summary>
    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        _refreshing = true;
        IReadOnlyList<ServerItem> fresh = _model.ServerItems;

        // Keep matching items and only replace, add or remove the difference,
        // so the list doesn't flicker.
        for (int i = 0; i < fresh.Count; i++)
        {
            // Works position by position. Index i is replaced only when the item differs under !=,
            // extra fresh items are appended, and surplus old ones are trimmed from the end.
            // Example: old [A,B,C] and fresh [A,C] replaces index 1 with C and then removes the
            // last item, leaving [A,C].
            if (i < _items.Count)
            {
                if (_items[i] != fresh[i]) _items[i] = fresh[i];
            }
            else _items.Add(fresh[i]);
        }
        while (_items.Count > fresh.Count) _items.RemoveAt(_items.Count - 1);

        // The empty state shows only with zero servers; the list and its hint show only with at
        // least one.
        EmptyState.Visibility = Fx.Vis(fresh.Count == 0);
        List.Visibility = Hint.Visibility = Fx.Vis(fresh.Count > 0);
        // Cleared after all edits. The CollectionChanged handler runs during each edit, so every
        // one of them saw the flag set.
        _refreshing = false;
    }

    /// <summary>
    /// Compares the page's current id order with the stored list's order and saves only when both
    /// hold the same ids in a different order. Example: page [b,a,c] and stored [a,b,c] have the
    /// same count, are not equal and form the same set, so SetOrder([b,a,c]) is called.
    /// </summary>
    private void SyncOrder()
    {
        if (_refreshing) return;
        IReadOnlyList<string> before = _items.Select(i => i.Id).ToList();
        IReadOnlyList<string> after = _model.Servers.List.Servers.Select(s => s.Id).ToList();
        // Equal counts plus equal sets rule out a state where an id is missing or extra. A drag
        // that has removed a row but not yet reinserted it is therefore not saved.
        if (before.Count == after.Count && !before.SequenceEqual(after) &&
            before.ToHashSet().SetEquals(after))
        {
            _model.Servers.SetOrder(before);
        }
    }

    // --- interaction ------------------------------------------------------------------

    private async void Row_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Buttons in a row handle their own clicks; a tap elsewhere selects the server.
        if (e.OriginalSource is FrameworkElement src && IsInsideButton(src)) return;
        // A tap on a row whose Tag is not a string does nothing.
        if (sender is FrameworkElement { Tag: string id }) await _model.SelectAsync(id);
    }

    /// <summary>
    /// Walks up through visual-tree parents from the tapped element until it meets a Button or
    /// reaches the root.
    /// </summary>
    private static bool IsInsideButton(DependencyObject d)
    {
        for (; d is not null; d = VisualTreeHelper.GetParent(d))
            if (d is Button) return true;
        return false;
    }

    /// <summary>
    /// Sends whatever text the clipboard holds to Add. The notice text and severity are both
    /// derived from the added count and the failed entries.
    /// </summary>
    private async void Paste_Click(object sender, RoutedEventArgs e)
    {
        (int added, List<string> failed) = _model.Servers.Add(await Fx.ClipboardTextAsync());
        Notice(Fx.AddServersMessage(added, failed), Fx.SeverityFor(added, failed));
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        // Multi-line, non-wrapping monospace box, so each share link stays on its own line.
        var box = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MinHeight = 200,
            MaxHeight = 320,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 12,
            PlaceholderText = "vless://…\ntrojan://…\nss://…",
        };
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        var error = new TextBlock
        {
            Foreground = Fx.Brush("CalmevelDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        var body = new StackPanel { Spacing = 10, MinWidth = 480 };
        body.Children.Add(new TextBlock
        {
            Text = "Share links (one per line), a subscription, a WireGuard config or Xray JSON.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Fx.Brush("TextFillColorSecondaryBrush"),
        });
        body.Children.Add(box);
        body.Children.Add(error);

        var dialog = new ContentDialog
        {
            Title = "Add servers",
            Content = body,
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
            IsPrimaryButtonEnabled = false,
        };
        // Add stays disabled until the box holds something other than whitespace.
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0;

        // When nothing could be added, the failed links are shown and the dialog stays
        // open so the text can be fixed.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            (int added, List<string> failed) = _model.Servers.Add(box.Text);
            // The dialog closes when at least one server was added or nothing failed; only zero
            // added with failures keeps it open. Example: 2 added and 1 failed closes with a
            // notice, while 0 added and 4 failed cancels and lists the first three.
            if (added > 0 || failed.Count == 0)
            {
                Notice(Fx.AddServersMessage(added, failed), Fx.SeverityFor(added, failed));
                return;
            }
            args.Cancel = true;
            error.Text = string.Join("\n", failed.Take(3));
            error.Visibility = Visibility.Visible;
        };
        await dialog.ShowAsync();
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id }) return;
        Server? server = _model.ServerById(id);
        if (server is null) return;

        // Preselects the whole current name, so typing replaces it. The text is passed to Rename
        // as typed, with no trimming here.
        var box = new TextBox { Text = server.Stored.Name, SelectionStart = 0, SelectionLength = server.Stored.Name.Length, MinWidth = 320 };
        var dialog = new ContentDialog
        {
            Title = "Rename server",
            Content = box,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        // Only Save renames; Cancel or dismissing the dialog leaves the name as it was.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) _model.Servers.Rename(id, box.Text);
    }

    private async void EditAdvanced_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id }) return;
        Server? server = _model.ServerById(id);
        if (server is null) return;

        string link = server.Stored.Url;
        // A link that Supports rejects gets an explanation instead of the editor.
        if (!ShareLinkEdit.Supports(link))
        {
            var why = new ContentDialog
            {
                Title = "Connection settings",
                Content = "These settings can be edited on VLESS, VMess and Trojan links. " +
                    "This server was added in a form that can’t carry them.",
                CloseButtonText = "OK",
                XamlRoot = XamlRoot,
            };
            await why.ShowAsync();
            return;
        }

        // Current values read from the link prefill both fields.
        LinkAdvanced state = ShareLinkEdit.Read(link);
        Brush secondary = Fx.Brush("TextFillColorSecondaryBrush");
        var vcn = new TextBox { Text = state.VerifyCertAs, PlaceholderText = "Same as the server name", MinWidth = 440 };
        var headers = new TextBox
        {
            Text = ShareLinkEdit.FormatHeaderLines(state.Headers),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MinHeight = 96,
            MaxHeight = 200,
            PlaceholderText = "localtonet-skip-warning: 1",
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 12,
        };
        ScrollViewer.SetVerticalScrollBarVisibility(headers, ScrollBarVisibility.Auto);
        ScrollViewer.SetHorizontalScrollBarVisibility(headers, ScrollBarVisibility.Auto);
        var error = new TextBlock
        {
            Foreground = Fx.Brush("CalmevelDangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        // Local helper that makes the small secondary-coloured hint text under each field.
        TextBlock Hint(string text) => new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Foreground = secondary,
            FontSize = 12,
        };

        var body = new StackPanel { Spacing = 6, MinWidth = 440 };
        body.Children.Add(new TextBlock { Text = "Verify certificate as", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        body.Children.Add(vcn);
        body.Children.Add(Hint("For TLS servers whose TLS server name (SNI) is a harmless site " +
            "while the certificate belongs to the real one. The connection stays verified; leave empty if you don’t need it."));
        body.Children.Add(new TextBlock
        {
            Text = "Custom HTTP headers",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 0),
        });
        body.Children.Add(headers);
        body.Children.Add(Hint("One per line as  Name: value. Used by the WebSocket, HTTP upgrade " +
            "and XHTTP transports (some tunnel providers need one to skip a warning page). " +
            "The Host header comes from the server’s host setting."));
        body.Children.Add(error);

        // Wrapping the body in a ScrollViewer with MaxHeight keeps a tall form within 520 pixels.
        var dialog = new ContentDialog
        {
            Title = $"Connection settings · {server.DisplayName}",
            Content = new ScrollViewer { Content = body, MaxHeight = 520 },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            string? problem = ShareLinkEdit.ValidateVerifyCertAs(vcn.Text);
            (List<KeyValuePair<string, string>> parsedHeaders, string? headerError) = ShareLinkEdit.ParseHeaderLines(headers.Text);
            // The certificate-name problem, if any, is kept; a header error is reported only when
            // that check passed.
            problem ??= headerError;

            string? updated = null;
            if (problem is null)
            {
                // Builds the new link from the original one. A result that ServerParser can't
                // parse becomes the problem instead of being saved.
                updated = ShareLinkEdit.Apply(link, vcn.Text, parsedHeaders);
                // Make sure the result still parses before saving it.
                ParseResult reparsed = ServerParser.ParseServer(updated);
                if (!reparsed.Ok) problem = reparsed.Error;
            }

            if (problem is not null)
            {
                // Any problem cancels the close and shows the message so the input can be
                // corrected.
                args.Cancel = true;
                error.Text = problem;
                error.Visibility = Visibility.Visible;
                return;
            }
            // Saves only when the rebuilt link differs, so an unchanged link closes without a
            // notice. The reconnect hint is shown only when the model is active and this server is
            // the selected one.
            if (updated != link)
            {
                _model.Servers.UpdateLink(id, updated!);
                Notice(_model.IsActive && _model.SelectedServer?.Id == id
                    ? "Saved. Reconnect to use the new settings."
                    : "Saved.", InfoBarSeverity.Success);
            }
        };
        await dialog.ShowAsync();
    }

    private void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        // This button's Tag carries the link itself, not the server id.
        if (sender is not FrameworkElement { Tag: string link }) return;
        Fx.CopyText(link);
        Notice("Copied the server’s link.", InfoBarSeverity.Success);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id }) return;
        Server? server = _model.ServerById(id);
        // Cancel is the default button, so pressing Enter doesn't delete. If no server matches the
        // id, the name in the message is empty.
        var dialog = new ContentDialog
        {
            Title = "Delete this server?",
            Content = $"“{server?.DisplayName}” will be removed. Rules that send traffic through it are skipped.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) _model.Servers.Remove(id);
    }

    private async void Ping_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string id }) await _model.TestServerAsync(id);
    }

    private async void TestAll_Click(object sender, RoutedEventArgs e) => await _model.TestAllAsync();

    /// <summary>
    /// Every notice goes through this one bar, so each call overwrites the previous message and
    /// severity.
    /// </summary>
    private void Notice(string text, InfoBarSeverity severity)
    {
        NoticeBar.Message = text;
        NoticeBar.Severity = severity;
        Fx.SetOpen(NoticeBar, true);
    }
}
