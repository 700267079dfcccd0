/*
 * Builds BBCode strings that show combat programs and rewards inline with small icon images. Icon
 * turns an icon name into an [img] tag cropped to the texture's used area and scaled to a target
 * size, and caches each tag by name and size. Program and Format use Icon to turn a GameProgram's
 * fields, its core effect text, its special effect and its targeting into one line of text per
 * part. Program joins those parts with newlines, and if there is more than one line it renders
 * them again with smaller icons.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using CyberHacker.Data;

namespace CyberHacker.UI.Combat;

public static class InlineCombatEffects
{
    /// <summary>
    /// Default icon size in pixels. The longer side of the cropped icon is scaled to this.
    /// </summary>
    public const int IconSize = 20;
    /// <summary>
    /// A non-breaking space, so an icon stays on the same line as the text next to it.
    /// </summary>
    public const string Gap = "\u00A0";
    /// <summary>
    /// Holds finished [img] tags, keyed by "name/size". Fallback text is never stored here, so a
    /// missing icon is looked up again on the next call.
    /// </summary>
    private static readonly Dictionary<string, string> Icons = new();

    public static string Icon(string name, int size = IconSize)
    {
        string key = name + "/" + size;
        if (Icons.TryGetValue(key, out string existing)) return existing;
        Texture2D t = CombatArtwork.Load("Combat/Icons/" + name);
        // If the texture is missing, the name is shown as text instead: underscores become spaces
        // and the letters are upper-cased.
        if (t == null) return name.Replace('_', ' ').ToUpperInvariant();
        using var img = t.GetImage();
        var r = img.GetUsedRect();
        if (r.Size.X <= 0 || r.Size.Y <= 0) return name.ToUpperInvariant();
        // Keeps the aspect ratio. For a used area of 40×20 and a size of 20, the scale is 0.5,
        // which gives width 20 and height 10.
        float scale = (float)size / Mathf.Max(r.Size.X, r.Size.Y);
        int w = Mathf.RoundToInt(r.Size.X * scale), h = Mathf.RoundToInt(r.Size.Y * scale);
        return Icons[key] = $"[img width={w} height={h} region={r.Position.X},{r.Position.Y},{r.Size.X},{r.Size.Y} align=center,center alt={name}]res://Assets/Images/Combat/Icons/{name}.png[/img]";
    }

    /// <summary>
    /// Shows a reward that happens on a kill: the kill icon, then an arrow with two gaps on each
    /// side, then the reward.
    /// </summary>
    public static string Trigger(string reward, int size = IconSize) => Icon("kill", size) + Gap + Gap + "→" + Gap + Gap + reward;

    public static string Program(GameProgram p, int? damage = null, int? power = null, bool shared = false)
    {
        string full = Format(p, damage, power, shared, IconSize);
        // When the text has more than one line, it is built again with 16 px icons to keep the
        // block compact.
        return full.Contains('\n') ? Format(p, damage, power, shared, 16) : full;
    }

    private static string Format(GameProgram p, int? damage, int? power, bool shared, int iconSize)
    {
        string SIcon(string name) => Icon(name, iconSize);
        // Level-one-only programs reuse the compact text summary. Only the "N DMG" part is swapped
        // for the damage icon, and N is the damage override if one is given.
        if (p.IsLevelOneOnly)
        {
            string one = ProgramText.CompactSummary(p, damage, shared);
            if (p.Damage is int dv) one = one.Replace($"{damage ?? dv} DMG", $"{Icon("damage", iconSize)} {(damage ?? dv)}");
            return one;
        }
        var b = new List<string>();
        var effect = CoreProgramEffectText.Read(p);
        if (effect != null) b.AddRange(effect.Inline(iconSize, damage, power));
        else
        {
            if (p.Damage is int d) b.Add($"{(p.TargetsShieldsOnly == true ? SIcon("firewall") + " −" + (damage ?? d) : SIcon("damage") + " " + (damage ?? d))}");
            // The damage override wins. Without power the multiplier is shown as "3×X". With power
            // 4 it is shown as 12.
            if (p.AllPowerMultiplier is int all) b.Add($"{SIcon("damage")} {damage?.ToString() ?? (power == null ? all + "×X" : (all * power.Value).ToString())}");
            if (p.ShieldAmount is int s) b.Add($"{SIcon("firewall")} +{s}");
            if (p.KillPowerRefund is int kr) b.Add(Trigger($"{SIcon("power")}{Gap}+{kr}", iconSize));
            if (p.FirewallBreakPowerRefund is int br) b.Add($"BREAK → {SIcon("power")} +{br}");
        }
        if (p.PayloadDamage is int pd) b.Add($"PAYLOAD {pd}");
        if (p.DamagePerTurn is int dot) b.Add($"{SIcon("damage_over_time")} {dot} / {p.Duration} enemy turns");
        string e = p.Effect switch
        {
            null => null,
            ProgramEffect.TrojanPayload => null,
            ProgramEffect.Corrupt => SIcon("corrupt") + " REMOVE SELF",
            ProgramEffect.Paralyse => SIcon("paralyze") + " SKIP NEXT ACTION",
            ProgramEffect.Vulnerable => p.Id == "w0rm" ? $"VULNERABLE · {SIcon("turn")}{Gap}2" : "VULNERABLE",
            ProgramEffect.IgnoreShields => SIcon("firewall_bypass") + " THIS TURN",
            ProgramEffect.Strengthen => "NEXT DAMAGE ×2",
            ProgramEffect.DamageAndClone => "COPY → TRASH",
            ProgramEffect.StealCredits => SIcon("credits") + " STEAL",
            ProgramEffect.DeckDouble => $"TOP {p.RevealCount}: 1 FREE ×2\nEXILE",
            ProgramEffect.Isolate => $"ISOLATE {p.Duration} enemy turns",
            ProgramEffect.RemoteExecute => $"NEXT {p.ExecutionCount} DECK FREE",
            ProgramEffect.RetainProgram => "RETAIN RAM · EXILE",
            ProgramEffect.RecoverProgram => "TRASH → DECK · EXILE",
            ProgramEffect.ExileProgram => "EXILE FROM TRASH",
            _ => p.Effect.ToString()
        };
        if (e != null) b.Add(e);
        if (p.Targets == ProgramTargets.All) b.Add("ALL ENEMIES");
        if (p.Targets == ProgramTargets.SingleRandom) b.Add("RANDOM ENEMY");
        // Marks only the first line, so the SHARED tag appears once.
        if (shared && b.Count > 0) b[0] += " SHARED";
        return string.Join("\n", b);
    }
}
