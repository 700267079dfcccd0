/*
 * Declares the JSON-backed data shapes for hostile combatants: an Adversary holds its stats, an
 * optional attack, an action list and a special ability, plus the encounter pools that place it.
 * PrototypeContent reads an array of these from the adversary resource with case-insensitive
 * property names and enums written as names. A property left out of the JSON keeps the initializer
 * shown here, or the type default where there is none.
 */
using System.Text.Json.Serialization;

namespace CyberHacker.Data;

public class Adversary
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public AdversaryType Type { get; init; } = AdversaryType.Guard;
    public CombatPresentation Presentation { get; init; }
    public string Description { get; init; } = string.Empty;
    public List<EncounterPoolEntry> EncounterPools { get; init; } = [];
    public CountermeasureType Countermeasure { get; init; }
    public HostilePassive Passive { get; init; }
    public AdversaryDifficulty Difficulty { get; init; }
    public int Health { get; init; }
    /// <summary>
    /// Null when the JSON omits it; when present, its integer keys are read from the property names
    /// of the JSON object.
    /// </summary>
    public Dictionary<int, int>? StartingHealthBySubnet { get; init; }
    public int Shields { get; init; } = 0;
    public bool ShieldRefresh { get; init; } = false;
    public bool Support { get; init; } = false;
    public Attack? Attack { get; init; }
    public List<AdversaryAction>? Actions { get; init; }
    public SpecialAbility? SpecialAbility { get; init; }
    public bool? Taunt { get; init; }
}

public class EncounterPoolEntry
{
    public int Subnet { get; init; } = 0;
    /// <summary>
    /// With these defaults, an entry that gives only a subnet spans every difficulty from Easy to
    /// VeryHard, has weight 1 and is marked primary.
    /// </summary>
    public ServerDifficulty MinimumDifficulty { get; init; } = ServerDifficulty.Easy;
    public ServerDifficulty MaximumDifficulty { get; init; } = ServerDifficulty.VeryHard;
    public int Weight { get; init; } = 1;
    public bool Primary { get; init; } = true;
}

public class AdversaryAction
{
    public AdversaryActionType ActionType { get; init; }
    public int Priority { get; init; } = 5;
    /// <summary>
    /// Damage, Heal and Shield are nullable, so an action can leave a value out entirely instead of
    /// carrying a zero.
    /// </summary>
    public int? Damage { get; init; }
    public int? Heal { get; init; }
    public int? Shield { get; init; }
    public bool ShieldOtherAllies { get; init; }
    public ActionEffect? Effect { get; init; }
}

public class ActionEffect
{
    public bool UntilNextAttack { get; init; }
    public ActionEffectType EffectType { get; init; }
    public string? SpawnEnemyId { get; init; }
    public int? Duration { get; init; }
    public int? Count { get; init; }
}

public class Attack
{
    public string Type { get; init; } = string.Empty;
    public int Damage { get; init; } = 0;
    public string Frequency { get; init; } = string.Empty;
    public string Targets { get; init; } = string.Empty;
    public int? BaseDamage { get; init; }
    public int? ScalingDamage { get; init; }
    public int? ScalingFrequency { get; init; }
}

public class SpecialAbility
{
    public string Type { get; init; } = string.Empty;
    public string Frequency { get; init; } = string.Empty;
    public int? HealAmount { get; init; }
    public string? Target { get; init; }
    public List<string>? BlockedProgramIds { get; init; }
    public int? ReductionPercent { get; init; }
    public string? SpawnEnemyId { get; init; }
    public string? SpawnCondition { get; init; }
}
