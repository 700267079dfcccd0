namespace CyberHacker.Game;

public static class ServerBalance
{
    /// <summary>
    /// Alert starts at 0 and never falls below it. The maximum is SubnetRules.MaximumAlert.
    /// </summary>
    public const int MinAlert = 0;
}
