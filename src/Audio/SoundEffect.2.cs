/*
 * Names the sound effects as one enum with no explicit values. The 40 members therefore run from 0
 * for CodeBreakerImpact to 39 for NullPointer in declaration order. Inserting or reordering
 * members shifts every later value.
 */
namespace CyberHacker.Audio
{
    public enum SoundEffect
    {
        CodeBreakerImpact,
        DroneCollapse,
        TrojanLaunch,
        RootkitAttack,
        MemoryLock,
        EnemyAttackSmall,
        EnemyAttackMedium,
        EnemyAttackLarge,
        PayloadExplosion,
        Paralysis,
        Isolation,
        Phishing,
        FirewallBreak,
        Adapted,
        Click,
        ServerSelect,
        HackStart,
        ProgramSelect,
        TargetSelect,
        ProgramExecute,
        EnemyAttack,
        PlayerDamage,
        EnemyDamage,
        FirewallHit,
        FirewallGain,
        Repair,
        StatusApplied,
        EnemySpawn,
        EnemyDestroyed,
        Victory,
        Defeat,
        JackOut,
        EndTurn,
        RewardsOpen,
        RewardProgram,
        RewardLoot,
        RewardSkip,
        Continue,
        StolenCredits,
        NullPointer
    }
}
