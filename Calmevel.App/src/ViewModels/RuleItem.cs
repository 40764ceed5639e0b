/*
 * Display record for a routing rule, carrying the RoutingRule itself beside the fields that are
 * shown.
 */
using Calmevel.Core.Config;

namespace Calmevel.App.ViewModels;

public sealed record RuleItem(
    string Id,
    string Name,
    string? Description,
    string TargetLabel,
    string TargetKind,
    bool Enabled,
    RoutingRule Rule)
{
    /// <summary>
    /// False when the description is null, empty or identical to the name.
    /// </summary>
    public bool HasDescription => Description is { Length: > 0 } && Description != Name;

    public override string ToString() => Name;
}
