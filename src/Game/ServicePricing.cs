/*
 * Fixed credit prices and loot weights for the service servers, each chosen by a switch expression
 * over a level, a rarity or a repair id.
 */
using CyberHacker.Data;

namespace CyberHacker.Game;

public static class ServicePricing
{
    public const int UninstallPrice = 300;
    public const int MinimumPrograms = 5;
    public static IReadOnlyList<string> RepairIds { get; } = Array.AsReadOnly(new[] { "heal_small", "heal_medium", "heal_large" });

    /// <summary>
    /// Level 1 costs 300 and level 2 costs 600; any other level returns 0.
    /// </summary>
    public static int PlaytestUpgradePrice(int level) => level switch { 1 => UninstallPrice, 2 => 600, _ => 0 };
    /// <summary>
    /// Scalable programs cost 300 at any level.
    /// </summary>
    public static int PlaytestUpgradePrice(GameProgram program, int level) => program.IsScalable ? UninstallPrice : PlaytestUpgradePrice(level);
    public static int ProgramPrice(Rarity rarity) => rarity switch
    {
        Rarity.Common => UninstallPrice,
        Rarity.Uncommon => 400,
        Rarity.Rare => 500,
        _ => 600
    };

    /// <summary>
    /// Legendary and Mythic share the lowest weight of 1, and any rarity not listed falls back to
    /// 10.
    /// </summary>
    public static int LootWeight(Rarity rarity) => rarity switch
    {
        Rarity.Common => 50,
        Rarity.Uncommon => 30,
        Rarity.Rare => 15,
        Rarity.Epic => 4,
        Rarity.Legendary or Rarity.Mythic => 1,
        _ => 10
    };

    /// <summary>
    /// Accepts only the three ids listed in RepairIds; any other id throws.
    /// </summary>
    public static int RepairPrice(string id) => id switch
    {
        "heal_small" => 75,
        "heal_medium" => 175,
        "heal_large" => 275,
        _ => throw new ArgumentOutOfRangeException(nameof(id))
    };
}
