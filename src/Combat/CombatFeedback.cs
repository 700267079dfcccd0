namespace CyberHacker.Combat;

/// <summary>
/// The floating number shown over a target when its integrity or firewall changes: the signed
/// change as text ("+4", "-6"), whether it was the firewall, and the change itself.
/// </summary>
public sealed record CombatFeedback(string Text, bool Firewall, int Delta)
{
    /// <summary>
    /// Null when the event changed nothing, so no number floats up.
    /// </summary>
    public static CombatFeedback? From(BattleEvent e)
    {
        var delta = e.After - e.Before;
        return delta == 0 ? null : new CombatFeedback(delta.ToString("+0;-0"), e.Kind == BattleEventKind.FirewallChanged, delta);
    }

    /// <summary>
    /// Critical is integrity 1 to 4, the range of the critical integrity sound. Low is at most a
    /// quarter of the maximum, where the RAM row starts to smoke. Zero integrity warns of nothing.
    /// </summary>
    public static IntegrityWarning Warning(int integrity, int maximum)
        => integrity <= 0 ? IntegrityWarning.None
            : integrity < 5 ? IntegrityWarning.Critical
            : integrity * 4L <= maximum ? IntegrityWarning.Low
            : IntegrityWarning.None;
}
