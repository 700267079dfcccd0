/*
 * Returns the text explaining why a server is locked at the given alert, or null when it can be
 * entered.
 */
using CyberHacker.Data;

namespace CyberHacker.Subnet;

public static class SubnetRules
{
    public const int MainframeUnlockAlert = 10;
    public const int MaximumAlert = 10;

    public static string? GetLockReason(ServerDefinition server, int alert)
    {
        if (server.Kind == ServerKind.Mainframe) return alert >= MainframeUnlockAlert ? null : $"Mainframe unlocks at Alert {MainframeUnlockAlert}.";
        // Below 10 only the mainframe is locked; at 10 and above it opens and every other kind
        // locks.
        return alert >= MaximumAlert ? "Maximum Alert: ordinary servers are locked." : null;
    }
}
