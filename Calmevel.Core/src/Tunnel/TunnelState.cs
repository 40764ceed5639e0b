/*
 * Five tunnel connection states with implicit values, so reordering members changes their numbers.
 */
namespace Calmevel.Core.Tunnel;

public enum TunnelState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Reconnecting
}
