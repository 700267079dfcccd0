/*
 * Describes one subnet's run setup: its boss, tier boost, extra enemies and companion IDs.
 */
namespace CyberHacker.Data;

public sealed class RunLevel
{
    public int Subnet { get; init; }
    public string BossId { get; init; } = "";
    public int TierBoost { get; init; }
    public int AdditionalEnemies { get; init; }
    public string[] Companions { get; init; } = System.Array.Empty<string>();
}
