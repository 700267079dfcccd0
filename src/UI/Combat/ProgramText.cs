/*
 * Builds the display text for game programs at several levels of detail: a multi-line detail card,
 * a bullet-joined summary, a shorter combat summary, and compact reward text. Details and
 * CombatSummary start from Summary. Summary uses CoreProgramEffectText when it yields text and
 * otherwise builds parts from the program's optional fields. CombatSummary edits Summary's output
 * by string replacement, so rewording Summary can silently stop those replacements from matching.
 * Level-one-only programs go through ExpansionEffect or, via CompactSummary, RewardSummary
 * instead.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;
using CyberHacker.Combat;

namespace CyberHacker.UI.Combat;

public static class ProgramText
{
    public static string Details(GameProgram program, string cost, string target)
    {
        // Levels 2 and 3 become roman numerals and higher levels stay numeric; level 1 or lower
        // gets no label. For example, Level 3 gives " / Level III" and Level 4 gives " / Level 4".
        string levelLabel = program.Level <= 1 ? "" : " / Level " + (program.Level == 2 ? "II" : program.Level == 3 ? "III" : program.Level.ToString());
        // The checks run in order, so StealCredits wins even for a damaging program. Any damage
        // field also makes a program ATTACK before the shield check, so a program with both Damage
        // and ShieldAmount shows as ATTACK.
        string type = program.Effect == ProgramEffect.StealCredits
            ? "SERVER"
            : program.Damage is not null || program.DamagePerTurn is not null || program.AllPowerMultiplier is not null
                ? "ATTACK"
                : program.ShieldAmount is not null ? "DEFENSE" : "UTILITY";
        var effectText = CoreProgramEffectText.Read(program);
        string extra = "";
        // The fallback passes includeLevel false because the header line already carries the
        // level.
        string effect = effectText?.Detail ?? Summary(program, false);
        // For this id, the effect text and the timing note are replaced whether or not core text
        // exists.
        if (program.Id == "w0rm")
        {
            effect = "VULNERABLE ×2";
            extra = "\nTiming: two player-turn ends, including this turn. Reapplication neither stacks nor refreshes.";
        }
        // The refund note is added only when CoreProgramEffectText produced nothing.
        if (program.KillPowerRefund is not null && effectText is null) extra += "\nDirect-hit kills refund Power, capped at maximum Power; Payload kills do not qualify.";
        // This replaces the cost string the caller passed in.
        if (program.AllPowerMultiplier is not null) cost = "X = consumes ALL current Power";

        return $"{program.Name.ToUpperInvariant()}{levelLabel}\nTYPE: {type}\nPOWER: {cost}\nTARGET: {target}\nEFFECT: {effect}{extra}\n{program.Description}";
    }


    public static string CombatSummary(GameProgram program)
    {
        // Level-one-only programs skip the level and damage rewrites below and use the compact
        // reward wording.
        if (program.IsLevelOneOnly) return CompactSummary(program);
        string runSource = program.RunLevelSourceId ?? program.Id;
        // The check uses RunLevelSourceId when it is set, so a program with that source gets this
        // fixed text whatever its own Id is.
        if (runSource == "overclock") return "NEXT DAMAGE x2";
        string summary = Summary(program);
        if (program.Level > 1)
        {
            // The search string must match the label Summary built. Level 2 turns "Level II" into
            // "★", and level 4 turns "Level 4" into "Lv 4".
            summary = summary.Replace("Level " + (program.Level == 2 ? "II" : program.Level == 3 ? "III" : program.Level.ToString()),
                program.Level == 2 ? "★" : program.Level == 3 ? "★★" : "Lv " + program.Level);
        }
        // This matches only the fallback "Damage N" part from Summary; core summary text changes
        // only if it contains the same wording.
        if (program.Damage is { } damage) summary = summary.Replace($"Damage {damage}", $"{damage} DAMAGE");
        if (program.IsScalable) summary = summary.Replace(" • Unlimited upgrades.", "");
        // A payload program discards everything built above and shows only its payload.
        if (program.Effect == ProgramEffect.TrojanPayload) summary = $"Injects Payload {program.PayloadDamage}";
        return summary;
    }

    public static string Summary(GameProgram program, bool includeLevel = true)
    {
        // Newlines in the expansion text become bullet separators so the result stays on one line.
        if (program.IsLevelOneOnly) return ExpansionEffect(program).Replace("\n", " • ") + " • Level I only";
        string runSource = program.RunLevelSourceId ?? program.Id;
        if (runSource == "overclock") return "NEXT DAMAGING PROGRAM x2";
        List<string> parts = new();
        if (includeLevel && program.Level > 1) parts.Add("Level " + (program.Level == 2 ? "II" : program.Level == 3 ? "III" : program.Level.ToString()));
        var core = CoreProgramEffectText.Read(program);
        // Core text replaces only the five stat parts; the upgrade, damage-over-time, effect,
        // duration and target parts below are still appended.
        if (core is not null) parts.Add(core.Summary);
        else
        {
            if (program.Damage is { } damage) parts.Add($"Damage {damage}");
            if (program.AllPowerMultiplier is { } allPowerMultiplier) parts.Add($"POWER: ALL / {allPowerMultiplier}× current Power DAMAGE");
            if (program.FirewallBreakPowerRefund is { } breakRefund) parts.Add($"BREAK: +{breakRefund} POWER");
            if (program.ShieldAmount is { } shield) parts.Add($"Firewall {shield}");
            if (program.KillPowerRefund is { } killRefund) parts.Add($"KILL: +{killRefund} POWER");
        }
        if (program.IsScalable) parts.Add("Unlimited upgrades.");
        if (program.DamagePerTurn is { } dot) parts.Add($"Damage {dot} at enemy turn start");
        // Paralyse with a Duration other than 2 matches no specific arm and falls through to the
        // enum name.
        if (program.Effect is { } effect) parts.Add(effect switch
        {
            ProgramEffect.IgnoreShields => "Bypass Firewall",
            ProgramEffect.DamageAndClone => "Create a copy",
            ProgramEffect.Paralyse when program.Duration == 2 => "Skip next action",
            ProgramEffect.BlockPrograms => "Block programs",
            ProgramEffect.RetainProgram => "RETAIN another RAM Program • EXILE",
            ProgramEffect.RecoverProgram => "Trash → top Deck • EXILE",
            ProgramEffect.ExileProgram => "EXILE a Trash Program",
            ProgramEffect.TrojanPayload => $"Install Payload {program.PayloadDamage} • no initial damage",
            ProgramEffect.StealCredits => "STEAL CREDITS",
            ProgramEffect.DeckDouble => $"Top Deck: {(program.RevealCount == 1 ? "next 1" : "choose 1 of " + program.RevealCount)} • free • effect twice • EXILE",
            ProgramEffect.Isolate => $"ISOLATE / {program.Duration} enemy turns",
            ProgramEffect.RemoteExecute => $"Next {program.ExecutionCount} Deck Programs / FREE / sequential",
            _ => effect.ToString()
        });
        // The duration part is skipped for two-turn Paralyse and for Isolate because their effect
        // text already states the timing. A program with DamagePerTurn and Duration 3 adds "3
        // enemy turns".
        if (program.Duration is { } duration && !(program.Effect == ProgramEffect.Paralyse && duration == 2) && program.Effect != ProgramEffect.Isolate)
            parts.Add(program.DamagePerTurn is not null ? $"{duration} enemy turns" : program.Id == "w0rm" ? "This and next player turn" : program.Id == "backdoor" ? "This player turn" : StatusText.Lifetime(BattleEffectExpiry.PhaseTicks, duration, BattlePhase.PlayerTurn));
        if (program.TargetsShieldsOnly == true && core is null) parts.Add("Firewall only");
        if (program.Targets == ProgramTargets.All) parts.Add("All enemies");
        if (program.Targets == ProgramTargets.SingleRandom) parts.Add("Random enemy");
        // If no part applies, the program's Description is shown instead.
        return parts.Count == 0 ? program.Description : string.Join(" • ", parts);
    }

    /// <summary>
    /// Unknown ids fall back to Description. A null value in an interpolation renders as nothing,
    /// so a missing Damage leaves just " DAMAGE".
    /// </summary>
    public static string ExpansionEffect(GameProgram p) => p.Id switch
    {
        "shellshock" => $"{p.Damage} DAMAGE",
        "deadlock" => "ALL ENEMIES\nSKIP NEXT ACTION",
        "exploit_injection" => $"{p.Damage} DAMAGE, THEN\nVULNERABLE ×2\nUNTIL NEXT PLAYER TURN",
        "packet_filter" => "BLOCK NON-ATTACKS\nNEXT 2 ENEMY PHASES\nONE ENEMY",
        "null_pointer" => "ALL ENEMIES: WEAKENED\nATTACK ×½\nUNTIL NEXT PLAYER TURN",
        "overcommit" => $"{p.Damage} DAMAGE\n+{p.CorruptCopiesToTrash} CORRUPT DATA → TRASH",
        "ghost_process" => $"{p.DamagePerTurn} DOT ×{p.Duration} ENEMY TURNS\nATTACK ×½ UNTIL\nNEXT PLAYER TURN",
        _ => p.Description
    };

    public static string CompactSummary(GameProgram program, int? damage = null, bool shared = false)
    {
        // The with-expression builds a preview copy with the damage overridden, but only when the
        // program already has Damage. A damage argument for a non-damaging program is ignored.
        var preview = program.Damage is not null && damage is not null ? program with { Damage = damage } : program;
        var text = RewardSummary(preview).Replace("CORRUPT DATA", "CORRUPT");
        // This matches RewardSummary's "N DMG" wording and marks damage that is split among
        // targets.
        if (shared && preview.Damage is { } amount) text = text.Replace($"{amount} DMG", $"{amount} DMG SHARED");
        // This pulls "+N CORRUPT" lines onto the previous line; other line breaks remain. For
        // example, "5 DMG\n+2 CORRUPT" becomes "5 DMG +2 CORRUPT".
        return text.Replace("\n+", " +");
    }

    public static string RewardSummary(GameProgram p)
    {
        var core = CoreProgramEffectText.Read(p);
        // Core reward text is returned as is, so the overclock text and the corrupt or kill
        // suffixes are never added to it.
        if (core is not null) return core.Reward;
        string runSource = p.RunLevelSourceId ?? p.Id;
        if (runSource == "overclock") return "NEXT DMG ×2";
        List<string> parts = new();
        // The else-if chain adds only the first matching part, in this order: payload, damage over
        // time, damage, firewall, then effect name.
        if (p.PayloadDamage is { } payload) parts.Add($"PAYLOAD {payload}");
        else if (p.DamagePerTurn is { } dot) parts.Add(p.Effect == ProgramEffect.Weaken ? $"{dot} DoT + WEAKEN" : $"INFECTION {dot}");
        else if (p.Damage is { } damage)
        {
            string status = p.Effect switch
            {
                ProgramEffect.Vulnerable => " + VULNERABLE",
                ProgramEffect.Weaken => " + WEAKEN",
                ProgramEffect.DamageAndClone => " + CLONE",
                _ => ""
            };
            // Damage 6 against all targets with Vulnerable gives "6 DMG ALL + VULNERABLE".
            parts.Add($"{damage} DMG{(p.Targets == ProgramTargets.All ? " ALL" : "")}{status}");
        }
        else if (p.ShieldAmount is { } shield) parts.Add($"+{shield} FIREWALL");
        else parts.Add(p.Effect switch
        {
            ProgramEffect.Paralyse => p.Targets == ProgramTargets.All ? "PARALYSE ALL" : "SKIP NEXT ACTION",
            ProgramEffect.Vulnerable => "VULNERABLE ×2",
            ProgramEffect.Weaken => p.Targets == ProgramTargets.All ? "WEAKEN ALL" : "WEAKEN",
            ProgramEffect.BlockPrograms => p.Targets == ProgramTargets.All ? "BLOCK PROGRAMS ALL" : "BLOCK PROGRAMS",
            ProgramEffect.IgnoreShields => "BYPASS FIREWALL",
            ProgramEffect.Strengthen => "DMG ×2",
            ProgramEffect.Isolate => "ISOLATE",
            ProgramEffect.RetainProgram => "RETAIN RAM\nSELF EXILE",
            ProgramEffect.RecoverProgram => "TRASH → DECK TOP\nSELF EXILE",
            ProgramEffect.ExileProgram => "EXILE TRASH PROGRAM",
            ProgramEffect.DeckDouble => $"REVEAL {p.RevealCount} → ×2 FREE\nSELF EXILE",
            ProgramEffect.RemoteExecute => $"EXECUTE {p.ExecutionCount} FREE",
            ProgramEffect.StealCredits => "STEAL CREDITS",
            ProgramEffect.Corrupt => "REMOVE CORRUPT DATA",
            _ => "UTILITY"
        });
        // The corrupt-data suffix takes precedence, so a program with both never shows its kill
        // refund here.
        if (p.CorruptCopiesToTrash > 0) parts.Add($"+{p.CorruptCopiesToTrash} CORRUPT DATA");
        else if (p.KillPowerRefund is { } refund) parts.Add($"KILL: +{refund} POWER");
        // Parts are newline-separated; CompactSummary later folds the "+" suffix lines back onto
        // one line.
        return string.Join("\n", parts);
    }
}
