/*
 * Record of a ping test: whether it is running, the latency in milliseconds, or the error text.
 */
namespace Calmevel.App.ViewModels;

public sealed record PingState(bool Testing, int? LatencyMs, string? Error);
