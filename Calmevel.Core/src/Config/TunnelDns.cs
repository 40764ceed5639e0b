namespace Calmevel.Core.Config;

public static class TunnelDns
{
    /// <summary>Public resolvers used for DNS when a tunnel is up.</summary>
    public static readonly string[] Servers = { "1.1.1.1", "8.8.8.8" };
}
