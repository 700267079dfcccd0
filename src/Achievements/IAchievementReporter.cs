/*
 * Lets AchievementManager push one unlocked id; returning false means it is tried again on a later
 * Sync.
 */
namespace CyberHacker.Achievements
{
    public interface IAchievementReporter { bool TryReport(string apiId); }
}
