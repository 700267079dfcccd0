/*
 * Turns a game program into a combat effect, choosing a kind and amount from its source id and the
 * matching stat, then renders it as summary, detail, reward and inline icon text. Read returns
 * null for an unknown id or a missing stat, so callers must check before using the text members.
 */
using System.Collections.Generic;

namespace CyberHacker.UI.Combat;
/// <summary>
/// Read uses RunLevelSourceId when set and otherwise Id. A firewallbreaker only counts when
/// TargetsShieldsOnly is true, and only it and exploit carry a refund.
/// </summary>
public sealed record CoreProgramEffectText(CoreProgramEffectKind Kind, int Amount, int? Refund)
{ public static CoreProgramEffectText Read(Data.GameProgram p) => (p.RunLevelSourceId ?? p.Id) switch {
    "shield" when p.ShieldAmount is { } s => new(CoreProgramEffectKind.FirewallGain, s, null),
    "firewallbreaker" when p.Damage is { } a && p.TargetsShieldsOnly == true => new(CoreProgramEffectKind.FirewallRemoval, a, p.FirewallBreakPowerRefund), "codebreaker" when p.Damage is { } b => new(CoreProgramEffectKind.NoPowerDamage, b, null),
    "exploit" when p.Damage is { } c => new(CoreProgramEffectKind.Damage, c, p.KillPowerRefund), "botnet" when p.AllPowerMultiplier is { } d => new(CoreProgramEffectKind.VariableDamage, d, null), _ => null }; private static string Icon(string id, int size) => InlineCombatEffects.Icon(id, size);
/// <summary>
/// A given outgoing value wins. Otherwise fixed kinds show Amount, and VariableDamage multiplies by
/// power: Amount 2 with power 5 gives "10", and with no power it gives "2×X".
/// </summary>
public string DamageValue(int? outgoing = null, int? power = null) => outgoing?.ToString() ?? (Kind != CoreProgramEffectKind.VariableDamage ? Amount.ToString() : power is { } x ? (Amount * x).ToString() :
    $"{Amount}×X");
/// <summary>
/// Summary, Detail and Reward share one branch order, and NoPowerDamage falls into the last,
/// damage, branch. A firewall refund is labelled BREAK and a damage refund KILL.
/// </summary>
public string Summary => Kind == CoreProgramEffectKind.FirewallGain ? $"Firewall {Amount}" : Kind == CoreProgramEffectKind.FirewallRemoval ? $"Damage {Amount} • Firewall only" + (Refund is { } a ? $" • BREAK (>0 → 0): +{a} POWER" : "") :
    Kind == CoreProgramEffectKind.VariableDamage ? $"POWER: X / {Amount}× current Power DAMAGE" : $"Damage {Amount}" + (Refund is { } b ? $" • KILL: +{b} POWER" : "");
public string Detail => Kind == CoreProgramEffectKind.FirewallGain ? $"Firewall +{Amount} (nominal gain)" : Kind == CoreProgramEffectKind.FirewallRemoval ? $"Firewall −{Amount} only" + (Refund is { } a ? $"; break >0 to 0 → Power +{a} (capped at maximum Power)" : "") :
    Kind == CoreProgramEffectKind.VariableDamage ? $"Damage {Amount}×X before outgoing modifiers" : $"Damage {Amount} (base)" + (Refund is { } b ? $"; direct kill → Power +{b} (capped at maximum Power). Payload kills do not qualify." : "");
public string Reward => Kind == CoreProgramEffectKind.FirewallGain ? $"+{Amount} FIREWALL" : Kind == CoreProgramEffectKind.FirewallRemoval ? $"{Amount} FIREWALL DMG" + (Refund is { } a ? $"\nBREAK: +{a} POWER" : "") :
    Kind == CoreProgramEffectKind.VariableDamage ? $"{Amount}× ALL POWER\nDMG" : $"{Amount} DMG" + (Refund is { } b ? $"\nKILL: +{b} POWER" : "");
/// <summary>
/// Yields the effect entry, then a refund entry only when Refund is set. FirewallGain ignores
/// outgoing and power. The non-breaking space keeps the icon and number on one line.
/// </summary>
public IEnumerable<string> Inline(int size, int? outgoing, int? power) { yield return Kind == CoreProgramEffectKind.FirewallGain ? $"{Icon("firewall", size)} +{Amount}" : Kind == CoreProgramEffectKind.FirewallRemoval ? $"{Icon("firewall", size)} −{DamageValue(outgoing,power)}" :
        $"{Icon("damage", size)} {DamageValue(outgoing,power)}"; if (Refund is { } x) yield return Kind == CoreProgramEffectKind.FirewallRemoval ? $"BREAK → {Icon("power", size)} +{x}" : InlineCombatEffects.Trigger($"{Icon("power", size)}\u00A0+{x}", size); }
}
