using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Collections.ObjectModel;
using System.ComponentModel;

using Calmevel.App.ViewModels;
using Calmevel.Core;
using Calmevel.Core.Config;

using RoutingRule = Calmevel.Core.Config.RoutingRule;

namespace Calmevel.App.Pages;

/// The rules, shown in the order the service tries them; dragging a rule changes
/// that order.
public sealed partial class RulesPage : Page
{
    private readonly AppModel _model = AppModel.Instance;
    private readonly ObservableCollection<RuleItem> _items = new();

    /// True while we are writing the tree from a store update, so the tree's own
    /// reordering event that brings the same state back is not mistaken for a user
    /// drag.
    private bool _refreshing;

    /// What the list was last built from. Rebuilding from an unchanged snapshot
    /// costs the same as changing everything.
    private string? _signature;
    public RulesPage()
    {
        InitializeComponent();
        Fx.FitColumn(Scroller, Column);
        List.ItemsSource = _items;

        // The tree's own drag is the source of truth for order: move the store's rules
        // to match once the drag has settled, never while it is still dragging.
        _items.CollectionChanged += (_, _) =>
        {
            if (_refreshing) return;
            // Deferred at low priority because a drag arrives as a remove followed by an add;
            // syncing between them would see a rule missing and be rejected by the set check.
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, SyncOrder);
        };

        // Subscribed only while the page is loaded, so a page that has been navigated away from is
        // neither kept alive nor rebuilt by the model.
        Loaded += (_, _) => { _model.PropertyChanged += OnChanged; Refresh(); };
        Unloaded += (_, _) => _model.PropertyChanged -= OnChanged;
    }

    // Used by the compiled bindings of the rule template, which look for them on this
    // page's class.
    public static double Dim(bool enabled) => enabled ? 1 : 0.55;
    public static Visibility IsKind(string kind, string expected) => kind == expected ? Visibility.Visible : Visibility.Collapsed;

    private void FileDownload_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string name }) Download(new[] { name });
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    private string Signature(IReadOnlyList<RuleItem> items) =>
        string.Join("|", items.Select(i => $"{i.Id}:{i.Name}:{i.Enabled}:{i.TargetLabel}:{i.Description}"))
        + "#" + System.Text.Json.JsonSerializer.Serialize(_model.Routing.Settings.RestTarget, Json.Options)
        + "#" + string.Join(",", _model.Servers.Servers.Select(s => s.Id + s.DisplayName))
        + "#" + string.Join(",", _model.RuleFiles.Files.Select(f => f.Key + f.Value.Size)) + string.Join(",", _model.RuleFiles.Downloading);

    private void Refresh()
    {
        // The model republishes often; skip the rebuild when nothing this page shows
        // has changed.
        var items = _model.RuleItems;
        var signature = Signature(items);
        if (signature == _signature) return;
        _signature = signature;

        // Cleared only at the end of Refresh, so the toggle, picker and collection events raised
        // while the rows are rebuilt are all ignored as echoes of the store.
        _refreshing = true;
        for (int i = 0; i < items.Count; i++)
        {
            // Items are replaced in place rather than cleared and re-added, so unchanged rows keep
            // their containers and the list does not flash or lose its scroll position.
            if (i < _items.Count) { if (_items[i] != items[i]) _items[i] = items[i]; }
            else _items.Add(items[i]);
        }
        while (_items.Count > items.Count) _items.RemoveAt(_items.Count - 1);
        EmptyState.Visibility = Fx.Vis(items.Count == 0);
        List.Visibility = Fx.Vis(items.Count > 0);

        // What traffic no rule matches gets.
        var rest = _model.Routing.Settings.RestTarget;
        RestHint.Text = rest switch
        {
            RuleTarget.DirectTarget => "Traffic no rule matches goes out directly, WITHOUT the VPN",
            RuleTarget.BlockTarget => "Traffic no rule matches is blocked",
            RuleTarget.Server s when s.Id is not null => "Traffic no rule matches goes through the chosen server",
            _ => items.Count == 0 ? "All traffic goes through the selected server" : "Traffic no rule matches goes through the selected server",
        };
        FillRestPicker();

        RefreshFiles();
        _refreshing = false;
    }

    private void FillRestPicker()
    {
        // A missing rest target is treated as the selected server.
        var current = _model.Routing.Settings.RestTarget ?? RuleTarget.Selected;
        var options = new List<(string Label, RuleTarget Target)> { ("Selected server", RuleTarget.Selected) };
        options.AddRange(_model.Servers.Servers.Select(s => (s.DisplayName, (RuleTarget)new RuleTarget.Server(s.Id))));
        options.Add(("Direct (no VPN)", RuleTarget.Direct));
        options.Add(("Block", RuleTarget.Block));
        // A rest target whose server no longer exists gets its own entry, so the picker can still
        // show it instead of silently matching nothing and reading as "Selected server".
        if (current is RuleTarget.Server { Id: { } currentId } && options.All(o => o.Target is not RuleTarget.Server x || x.Id != currentId))
            options.Add(("Deleted server", current));

        RestPicker.ItemsSource = options.Select(o => new TargetOption(o.Label, o.Target)).ToList();
        RestPicker.DisplayMemberPath = "Label";
        // Selecting an index raises SelectionChanged; _refreshing, still set by Refresh, keeps
        // that from being written back as a user choice. An index of -1 leaves nothing selected.
        RestPicker.SelectedIndex = options.FindIndex(o => o.Target.Equals(current));
    }

    private void RestPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || RestPicker.SelectedItem is not TargetOption chosen) return;
        _model.Routing.SetRestTarget(chosen.Target);
    }

    private void RefreshFiles()
    {
        var wanted = RuleList.FilesFor(_model.Routing.Rules.SelectMany(r => r.Match is RuleMatch.Lists l ? l.ListIds : Enumerable.Empty<string>())).Select(RuleFiles.Get).ToList();
        FilesSection.Visibility = Fx.Vis(wanted.Count > 0);
        UpdateAll.IsEnabled = _model.RuleFiles.Downloading.Count == 0;
        FilesList.ItemsSource = wanted.Select(file => {
            var busy = _model.RuleFiles.Downloading.Contains(file.FileName);
            var ready = _model.RuleFiles.Files.TryGetValue(file.FileName, out var info);
            return new FileRowVm
            {
                FileName = file.FileName,
                Source = file.Source,
                DownloadLabel = "Download " + file.Size,
                State = busy ? 1 : ready ? 2 : 0,
                Info = ready ? FormatSize(info.Size) + " · " + Ago(info.Modified) : "",
            };
        }).ToList();
    }

    /// <summary>
    /// Below one MiB the size is shown in whole KB, e.g. 524288 bytes gives "512 KB"; from then on
    /// MB with one decimal, e.g. 1572864 gives "1.5 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes < 1024 * 1024 ? $"{bytes / 1024.0:0} KB" : $"{bytes / (1024.0 * 1024):0.#} MB";
    /// <summary>
    /// Truncated, not rounded: an age of 90 minutes shows "1 h ago".
    /// </summary>
    private static string Ago(DateTime t) { var age = DateTime.Now - t; return age.TotalMinutes < 1 ? "just now" : age.TotalHours < 1 ? $"{(int)age.TotalMinutes} min ago" : age.TotalDays < 1 ? $"{(int)age.TotalHours} h ago" : $"{(int)age.TotalDays} d ago"; }

    private void UpdateAll_Click(object sender, RoutedEventArgs e) =>
        Download(RuleList.FilesFor(_model.Routing.Rules.SelectMany(r => r.Match is RuleMatch.Lists l ? l.ListIds : Enumerable.Empty<string>())).Select(f => RuleFiles.Get(f).FileName));

    private async void Download(IEnumerable<string> names)
    {
        Fx.SetOpen(FilesError, false);
        try { await _model.RuleFiles.DownloadAsync(names); }
        catch (Exception ex) { FilesError.Message = ex.Message; Fx.SetOpen(FilesError, true); }
        // Runs on success and on failure, so the rows leave the downloading state either way.
        Refresh();
    }

    private void SyncOrder()
    {
        if (_refreshing) return;
        var newOrder = _items.Select(i => i.Id).ToList();
        var currentOrder = _model.Routing.Rules.Select(r => r.Id).ToList();
        // Only a true reorder is applied: the same rules, in a different order.
        if (newOrder.Count != currentOrder.Count || newOrder.SequenceEqual(currentOrder) || !newOrder.ToHashSet().SetEquals(currentOrder)) return;
        _model.Routing.SetOrder(newOrder);
    }

    private void List_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is RuleItem item) App.Window?.Navigate("rule", item.Rule);
    }

    private void Rule_Toggled(object sender, RoutedEventArgs e)
    {
        if (_refreshing || sender is not ToggleSwitch { Tag: string id } sw) return;
        _model.Routing.SetEnabled(id, sw.IsOn);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // A new rule starts out as "Direct" with no categories — it changes nothing
        // until you set it up, so saving it by accident is harmless.
        App.Window?.Navigate("rule", new RoutingRule
        {
            Id = ServerStore.NewId(),
            Name = "",
            Enabled = true,
            Match = new RuleMatch.Lists(new List<string>()),
            Target = RuleTarget.Direct,
        });
    }
}
