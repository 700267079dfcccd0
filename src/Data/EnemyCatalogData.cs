/*
 * Declares enemy data enums: action effect and action types, difficulty tiers, adversary types,
 * countermeasures and hostile passives, all numbered from 0 in declaration order.
 */
namespace CyberHacker.Data
{
    public enum ActionEffectType
    {
        Taunt,
        DamageSpread,
        Confuse,
        Weaken,
        Vulnerable,
        DamageBoost,
        Corrupt,
        Strengthen,
        StrengthenOthers,
        Spawn,
        Paralyse
    }

    public enum AdversaryActionType
    {
        Attack,
        Heal,
        Shield,
        Effect,
        Processing
    }

    /// <summary>
    /// Values rise from Easy at 0 to Boss at 4, so numeric comparisons follow this order.
    /// </summary>
    public enum AdversaryDifficulty
    {
        Easy,
        Moderate,
        Hard,
        VeryHard,
        Boss
    }

    public enum AdversaryType
    {
        Drone,
        Guard,
        Champion,
        Boss
    }

    /// <summary>
    /// None is 0, so an unset countermeasure means none.
    /// </summary>
    public enum CountermeasureType
    {
        None,
        RateLimit,
        Trace,
        Segmentation,
        Confuse
    }

    /// <summary>
    /// None is 0 here as well, so a default value carries no passive.
    /// </summary>
    public enum HostilePassive
    {
        None,
        Adapt,
        Predict,
        Counterattack
    }
}
