using System.Text.Json.Nodes;

namespace Calmevel.Core.Tunnel;

/// <summary>One local proxy leg the Exit probe reads through</summary>
public sealed record ProbeSpec(string OutboundTag, string InboundTag, int Port,
    string? User, string? Pass);

/// <summary>A complete tunnel build: the Xray config, what to pin and what to probe</summary>
public sealed record TunnelPlan(
    JsonObject Config,
    IReadOnlyList<ProbeSpec> Probes,
    IReadOnlyList<string> ServerIps);
