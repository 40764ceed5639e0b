/*
 * Holds one log entry as four text fields, each set only at creation and empty by default.
 */
using Microsoft.UI.Xaml.Controls;

namespace Calmevel.App.Pages;

public sealed class LogRow
{
    public string Destination { get; init; } = "";
    public string RouteName { get; init; } = "";
    public string RouteKind { get; init; } = "";
    public string Detail { get; init; } = "";
}
