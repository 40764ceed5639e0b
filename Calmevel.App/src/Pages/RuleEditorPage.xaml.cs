/*
 * Edits one routing rule. OnNavigatedTo loads the passed rule or a fresh one into fields and
 * controls. The Match property rebuilds the rule's match from those fields on every read, and
 * UpdateKind, Validate and Save_Click all use it. The _loading flag makes the event handlers
 * return early while controls are filled from code. Saving stores a copy of the rule with the
 * edited name, match and target, starts a background download of missing rule files for list
 * matches, and navigates to "rules".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Calmevel.App.ViewModels;
using Calmevel.Core;
using Calmevel.Core.Config;

namespace Calmevel.App.Pages;

public sealed partial class RuleEditorPage : Page
{
    private readonly AppModel _model = AppModel.Instance;

    /// <summary>
    /// Replaced on each navigation. Save_Click builds a `with` copy of it, so the Id and any other
    /// fields carry over.
    /// </summary>
    private RoutingRule _rule = new();
    /// <summary>
    /// True when no saved rule has this Id. It decides the title and whether Delete is shown.
    /// </summary>
    private bool _isNew;
    /// <summary>
    /// Chooses which branch Match builds. After load it is set from the KindBar item tags.
    /// </summary>
    private string _kind = "list"; // list | domain | ip
    /// <summary>
    /// Kept when the kind changes, so switching back to lists restores the earlier picks.
    /// </summary>
    private readonly List<string> _listIds = new();
    private DomainMode _mode;
    private RuleTarget _target = RuleTarget.Direct;
    /// <summary>
    /// Once true, checking a list no longer replaces the target with the list's suggestion.
    /// </summary>
    private bool _targetChosen;
    private readonly Dictionary<string, CheckBox> _checks = new();
    /// <summary>
    /// While true, handlers return early, so control changes made from code don't write back into
    /// the fields.
    /// </summary>
    private bool _loading;

    public RuleEditorPage()
    {
        this.InitializeComponent();
        Fx.FitColumn(Scroller, Column); // иначе растянется вместе с полем и страница уйдёт в сторону
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Setting Text, SelectedItem and SelectedIndex below fires handlers, which must be ignored
        // until loading ends.
        _loading = true;
        _rule = e.Parameter as RoutingRule ?? new RoutingRule { Id = ServerStore.NewId() };
        // A parameter rule whose Id is not among the saved rules counts as new, so it gets the
        // "New rule" title and no Delete button.
        _isNew = _model.Routing.Rules.All(r => r.Id != _rule.Id);
        TitleText.Text = _isNew ? "New rule" : "Edit rule";
        DeleteButton.Visibility = Fx.Vis(!_isNew);

        NameBox.Text = _rule.Name;
        _target = _rule.Target;
        // A named rule is treated as having a chosen target. A new, unnamed rule lets the first
        // picked list suggest one.
        _targetChosen = _rule.Name.Length > 0;

        ModeBox.ItemsSource = Enum.GetValues<DomainMode>()
            .Select(m => new ModeOption(DomainModes.Label(m), m))
            .ToList();
        ModeBox.DisplayMemberPath = nameof(ModeOption.Label);

        // No default case, so any other match type leaves _kind as "list".
        switch (_rule.Match)
        {
            case RuleMatch.Lists l:
                _kind = "list";
                _listIds.AddRange(l.ListIds);
                KindBar.SelectedItem = KindLists;
                break;

            case RuleMatch.Domain d:
                _kind = "domain";
                _mode = d.Mode;
                EntriesBox.Text = string.Join("\n", d.Values);
                KindBar.SelectedItem = KindDomains;
                break;

            case RuleMatch.Ip ip:
                _kind = "ip";
                EntriesBox.Text = string.Join("\n", ip.Values);
                KindBar.SelectedItem = KindIps;
                break;
        }
        // Sets the index from the enum's numeric value, so it relies on values matching their
        // order in Enum.GetValues.
        ModeBox.SelectedIndex = (int)_mode;

        FillTargets();
        BuildLists();
        _loading = false;
        UpdateKind();
    }

    /// <summary>
    /// Built fresh on each read from the fields and EntriesBox text. Lists gets a copy of _listIds,
    /// so later toggles don't change an already built match.
    /// </summary>
    private RuleMatch Match => _kind switch
    {
        "domain" => new RuleMatch.Domain(_mode, Routing.SplitEntries(EntriesBox.Text)),
        "ip" => new RuleMatch.Ip(Routing.SplitEntries(EntriesBox.Text)),
        _ => new RuleMatch.Lists(_listIds.ToList()),
    };

    private void FillTargets()
    {
        // Order is Selected, then each server, then Direct, then Block.
        var options = new List<TargetOption> { new("Selected server", RuleTarget.Selected) };
        options.AddRange(_model.Servers.Servers.Select(s => new TargetOption(s.DisplayName, new RuleTarget.Server(s.Id))));
        options.Add(new("Direct (no VPN)", RuleTarget.Direct));
        options.Add(new("Block", RuleTarget.Block));
        // A target naming a server no longer in the store gets its own entry; otherwise FindIndex
        // would return -1 and nothing would be selected.
        if (_target is RuleTarget.Server sv && sv.Id != null && _model.ServerById(sv.Id) is null)
            options.Add(new("Deleted server", _target));

        TargetBox.ItemsSource = options;
        TargetBox.DisplayMemberPath = nameof(TargetOption.Label);
        TargetBox.SelectedIndex = options.FindIndex(o => o.Target.Equals(_target));
    }

    private void BuildLists()
    {
        // Clears first, so the panel is rebuilt from scratch on each call.
        ListsPanel.Children.Clear();
        _checks.Clear();
        foreach (var group in Enum.GetValues<RuleListGroup>())
        {
            ListsPanel.Children.Add(new TextBlock { Text = group.ToString(), Style = (Style)Application.Current.Resources["SectionCaptionStyle"] });
            foreach (var list in RuleList.All.Where(l => l.Group == group))
            {
                // Tag holds the list id that List_Toggled reads back.
                var cb = new CheckBox { IsChecked = _listIds.Contains(list.Id), Tag = list.Id, MinWidth = 0 };
                var content = new StackPanel();
                content.Children.Add(new TextBlock { Text = list.Title });
                if (list.Subtitle.Length > 0)
                    content.Children.Add(new TextBlock { Text = list.Subtitle, Style = (Style)Application.Current.Resources["SecondaryTextStyle"] });
                cb.Content = content;
                cb.Checked += List_Toggled;
                cb.Unchecked += List_Toggled;
                _checks[list.Id] = cb;

                var card = new Border
                {
                    Style = (Style)Application.Current.Resources["CardStyle"],
                    Padding = new Thickness(14, 8, 14, 8),
                    Child = cb,
                };
                ListsPanel.Children.Add(card);
            }
        }
    }

    private void List_Toggled(object sender, RoutedEventArgs e)
    {
        // Ignores toggles during loading, and senders without a string Tag.
        if (_loading || sender is not CheckBox cb || cb.Tag is not string id) return;
        if (cb.IsChecked == true)
        {
            if (!_listIds.Contains(id)) _listIds.Add(id);
            // Если взялась только одна подборка и куда слать не выбирали — ставим по смыслу подборки.
            if (!_targetChosen && _listIds.Count == 1 && RuleList.Find(id) is { } one)
            {
                // Example: with no target chosen, checking a first list suggested as Block sets
                // Block; checking a second list leaves the target alone because the count is then
                // 2.
                _target = one.Suggested switch
                {
                    Suggested.Direct => RuleTarget.Direct,
                    Suggested.Block => RuleTarget.Block,
                    _ => RuleTarget.Selected,
                };
                // Guards FillTargets so resetting the selection doesn't reach
                // TargetBox_SelectionChanged and mark the target as chosen.
                _loading = true;
                FillTargets();
                _loading = false;
            }
        }
        else _listIds.Remove(id);
        Validate();
    }

    private void UpdateKind()
    {
        ListsPanel.Visibility = Fx.Vis(_kind == "list");
        EntriesPanel.Visibility = Fx.Vis(_kind != "list");
        ModeBox.Visibility = Fx.Vis(_kind == "domain");
        HintText.Text = _kind == "ip"
            ? "One per line: 1.2.3.4, 10.0.0.0/8, 2001:db8::/32"
            : _mode == DomainMode.Regex
                ? "One regular expression per line (Go RE2 syntax)"
                : "One per line, e.g. example.com (“Ends with” also matches subdomains)";
        // The placeholder shows the generated description that Save_Click uses as the name when
        // NameBox is empty.
        var auto = Routing.DescribeMatch(Match);
        NameBox.PlaceholderText = auto != null && auto.Length > 0 ? auto : "Name";
        Validate();
    }

    private void Validate()
    {
        var match = Match;
        var bad = Routing.InvalidEntries(match);
        // Invalid entries are reported only for domain and ip kinds.
        Fx.SetOpen(InvalidBar, _kind != "list" && bad.Count > 0);
        InvalidBar.Message = string.Join(", ", bad);
        // Save needs at least one valid entry. Example: 3 domain lines with 1 invalid gives 1 < 3,
        // so it is enabled; with all 3 invalid it is disabled. Invalid lines remain in the match
        // that is saved.
        SaveButton.IsEnabled = match switch
        {
            RuleMatch.Lists l => l.ListIds.Count > 0,
            RuleMatch.Domain d => d.Values.Count > 0 && bad.Count < d.Values.Count,
            RuleMatch.Ip i => i.Values.Count > 0 && bad.Count < i.Values.Count,
            _ => false,
        };
    }

    private void KindBar_SelectionChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        // The selected item's Tag string becomes the new kind.
        if (_loading || sender.SelectedItem?.Tag is not string tag) return;
        _kind = tag;
        UpdateKind();
    }

    private void ModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ModeBox.SelectedItem is not ModeOption mode) return;
        _mode = mode.Mode;
        UpdateKind();
    }

    private void TargetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || TargetBox.SelectedItem is not TargetOption t) return;
        _target = t.Target;
        _targetChosen = true;
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e) { }

    private void EntriesBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each edit rebuilds Match and revalidates.
        if (_loading) return;
        UpdateKind();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var match = Match;
        // Trimmed, so a whitespace-only name falls back to the generated description.
        var name = NameBox.Text.Trim();
        var rule = _rule with
        {
            Name = name.Length == 0 ? Routing.DescribeMatch(match) : name,
            Match = match,
            Target = _target,
        };
        _model.Routing.Save(rule);

        // Сразу подгружаем классы сайтов — чтобы правило сработало, когда VPN включат.
        if (match is RuleMatch.Lists lists)
        {
            // Collects the file names of the chosen lists' rule files that the file store reports
            // as missing.
            var missing = _model.RuleFiles.Missing(
                RuleList.FilesFor(lists.ListIds).Select(f => RuleFiles.Get(f).FileName));
            // Runs in the background without being awaited, so navigation is not delayed. Any
            // download exception is caught and ignored.
            _ = Task.Run(async () =>
            {
                try { await _model.RuleFiles.DownloadAsync(missing); } catch { }
            });
        }

        App.Window?.Navigate("rules");
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Removes by Id. The button is shown only for rules that already exist.
        _model.Routing.Remove(_rule.Id);
        App.Window?.Navigate("rules");
    }

    private void Back_Click(object sender, RoutedEventArgs e) => App.Window?.Navigate("rules");

    /// <summary>
    /// Pairs a display label with its mode for ModeBox items.
    /// </summary>
    private record ModeOption(string Label, DomainMode Mode);
}
