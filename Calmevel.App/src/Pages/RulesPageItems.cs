/*
 * Holds the rules page's item data: a label paired with a rule target, and a file row whose
 * integer State feeds three visibility properties.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Calmevel.Core.Config;

namespace Calmevel.App.Pages;

public sealed record TargetOption(string Label, RuleTarget Target);

public sealed class FileRowVm
{
    public string FileName { get; init; } = "";
    public string Source { get; init; } = "";
    public int State { get; init; } // 0 Missing, 1 Downloading, 2 Ready
    /// <summary>
    /// Each visibility property tests State against one value, so a State outside 0 to 2 matches
    /// none of the three.
    /// </summary>
    public Visibility MissingVisibility => Fx.Vis(State == 0);
    public Visibility DownloadingVisibility => Fx.Vis(State == 1);
    public Visibility ReadyVisibility => Fx.Vis(State == 2);
    public string DownloadLabel { get; init; } = "";
    public string Info { get; init; } = "";
}
