/*
 * Declares the enums shared by combat code: battle phases, reward choices, where program copies
 * go, effect types and their expiry rules, outcomes, integrity warnings and battle event kinds.
 * None of them sets explicit values, so each member's number is its position, starting at 0.
 */
namespace CyberHacker.Combat
{
    /// <summary>
    /// Setup is 0, so a default BattlePhase is Setup.
    /// </summary>
    public enum BattlePhase
    {
        Setup,
        PlayerTurn,
        EnemyTurn,
        Finished
    }

    public enum OptionalRewardKind
    {
        Program,
        Loot
    }

    public enum RewardDecision
    {
        Pending,
        Taken,
        Skipped
    }

    public enum ProgramExecutionDestination
    {
        Trash,
        Exile
    }

    public enum ProgramCopyZone
    {
        Ram,
        Trash
    }

    public enum ProgramMoveDestination
    {
        TopDeck,
        Ram,
        Exile
    }

    /// <summary>
    /// Both and None sit next to the two single sides, so a value can name both sides or neither as
    /// well as one.
    /// </summary>
    public enum PlayerOrServer
    {
        Player,
        Server,
        Both,
        None
    }

    public enum GlobalEffectType
    {
        DamageSpread,
        Confuse
    }

    public enum BattleEffectType
    {
        Strengthen,
        IgnoreShields,
        Weakened,
        Vulnerable,
        Paralyzed,
        Blocked,
        Taunt,
        Strengthened,
        Overclocked
    }

    /// <summary>
    /// Separate from BattleEffectType, so any effect can be paired with any of these expiry rules.
    /// </summary>
    public enum BattleEffectExpiry
    {
        PhaseTicks,
        PlayerTurnEnd,
        TargetActionEnd,
        SkipNextPlayerTurn,
        NextAttackEnd,
        PlayerTurns,
        CompletedActionEnd,
        UntilConsumed,
        EnemyTurnEnd
    }

    public enum BattleOutcomeKind
    {
        Victory,
        Defeat,
        JackOut
    }

    /// <summary>
    /// None is 0, so an unset warning means no warning.
    /// </summary>
    public enum IntegrityWarning
    {
        None,
        Low,
        Critical
    }

    /// <summary>
    /// Contains 27 kinds; appending new kinds keeps the existing numbers unchanged.
    /// </summary>
    public enum BattleEventKind
    {
        ProgramExecuted,
        ProgramTargeted,
        LootUsed,
        EnemyAction,
        Damage,
        Healing,
        FirewallChanged,
        StatusApplied,
        StatusChanged,
        StatusRemoved,
        ResourcesChanged,
        ProgramsChanged,
        EnemySpawned,
        EnemyKilled,
        PhaseChanged,
        Victory,
        Defeat,
        JackOut,
        PlayerTurnSkipped,
        ProgramCopyChanged,
        CreditsStolen,
        DroneCollapsed,
        PayloadDetonated,
        EffectResolution,
        RemoteTargetRequired,
        RemoteStopped,
        HostilePassive
    }
}
