using System;
using System.Threading.Tasks;

namespace CyberHacker.UI
{
    public enum SharedButtonKind
    {
        Primary,
        Secondary,
        Destructive,
        Success
    }
}

namespace CyberHacker.UI.Combat
{
    public enum TravelVisual
    {
        /// <summary>
        /// None is first, so it is the default for an unset field.
        /// </summary>
        None,
        CodeStream,
        Injection,
        Tendril,
        Infection,
        Coordinated,
        FirewallShatter,
        FrostWave,
        Containment,
        HeavyRipple,
        CloneAttack,
        Penetration,
        Recovery,
        Vortex,
        RootBurst,
        Shellshock,
        CodeInjection,
        Deadlock,
        NullPointer,
        PacketFilter,
        GhostProcess,
        Overcommit
    }

    // Composite impact language: a damaging packet still carries every
    // independent modifier it applied, instead of choosing one winner.
    [Flags]
    public enum ImpactVisual
    {
        None = 0,
        Firewall = 1,
        Integrity = 2,
        /// <summary>
        /// Values stay powers of two so they combine; Firewall plus Implant is 1 | 4 = 5.
        /// </summary>
        Implant = 4
    }

    /// <summary>
    /// Each state owns one bit, so several can be active at once. Weakened plus Confused is 2 | 8 =
    /// 10, and 0 means no state.
    /// </summary>
    [Flags]
    public enum StatusEnergy
    {
        None = 0,
        Strengthened = 1 << 0,
        Weakened = 1 << 1,
        Paralysed = 1 << 2,
        Confused = 1 << 3
    }

    public enum CoreProgramEffectKind
    {
        FirewallGain,
        FirewallRemoval,
        Damage,
        NoPowerDamage,
        VariableDamage
    }

    public enum CorruptInjectionDestination
    {
        /// <summary>
        /// Deck is the zero value, so an unassigned destination reads as Deck.
        /// </summary>
        Deck,
        Trash,
        Ram
    }

    /// <summary>
    /// Anticipation plus impact adds up to 0.35 + 0.40 = 0.75 per enemy action, before the 0.35
    /// gap.
    /// </summary>
    public static class CombatPresentationTiming
    {
        // Fast enough to acknowledge input without contesting the boot overlay.
        public const double PlayerFeedback = 0.12;

        // Long enough to read that an enemy chose and prepared its action.
        public const double EnemyAnticipation = 0.35;

        // Damage occurs during the hit pose rather than before anticipation.
        public const double EnemyImpact = 0.40;

        // A generous breath between actions makes overlapping animations readable.
        public const double BetweenEnemyActions = 0.35;
    }

    public enum EnemyAnimationCue
    {
        Idle,
        Signature,
        Attack,
        Hit,
        Death
    }

    public enum EnemyReactionPolicy
    {
        IndependentChannels,
        LatestEventWins
    }

    // Enemy visuals expose death as an explicit capability, so defeat never
    // becomes a silent hide.
    public interface IEnemyDeathVisual
    {
        bool HasDeathArtwork { get; }
        Task PlayDeathAsync();
    }
}
