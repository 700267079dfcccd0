/*
 * Turns a loot item's benefits and drawbacks into short text joined by " • ". LootEffects combines
 * both sides and drops an empty one, so there is no dangling separator. A null Benefits or
 * Drawbacks record yields an empty string for that side. Numeric entries come first, then flag
 * entries in a fixed order.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using CyberHacker.Data;

namespace CyberHacker.UI.Services;

public static class ServiceItemText
{
    public static string LootEffects(LootItem loot)=>string.Join(" • ",new[]{Benefits(loot),Drawbacks(loot)}.Where(s=>s.Length>0));
    public static string Benefits(LootItem loot)
    {var parts=new List<string>();var b=loot.Benefits;Pos("Max Integrity",b?.Health,ref parts);Pos("Repair",b?.Healing,ref parts);Pos(loot.Duration==LootDuration.Always?"Max Power":"Power",b?.Power,ref parts);Pos("Firewall",b?.Shield,ref parts);Pos("RAM draw",b?.HandSize,ref parts);Pos("Fixed damage",b?.Damage,ref parts);Pos("Program hit bonus",b?.BonusDamage,ref parts);Pos("Integrity on kill",b?.HealOnKill,ref parts);Pos("Firewall on kill",b?.ShieldOnKill,ref parts);Pos("Credits",b?.Credits,ref parts);
        // Flag entries follow the numeric ones. For Strengthen and IgnoreShields, the duration
        // picks between the current-turn wording and the general wording.
        if(b?.DrawCards is int draw)parts.Add($"Load {draw} additional Programs");if(b?.RedrawHand==true)parts.Add("Reload RAM");if(b?.Strengthen==true)parts.Add(b.StrengthenDuration==LootStrengthenDuration.CurrentPlayerTurn?"DAMAGE x2 THIS TURN":"Strengthen");if(b?.WeakenNextPlayerTurn==true)parts.Add("WEAKENED NEXT TURN");if(b?.IgnoreShields==true)parts.Add(b.IgnoreShieldsDuration==LootBypassDuration.CurrentPlayerTurn?"Bypass Firewall this player turn":"Bypass Firewall");if(b?.Weaken==true)parts.Add("Weaken enemies");if(b?.Paralyse==true)parts.Add("Paralyze enemies");if(b?.Vulnerable==true)parts.Add("Vulnerable through target's next action");return string.Join(" • ",parts);}
    public static string Drawbacks(LootItem loot)
    {var parts=new List<string>();var d=loot.Drawbacks;Neg("Max Integrity",d?.Health,ref parts);Neg("RAM draw",d?.HandSize,ref parts);Neg("Self-damage each turn",d?.DamagePerTurn,ref parts);if(d?.NoShields==true)parts.Add("Firewall disabled");if(d?.EnemiesIgnorePlayerShields==true)parts.Add("Enemies bypass Firewall");if(d?.EnemiesAlwaysDamageBoost==true)parts.Add("Enemies deal more damage");return string.Join(" • ",parts);}
    /// <summary>
    /// The format shows the sign explicitly: 3 becomes "+3" and -2 becomes "-2".
    /// </summary>
    private static void Pos(string label,int? value,ref List<string> parts){if(value is int v&&v!=0)parts.Add($"{label} {v:+#;-#;0}");}
    /// <summary>
    /// The formatting is identical to Pos, so a drawback's sign appears exactly as it is stored; -5
    /// displays as "-5".
    /// </summary>
    private static void Neg(string label,int? value,ref List<string> parts){if(value is int v&&v!=0)parts.Add($"{label} {v:+#;-#;0}");}
}
