/*
 * Declares program targeting modes and rarity tiers.
 */
namespace CyberHacker.Data
{
    public enum ProgramTargets
    {
        Single,
        SingleRandom,
        All,
        Self,
        None,
        RamProgram,
        TrashProgram
    }

    /// <summary>
    /// Rarity rises from Common at 0 to Mythic at 5, so numeric comparisons follow this order.
    /// </summary>
    public enum Rarity
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
        Mythic
    }
}
