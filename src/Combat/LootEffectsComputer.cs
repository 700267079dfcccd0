using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;

namespace CyberHacker.Combat;

/// <summary>
/// Battle-start modifiers of the equipped permanent loot. HandSizeChange is the sum of hand size
/// benefits and drawbacks; EffectiveHandSize applies it.
/// </summary>
public sealed record LootEffects(
    int StartingShield, int MaxPowerBonus, int HandSizeChange, bool AlwaysIgnoreShields, bool AlwaysDamageBoost,
    int HealOnKill, int ShieldOnKill, int BonusDamage, int SelfDamagePerTurn,
    bool EnemiesIgnorePlayerShields, bool EnemiesAlwaysDamageBoost, bool ForceNoShields);

/// <summary>
/// Permanent (Always) loot is applied at battle initialization, not through ApplyLoot. Each
/// equipped Always definition counts once, since it may fill only one slot. Other loot and
/// unknown ids are ignored, and Health is left to GameState.
/// </summary>
public static class LootEffectsComputer
{
    /// <summary>The normal number of Programs drawn, as BattleState.HandSize starts.</summary>
    private const int BaseHandSize = 5;

    public static LootEffects Compute(IEnumerable<string> equippedIds, List<LootItem> catalog)
    {
        var ids = equippedIds.ToHashSet(StringComparer.Ordinal);
        var items = catalog.Where(l => l.Duration == LootDuration.Always && ids.Contains(l.Id)).ToList();
        // No Shields drops the starting Firewall to 0, as ApplyLoot does for NoShields.
        bool noShields = items.Any(l => l.Drawbacks?.NoShields == true);
        return new LootEffects(
            noShields ? 0 : items.Sum(l => l.Benefits?.Shield ?? 0),
            items.Sum(l => l.Benefits?.Power ?? 0),
            items.Sum(l => (l.Benefits?.HandSize ?? 0) + (l.Drawbacks?.HandSize ?? 0)),
            items.Any(l => l.Benefits?.IgnoreShields == true),
            items.Any(l => l.Benefits?.Strengthen == true),
            items.Sum(l => l.Benefits?.HealOnKill ?? 0),
            items.Sum(l => l.Benefits?.ShieldOnKill ?? 0),
            items.Sum(l => l.Benefits?.BonusDamage ?? 0),
            items.Sum(l => l.Drawbacks?.DamagePerTurn ?? 0),
            items.Any(l => l.Drawbacks?.EnemiesIgnorePlayerShields == true),
            items.Any(l => l.Drawbacks?.EnemiesAlwaysDamageBoost == true),
            noShields);
    }

    /// <summary>Hand size never drops below 1, the same floor ApplyLoot keeps.</summary>
    public static int EffectiveHandSize(LootEffects effects) => Math.Max(1, BaseHandSize + effects.HandSizeChange);
}
