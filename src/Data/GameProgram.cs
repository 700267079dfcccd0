/*
 * Defines an immutable program card and derives leveled copies of it with `with` expressions
 * instead of changing the original. AtLevel and HasNextLevel both branch on IsLevelOneOnly,
 * IsScalable and Upgrades, so these three must agree. Scalable programs compute damage from the
 * level itself, level-one-only programs stay at level 1, and the rest read stats from the upgrade
 * entry that matches the level.
 */
using System.Collections.Generic;

namespace CyberHacker.Data;

public record GameProgram
{
    public CombatPresentation Presentation { get; init; }
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public Rarity Rarity { get; init; }
    public int PowerCost { get; init; }
    public int UnlockSubnet { get; init; } = 1;
    /// <summary>
    /// Temporary and playtest-only programs are never offered; otherwise UnlockSubnet 3 becomes
    /// available at subnet 3 and above.
    /// </summary>
    public bool IsAvailable(int subnet) => !IsTemporary && !IsPlaytestOnly && UnlockSubnet <= subnet;

    // Kampfwerte
    public int? Damage { get; init; }
    public int? ShieldAmount { get; init; }
    public int? DamagePerTurn { get; init; }
    public int? Duration { get; init; }
    public int? StatusDuration { get; init; }
    public int CorruptCopiesToTrash { get; init; }
    public bool IsLevelOneOnly { get; init; }

    public ProgramEffect? Effect { get; init; }
    public ProgramTargets Targets { get; init; }
    public string Description { get; init; } = string.Empty;

    // Boni
    public bool? TargetsShieldsOnly { get; init; }
    public bool? Stackable { get; init; }

    // Flag-Felder
    public bool IsTemporary { get; init; }
    public bool IsPlaytestOnly { get; init; }
    /// <summary>
    /// The private init means only AtLevel copies can carry a level other than 1.
    /// </summary>
    public int Level { get; private init; } = 1;
    public bool HasNextLevel(int level)
    {
        if (IsLevelOneOnly)
            return false;
        // With the cap of 99, level 98 still has a next level and level 99 does not.
        if (IsScalable)
            return level < ScalableTechnicalCap;
        // This requires an upgrade at exactly level + 1, so a gap in upgrade levels ends
        // progression.
        return Upgrades.Exists(u => u.Level == level + 1);
    }

    // Skalierung
    public int? PayloadDamage { get; init; }
    public int? KillPowerRefund { get; init; }
    public int? RevealCount { get; init; }
    public int? FirewallBreakPowerRefund { get; init; }
    public int? AllPowerMultiplier { get; init; }
    public int? ExecutionCount { get; init; }

    // Run-Levels
    public const int ScalableTechnicalCap = 99;
    public bool IsScalable { get; init; }
    public string? RunLevelSourceId { get; init; }
    public List<ProgramUpgrade> Upgrades { get; init; } = [];
    public GameProgram AtLevel(int requested)
    {
        if (IsLevelOneOnly)
            return this with { Level = 1 };
        var u = Upgrades.Find(p => p.Level == requested);
        // Scalable requests ignore upgrades and set only Damage, e.g. level 4 gives 2 * 4 + 1 = 9.
        if (IsScalable && requested >= 1 && requested <= ScalableTechnicalCap)
            return this with { Level = requested, Damage = 2 * requested + 1 };
        // With no matching upgrade, the copy falls back to level 1 with the current stats; a
        // matching upgrade overrides only the fields it sets.
        return this with {
            Level = u?.Level ?? 1,
            Damage = u?.Damage ?? Damage,
            ShieldAmount = u?.ShieldAmount ?? ShieldAmount,
            PayloadDamage = u?.PayloadDamage ?? PayloadDamage,
            KillPowerRefund = u?.KillPowerRefund ?? KillPowerRefund,
            RevealCount = u?.RevealCount ?? RevealCount,
            DamagePerTurn = u?.DamagePerTurn ?? DamagePerTurn,
            Duration = u?.Duration ?? Duration,
            FirewallBreakPowerRefund = u?.FirewallBreakPowerRefund ?? FirewallBreakPowerRefund,
            AllPowerMultiplier = u?.AllPowerMultiplier ?? AllPowerMultiplier,
            ExecutionCount = u?.ExecutionCount ?? ExecutionCount,
        };
    }
}
