using CyberHacker.Combat;

namespace CyberHacker.UI.Combat;

/// <summary>
/// Lines for the system modifiers panel. Each method returns "" when it has nothing to show, so
/// the panel can leave it out.
/// </summary>
public static class CombatModifierText
{
    /// <summary>
    /// Only values that differ from a plain battle (five Programs drawn, no self damage) are shown.
    /// </summary>
    public static string Resources(int handSize, int selfDamagePerTurn) => Join(
        handSize == 5 ? "" : $"RAM DRAW {handSize}",
        selfDamagePerTurn == 0 ? "" : $"SELF DAMAGE {selfDamagePerTurn} / TURN");

    /// <summary>
    /// The flags loot and adversary modifiers set for the whole battle.
    /// </summary>
    public static string Persistent(BattleState state) => Join(
        state.AlwaysDamageBoost ? "ALWAYS STRENGTHENED" : "",
        state.AlwaysIgnoreShields ? "PROGRAMS IGNORE FIREWALL" : "",
        state.BonusDamage == 0 ? "" : $"PROGRAM DAMAGE +{state.BonusDamage}",
        state.HealOnKill == 0 ? "" : $"KILL / INTEGRITY +{state.HealOnKill}",
        state.ShieldOnKill == 0 ? "" : $"KILL / FIREWALL +{state.ShieldOnKill}",
        state.EnemiesAlwaysDamageBoost ? "HOSTILES ALWAYS STRENGTHENED" : "",
        state.EnemiesIgnorePlayerShields ? "HOSTILES IGNORE FIREWALL" : "",
        state.ForceNoShields ? "NO FIREWALL GAIN" : "");

    private static string Join(params string[] lines) => string.Join("\n", lines.Where(line => line.Length > 0));
}
