/*
 * Declares enums for loot durations and targets and for server difficulty, environment and kind.
 */
namespace CyberHacker.Data
{
    public enum LootBypassDuration
    {
        Battle,
        CurrentPlayerTurn
    }

    public enum LootDuration
    {
        Once,
        OneBattle,
        Always
    }

    public enum LootStrengthenDuration
    {
        Battle,
        CurrentPlayerTurn
    }

    public enum LootTargets
    {
        Player,
        SingleEnemy,
        AllEnemies
    }

    /// <summary>
    /// Numbering starts at 1, so default(ServerDifficulty), which is 0, matches no named member.
    /// </summary>
    public enum ServerDifficulty
    {
        Easy = 1,
        Normal = 2,
        Hard = 3,
        VeryHard = 4
    }

    /// <summary>
    /// Unspecified is 0, so an unset environment reads as Unspecified.
    /// </summary>
    public enum ServerEnvironment
    {
        Unspecified,
        Corporate,
        Industrial,
        Research,
        Darknet
    }

    public enum ServerKind
    {
        Combat,
        Store,
        CodeSmith,
        Mainframe
    }
}
