/*
 * Holds shop loot as plain data, with separate benefit and drawback bundles that System.Text.Json
 * fills. Nullable members separate "not given" from zero or false.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyberHacker.Data;

public class LootItem
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public Rarity Rarity { get; init; }
    public LootTargets Targets { get; init; }
    public int Price { get; init; }
    public LootDuration Duration { get; init; } = LootDuration.Always;
    /// <summary>
    /// `null!` only silences the nullability warning; the value stays null unless the JSON supplies
    /// it.
    /// </summary>
    public LootBenefits Benefits { get; init; } = null!;
    public LootDrawbacks Drawbacks { get; init; } = null!;
    /// <summary>
    /// Items count as acquirable unless the data explicitly sets false.
    /// </summary>
    public bool AvailableForNewAcquisition { get; init; } = true;
}

public class LootBenefits
{
    /// <summary>
    /// Any JSON property without a matching member is collected here instead of being dropped; the
    /// dictionary stays null when there are none.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? UnimplementedFields { get; init; }

    public int? Credits { get; init; }
    public int? Power { get; init; }
    public int? Health { get; init; }
    public int? Shield { get; init; }
    public int? Program { get; init; }
    public int? Healing { get; init; }
    public int? DrawCards { get; init; }
    public int? Damage { get; init; }
    public bool? RedrawHand { get; init; }

    public bool? Strengthen { get; init; }
    /// <summary>
    /// This is not nullable, so it takes the enum's default value when the JSON omits it.
    /// </summary>
    public LootStrengthenDuration StrengthenDuration { get; init; }
    public bool WeakenNextPlayerTurn { get; init; } = false;
    public bool? IgnoreShields { get; init; }
    public LootBypassDuration IgnoreShieldsDuration { get; init; }

    // Status-Effekte (Kampf)
    public bool? Vulnerable { get; init; }
    public bool? Weaken { get; init; }
    public bool? Paralyse { get; init; }

    // Kampfstart-Effekte
    public int? HandSize { get; init; }
    public int? HealOnKill { get; init; }
    public int? ShieldOnKill { get; init; }
    public int? BonusDamage { get; init; }
}

public class LootDrawbacks
{
    public int? Health { get; init; }
    public int? HandSize { get; init; }
    public bool? NoShields { get; init; }
    public int? DamagePerTurn { get; init; }
    public bool? EnemiesIgnorePlayerShields { get; init; }
    public bool? EnemiesAlwaysDamageBoost { get; init; }
}
