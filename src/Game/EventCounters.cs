/*
 * Holds nine game event tallies and combines two sets of them in three ways, each returning a new
 * instance and leaving both inputs unchanged. Add sums field by field and caps at long.MaxValue
 * instead of wrapping. Maximum keeps the larger value of each pair. Difference subtracts and
 * floors each result at zero. IsValid is left out of JSON, so only the counters are serialized.
 */
using System;
using System.Text.Json.Serialization;

namespace CyberHacker.Game;

public sealed record EventCounters
{
    public long CreditsSpent { get; init; }
    public long ProgramExecutions { get; init; }
    public long LootUses { get; init; }
    public long EnemyIntegrityDamage { get; init; }
    public long EnemyFirewallDamage { get; init; }
    public long PlayerIntegrityDamage { get; init; }
    public long PlayerFirewallAbsorbed { get; init; }
    public long PlayerIntegrityRestored { get; init; }
    public long EnemyIntegrityRestored { get; init; }

    /// <summary>
    /// True only when all nine counters are zero or more; the init setters accept any value, so a
    /// deserialized or hand-built instance can hold negatives until this is checked.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        CreditsSpent >= 0L &&
        ProgramExecutions >= 0L &&
        LootUses >= 0L &&
        EnemyIntegrityDamage >= 0L &&
        EnemyFirewallDamage >= 0L &&
        PlayerIntegrityDamage >= 0L &&
        PlayerFirewallAbsorbed >= 0L &&
        PlayerIntegrityRestored >= 0L &&
        EnemyIntegrityRestored >= 0L;

    /// <summary>
    /// A null other throws NullReferenceException on the first field access.
    /// </summary>
    public EventCounters Add(EventCounters other) => new()
    {
        CreditsSpent = Sum(CreditsSpent, other.CreditsSpent),
        ProgramExecutions = Sum(ProgramExecutions, other.ProgramExecutions),
        LootUses = Sum(LootUses, other.LootUses),
        EnemyIntegrityDamage = Sum(EnemyIntegrityDamage, other.EnemyIntegrityDamage),
        EnemyFirewallDamage = Sum(EnemyFirewallDamage, other.EnemyFirewallDamage),
        PlayerIntegrityDamage = Sum(PlayerIntegrityDamage, other.PlayerIntegrityDamage),
        PlayerFirewallAbsorbed = Sum(PlayerFirewallAbsorbed, other.PlayerFirewallAbsorbed),
        PlayerIntegrityRestored = Sum(PlayerIntegrityRestored, other.PlayerIntegrityRestored),
        EnemyIntegrityRestored = Sum(EnemyIntegrityRestored, other.EnemyIntegrityRestored),
    };

    /// <summary>
    /// Works per field, so the result can mix both inputs: CreditsSpent 3 and LootUses 1 against
    /// CreditsSpent 1 and LootUses 4 gives 3 and 4.
    /// </summary>
    public EventCounters Maximum(EventCounters other) => new()
    {
        CreditsSpent = Math.Max(CreditsSpent, other.CreditsSpent),
        ProgramExecutions = Math.Max(ProgramExecutions, other.ProgramExecutions),
        LootUses = Math.Max(LootUses, other.LootUses),
        EnemyIntegrityDamage = Math.Max(EnemyIntegrityDamage, other.EnemyIntegrityDamage),
        EnemyFirewallDamage = Math.Max(EnemyFirewallDamage, other.EnemyFirewallDamage),
        PlayerIntegrityDamage = Math.Max(PlayerIntegrityDamage, other.PlayerIntegrityDamage),
        PlayerFirewallAbsorbed = Math.Max(PlayerFirewallAbsorbed, other.PlayerFirewallAbsorbed),
        PlayerIntegrityRestored = Math.Max(PlayerIntegrityRestored, other.PlayerIntegrityRestored),
        EnemyIntegrityRestored = Math.Max(EnemyIntegrityRestored, other.EnemyIntegrityRestored),
    };

    /// <summary>
    /// Floored at zero, so CreditsSpent 5 minus 8 yields 0 rather than -3.
    /// </summary>
    public EventCounters Difference(EventCounters other) => new()
    {
        CreditsSpent = Math.Max(0L, CreditsSpent - other.CreditsSpent),
        ProgramExecutions = Math.Max(0L, ProgramExecutions - other.ProgramExecutions),
        LootUses = Math.Max(0L, LootUses - other.LootUses),
        EnemyIntegrityDamage = Math.Max(0L, EnemyIntegrityDamage - other.EnemyIntegrityDamage),
        EnemyFirewallDamage = Math.Max(0L, EnemyFirewallDamage - other.EnemyFirewallDamage),
        PlayerIntegrityDamage = Math.Max(0L, PlayerIntegrityDamage - other.PlayerIntegrityDamage),
        PlayerFirewallAbsorbed = Math.Max(0L, PlayerFirewallAbsorbed - other.PlayerFirewallAbsorbed),
        PlayerIntegrityRestored = Math.Max(0L, PlayerIntegrityRestored - other.PlayerIntegrityRestored),
        EnemyIntegrityRestored = Math.Max(0L, EnemyIntegrityRestored - other.EnemyIntegrityRestored),
    };

    /// <summary>
    /// Tests for overflow before adding. With a = long.MaxValue - 2 and b = 5, 5 &gt; 2 holds, so
    /// the result is long.MaxValue.
    /// </summary>
    private static long Sum(long a, long b) => b > long.MaxValue - a ? long.MaxValue : a + b;
}
