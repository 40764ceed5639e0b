using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Calmevel.App.ViewModels;
using Calmevel.Core.Tunnel;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;

namespace Calmevel.App.Pages;

/// <summary>
/// One row of the routes list; the Visibility properties are derived only from the init-only flags,
/// so a row's icons never change after it is built.
/// </summary>
public sealed class RouteRowVm
{
    public string Name { get; init; } = "";
    public string? Tooltip { get; init; }
    public string? Ip { get; init; }
    public string? FlagCode { get; init; }
    public bool Direct { get; init; }
    public bool Blocked { get; init; }
    public bool Error { get; init; }
    public bool Checking { get; init; }
    /// <summary>
    /// Blocked hides the whole flow, leaving only "Blocked"; Error hides the flag and shows its icon and
    /// "Unreachable"; Direct is shown independently of them.
    /// </summary>
    public Visibility FlowVisibility => Fx.Vis(!Blocked);
    public Visibility BlockedVisibility => Fx.Vis(Blocked);
    public Visibility ErrorVisibility => Fx.Vis(Error);
    public Visibility DirectVisibility => Fx.Vis(Direct);
    public Visibility FlagVisibility => Fx.Vis(!Blocked && !Error);
    public Visibility IpVisibility => Fx.Vis(Ip != null);
    public Visibility SpinnerVisibility => Fx.Vis(Checking);
}
