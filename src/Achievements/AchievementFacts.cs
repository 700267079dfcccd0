/*
 * Two immutable records carry the run-wide and per-battle values that AchievementManager.Observe
 * tests against each achievement rule.
 */
namespace CyberHacker.Achievements
{
    public sealed record AchievementFacts(long KnownKills, long KnownCredits, bool TrustedRun,
        int Subnet, int CompletedSubnets, bool MainframeControlled, bool TransitionPending, bool RunVictory,
        int DistinctPrograms, int EquippedSlots);
    
    public sealed record AchievementBattleFacts(bool Victory, int Integrity, long PlayerDamage,
        long PlayerHealing, bool Mainframe);
}
