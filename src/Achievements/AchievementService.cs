namespace CyberHacker.Achievements;

/// <summary>One achievement definition row.</summary>
public sealed record AchievementDefinition(string Id,string Name,string Rule,bool Ready,string Condition);

/// <summary>
/// Offline achievement reporter. It deliberately reports nothing, so no achievement is ever recorded as earned.
/// </summary>
public sealed class OfflineAchievementReporter : IAchievementReporter{
    /// <summary>
    /// Always false, whatever apiId is, including null or empty.
    /// </summary>
    public bool TryReport(string apiId)=>false;
}
