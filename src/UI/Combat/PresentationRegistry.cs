/*
 * Maps string ids from combat presentation metadata to travel visuals and sound effects, and turns
 * battle events into animation launches and sounds. Resolve and ForAction pick a visual from
 * program or enemy metadata. Launch recomputes the impact flags and then dispatches through a
 * per-visual handler to the animation layer. Diagnostics and Validate report ids missing from the
 * lookup tables as Godot warnings. AudioPlayback holds state across one ordered stream of indexed
 * events, so a ProgramExecuted event must arrive before the events it causes for their cues to be
 * attributed to that program.
 */
using System;
using System.Collections.Generic;
using CyberHacker.Audio;
using CyberHacker.Combat;
using CyberHacker.Data;
using Godot;
using static CyberHacker.Combat.BattleEngine;

namespace CyberHacker.UI.Combat;

public static class PresentationRegistry {
    /// <summary>
    /// Keys are ordinal, so they are case-sensitive. An execute_vfx id that is not listed here
    /// makes Resolve return the enum's default value, and Diagnostics reports it.
    /// </summary>
    private static readonly Dictionary<string, TravelVisual> Travel = new(StringComparer.Ordinal) {
        ["shellshock"] = TravelVisual.Shellshock,
        ["code_injection"] = TravelVisual.CodeInjection,
        ["deadlock"] = TravelVisual.Deadlock,
        ["null_pointer"] = TravelVisual.NullPointer,
        ["packet_filter"] = TravelVisual.PacketFilter,
        ["ghost_process"] = TravelVisual.GhostProcess,
        ["overcommit"] = TravelVisual.Overcommit,
        ["none"] = TravelVisual.None,
        ["code_stream"] = TravelVisual.CodeStream,
        ["injection"] = TravelVisual.Injection,
        ["vulnerable_tendril"] = TravelVisual.Tendril,
        ["infection_stream"] = TravelVisual.Infection,
        ["coordinated_streams"] = TravelVisual.Coordinated,
        ["firewall_shatter"] = TravelVisual.FirewallShatter,
        ["frost_wave"] = TravelVisual.FrostWave,
        ["containment_cage"] = TravelVisual.Containment,
        ["heavy_ripple"] = TravelVisual.HeavyRipple,
        ["clone_attack"] = TravelVisual.CloneAttack,
        ["data_penetration"] = TravelVisual.Penetration,
        ["data_recovery"] = TravelVisual.Recovery,
        ["digital_vortex"] = TravelVisual.Vortex,
        ["root_burst"] = TravelVisual.RootBurst,
    };
    /// <summary>
    /// Used for execute, status and impact sfx ids, and as the cue names in AudioPlayback.Resolve.
    /// A cue that is not listed here makes Resolve return (null, false), which leaves the event
    /// unclaimed.
    /// </summary>
    private static readonly Dictionary<string, SoundEffect> Sounds = new(StringComparer.Ordinal) {
        ["null_pointer"] = SoundEffect.NullPointer,
        ["codebreaker_impact"] = SoundEffect.CodeBreakerImpact,
        ["program_attack"] = SoundEffect.ProgramExecute,
        ["enemy_attack"] = SoundEffect.EnemyAttack,
        ["payload_explosion"] = SoundEffect.PayloadExplosion,
        ["paralysis"] = SoundEffect.Paralysis,
        ["isolation"] = SoundEffect.Isolation,
        ["phishing"] = SoundEffect.Phishing,
        ["firewall_break"] = SoundEffect.FirewallBreak,
        ["adapted"] = SoundEffect.Adapted,
        ["trojan_launch"] = SoundEffect.TrojanLaunch,
        ["rootkit_attack"] = SoundEffect.RootkitAttack,
        ["memory_lock"] = SoundEffect.MemoryLock,
    };
    /// <summary>
    /// Handlers receive a context whose Firewall and Integrity flags Launch has already rewritten.
    /// Status-style visuals force both flags false. Injection, Tendril and Infection pass a null
    /// target and the target's InstanceId instead, and Injection sets the flag before that id to
    /// true while reusing the CodeStream visual. Only CodeStream forwards Hostile, and Recovery and
    /// Vortex use ZoneEffect instead of Launch.
    /// </summary>
    private static readonly IReadOnlyDictionary<TravelVisual, Action<CombatAnimationLayer, AttackPresentationContext>> Handlers =
        new Dictionary<TravelVisual, Action<CombatAnimationLayer, AttackPresentationContext>> {
            [TravelVisual.Shellshock] = (layer, c) =>
                layer.Launch(c.From, c.To, false, c.Firewall, c.Integrity, c.Target, false, null, TravelVisual.Shellshock),
            [TravelVisual.CodeInjection] = (layer, c) =>
                layer.Launch(c.From, c.To, false, c.Firewall, c.Integrity, c.Target, false, null, TravelVisual.CodeInjection),
            [TravelVisual.Deadlock] = (layer, c) =>
                layer.Launch(c.From, c.To, false, false, false, c.Target, false, null, TravelVisual.Deadlock),
            [TravelVisual.NullPointer] = (layer, c) =>
                layer.Launch(c.From, c.To, false, false, false, c.Target, false, null, TravelVisual.NullPointer),
            [TravelVisual.PacketFilter] = (layer, c) =>
                layer.Launch(c.From, c.To, false, false, false, c.Target, false, null, TravelVisual.PacketFilter),
            [TravelVisual.GhostProcess] = (layer, c) =>
                layer.Launch(c.From, c.To, false, false, false, c.Target, false, null, TravelVisual.GhostProcess),
            [TravelVisual.Overcommit] = (layer, c) =>
                layer.Launch(c.From, c.To, false, c.Firewall, c.Integrity, c.Target, false, null, TravelVisual.Overcommit),
            [TravelVisual.None] = (_, _) => { },
            [TravelVisual.Recovery] = (layer, c) => layer.ZoneEffect(TravelVisual.Recovery, c.From, c.To),
            [TravelVisual.Vortex] = (layer, c) => layer.ZoneEffect(TravelVisual.Vortex, c.From, c.To),
            [TravelVisual.CodeStream] = (layer, c) =>
                layer.Launch(c.From, c.To, c.Hostile, c.Firewall, c.Integrity, c.Target, false, null, TravelVisual.CodeStream),
            [TravelVisual.Injection] = (layer, c) =>
                layer.Launch(c.From, c.To, false, false, false, null, true, c.Target?.InstanceId, TravelVisual.CodeStream),
            [TravelVisual.Tendril] = (layer, c) =>
                layer.Launch(c.From, c.To, false, false, false, null, false, c.Target?.InstanceId, TravelVisual.Tendril),
            [TravelVisual.Infection] = (layer, c) =>
                layer.Launch(c.From, c.To, false, false, false, null, false, c.Target?.InstanceId, TravelVisual.Infection),
            [TravelVisual.Coordinated] = (layer, c) =>
                layer.Launch(c.From, c.To, false, c.Firewall, c.Integrity, c.Target, false, null, TravelVisual.Coordinated),
            [TravelVisual.FirewallShatter] = (layer, c) =>
                layer.Launch(c.From, c.To, false, c.Firewall, false, c.Target, false, null, TravelVisual.FirewallShatter),
            [TravelVisual.FrostWave] = (layer, c) =>
                layer.Launch(c.From, c.To, false, false, false, c.Target, false, null, TravelVisual.FrostWave),
            [TravelVisual.Containment] = (layer, c) =>
                layer.Launch(c.From, c.To, false, false, false, c.Target, false, null, TravelVisual.Containment),
            [TravelVisual.HeavyRipple] = (layer, c) =>
                layer.Launch(c.From, c.To, false, c.Firewall, c.Integrity, c.Target, false, null, TravelVisual.HeavyRipple),
            [TravelVisual.Penetration] = (layer, c) =>
                layer.Launch(c.From, c.To, false, c.Firewall, c.Integrity, c.Target, false, null, TravelVisual.Penetration),
            [TravelVisual.RootBurst] = (layer, c) =>
                layer.Launch(c.From, c.To, false, c.Firewall, c.Integrity, c.Target, false, null, TravelVisual.RootBurst),
            [TravelVisual.CloneAttack] = (layer, c) =>
                layer.Launch(c.From, c.To, false, c.Firewall, c.Integrity, c.Target, false, null, TravelVisual.CloneAttack),
        };
    /// <summary>
    /// A sentinel execute_sfx value meaning "choose by damage". It is not a key in Sounds, so
    /// Diagnostics accepts it separately and AudioPlayback routes it to EnemyAttackSound.
    /// </summary>
    public const string EnemyAttackProfile = "enemy_attack_by_damage";
    /// <summary>
    /// Both thresholds are inclusive lower bounds: 1–7 damage is small, 8–15 is medium, and 16 or
    /// more is large.
    /// </summary>
    public const int MediumAttackMinimum = 8;
    public const int LargeAttackMinimum = 16;

    /// <summary>
    /// Returns null for a null id and for any id not in Sounds, so callers can chain a default with
    /// ??.
    /// </summary>
    public static SoundEffect? NamedSound(string? id) => id is not null && Sounds.TryGetValue(id, out var sound) ? sound : null;
    /// <summary>
    /// A null, zero or negative amount gives null. For example, an amount of 12 fails the 16 check,
    /// passes the 8 check, and yields EnemyAttackMedium.
    /// </summary>
    public static SoundEffect? EnemyAttackSound(int? amount) => amount is > 0 and var damage
        ? damage >= LargeAttackMinimum ? SoundEffect.EnemyAttackLarge
        : damage >= MediumAttackMinimum ? SoundEffect.EnemyAttackMedium
        : SoundEffect.EnemyAttackSmall
        : null;

    /// <summary>
    /// With no execute_vfx, enemy attacks fall back to CodeStream and everything else shows
    /// nothing.
    /// </summary>
    public static TravelVisual Resolve(CombatPresentation? metadata, bool enemyAttack = false) {
        var vfx = metadata?.ExecuteVfx;
        return vfx is null
            ? enemyAttack ? TravelVisual.CodeStream : TravelVisual.None
            : Travel.GetValueOrDefault(vfx);
    }
    /// <summary>
    /// Looks up a per-action override by the enum member's name. If there is none, it uses the
    /// enemy-level presentation, which may itself be null.
    /// </summary>
    public static CombatPresentation ForAction(Adversary enemy, EnemyActionType action) =>
        enemy.Presentation?.Actions?.GetValueOrDefault(action.ToString()) ?? enemy.Presentation;

    /// <summary>
    /// Only FrostWave and Deadlock leave a lasting paralysed look. Every other visual reports None.
    /// </summary>
    public static StatusEnergy PersistentEnergy(TravelVisual visual) => visual is
        TravelVisual.FrostWave or TravelVisual.Deadlock
        ? StatusEnergy.Paralysed : StatusEnergy.None;

    public static void Launch(CombatAnimationLayer layer, TravelVisual visual,
        AttackPresentationContext context) {
        // For Injection the impact is Implant alone, so the local context ends up with both
        // Firewall and Integrity false.
        var impact = ResolveImpact(visual, context);
        AttackPresentationContext local = context with {
            Firewall = impact.HasFlag(ImpactVisual.Firewall),
            Integrity = impact.HasFlag(ImpactVisual.Integrity)
        };
        // A visual with no handler falls back to the None handler, which draws nothing.
        Handlers.GetValueOrDefault(visual, Handlers[TravelVisual.None])(layer, local);
    }
    /// <summary>
    /// Injection always yields Implant. Otherwise the result is the OR of the requested flags, and
    /// it is zero when neither flag is set.
    /// </summary>
    public static ImpactVisual ResolveImpact(TravelVisual visual,
        AttackPresentationContext context) =>
        visual == TravelVisual.Injection
            ? ImpactVisual.Implant
            : (context.Firewall ? ImpactVisual.Firewall : 0) |
                (context.Integrity ? ImpactVisual.Integrity : 0);
    /// <summary>
    /// Every case requires a StatusApplied event with a non-null StatusAfter, because the
    /// parenthesised alternatives sit behind those two checks. Infection counts only a
    /// DamageOverTime status from the executing program, and GhostProcess accepts either Weakened
    /// or that DamageOverTime.
    /// </summary>
    public static bool StatusSucceeded(TravelVisual visual,
        BattleEvent e, string? executingProgram) {
        return e.Kind == BattleEventKind.StatusApplied
            && e.StatusAfter is { } status && (visual switch {
                TravelVisual.Deadlock => status.Type == "Paralyzed",
                TravelVisual.NullPointer => status.Type == "Weakened",
                TravelVisual.PacketFilter => status.Type == "Blocked",
                TravelVisual.GhostProcess => status.Type == "Weakened"
                    || (status.Type == "DamageOverTime" && status.ProgramId == executingProgram),
                TravelVisual.Tendril => status.Type is "Vulnerable" or "Blocked" or "Weakened",
                _ => false
            } || visual == TravelVisual.Infection
                && status.Type == "DamageOverTime"
                && status.ProgramId == executingProgram
            || visual == TravelVisual.FrostWave && status.Type == "Paralyzed"
            || visual == TravelVisual.Containment && status.Type == "Isolated");
    }
    /// <summary>
    /// A lazy iterator that recurses into per-action overrides and extends the owner path for each
    /// level, for example "Enemy x/Attack".
    /// </summary>
    public static IEnumerable<string> Diagnostics(CombatPresentation? metadata, string owner) {
        if (metadata is null) yield break;
        if (metadata.ExecuteVfx is { } vfx && !Travel.ContainsKey(vfx))
            yield return $"{owner}: unknown execute_vfx '{vfx}'";
        if (metadata.ImpactVfx is { } impact && impact is not ("digital_impact" or "implant" or "none"))
            yield return $"{owner}: unknown impact_vfx '{impact}'";
        if (metadata.ExecuteSfx is { } sfx && sfx != EnemyAttackProfile && !Sounds.ContainsKey(sfx))
            yield return $"{owner}: unknown execute_sfx '{sfx}'";
        if (metadata.StatusSfx is { } status && !Sounds.ContainsKey(status))
            yield return $"{owner}: unknown status_sfx '{status}'";
        if (metadata.ImpactSfx is { } hit && !Sounds.ContainsKey(hit))
            yield return $"{owner}: unknown impact_sfx '{hit}'";
        foreach (var pair in metadata.Actions ?? new()) {
            // Enum.TryParse also accepts numeric strings, so IsDefined is what rejects a key like
            // "99" that parses to a value with no named member.
            if (!Enum.TryParse(pair.Key, out EnemyActionType action) || !Enum.IsDefined(action))
                yield return $"{owner}: unknown action '{pair.Key}'";
            // Nested metadata is still checked even when its action key was reported as unknown.
            foreach (var child in Diagnostics(pair.Value, $"{owner}/{pair.Key}"))
                yield return child;
        }
    }
    /// <summary>
    /// Only emits warnings and never throws, so bad ids still reach runtime. There they resolve to
    /// the default visual or to no named sound.
    /// </summary>
    public static void Validate(BattleContent content) {
        foreach (var program in content.Programs.Values)
            foreach (var warning in Diagnostics(program.Presentation, $"Program {program.Id}"))
                GD.PushWarning(warning);
        foreach (var enemy in content.Adversaries.Values)
            foreach (var warning in Diagnostics(enemy.Presentation, $"Enemy {enemy.Id}"))
                GD.PushWarning(warning);
    }

    /// <summary>
    /// One instance tracks one event stream. Event indices must be unique per event, because any
    /// index seen a second time is suppressed.
    /// </summary>
    public sealed class AudioPlayback {
        /// <summary>
        /// _events holds the indices already resolved. The two enemy sets make spawn and collapse
        /// sounds play at most once per enemy id.
        /// </summary>
        private readonly HashSet<int> _events = [], _spawnedEnemies = [], _collapsedEnemies = [];
        /// <summary>
        /// Deduplicates cues by (anchor event index, cue name, enemy). A null enemy makes one sound
        /// cover every target in the group.
        /// </summary>
        private readonly HashSet<(int Event, string Cue, int? Enemy)> _groups = [];
        private CombatPresentation? _program;
        private string? _programId;
        /// <summary>
        /// These are anchor indices. _effect is the latest top-level event, _execution the latest
        /// ProgramExecuted, and _resolution the latest ProgramExecuted or EffectResolution. All
        /// start at -1.
        /// </summary>
        private int _execution = -1, _resolution = -1, _effect = -1;

        /// <summary>
        /// Returns a sound plus ActionOwned. (null, true) means this method claimed the event and
        /// chose silence. (null, false) means no rule applied, so ResolveRequest may use the
        /// generic event sound.
        /// </summary>
        public (SoundEffect? Sound, bool ActionOwned) Resolve(int index, BattleEvent e,
            CombatPresentation? metadata) {
            // A repeated index is treated as already handled, not as a new event.
            if (!_events.Add(index)) return (null, true);
            // These kinds start a new group, so firewall and heal sounds from the events that
            // follow share this anchor.
            if (e.Kind is BattleEventKind.ProgramExecuted or BattleEventKind.LootUsed
                or BattleEventKind.EnemyAction or BattleEventKind.PhaseChanged
                or BattleEventKind.EffectResolution or BattleEventKind.HostilePassive)
                _effect = index;
            // Records the program context that later impact, status and copy cues check. Its own
            // sound defaults to ProgramExecute when execute_sfx names nothing in Sounds.
            if (e.Kind == BattleEventKind.ProgramExecuted) {
                _program = metadata;
                _programId = e.ContentId;
                _execution = _resolution = index;
                return (NamedSound(metadata?.ExecuteSfx) ?? SoundEffect.ProgramExecute, true);
            }
            // Loot, enemy actions and phase changes clear the program context, so later damage is
            // not credited to the previous program's impact sfx.
            if (e.Kind == BattleEventKind.EffectResolution) _resolution = index;
            else if (e.Kind is BattleEventKind.LootUsed or BattleEventKind.EnemyAction
                or BattleEventKind.PhaseChanged) { _program = null; _programId = null; }
            string? cue = null;
            int cueEvent = index;
            int? cueEnemy = e.EnemyId;
            // The first collapse of an enemy plays DroneCollapse. A later EnemyKilled for that
            // enemy stays silent.
            if (e.Kind == BattleEventKind.DroneCollapsed && e.EnemyId is { } collapsedId)
                return (_collapsedEnemies.Add(collapsedId) ? SoundEffect.DroneCollapse : null, true);
            if (e.Kind == BattleEventKind.EnemyKilled && e.EnemyId is { } killedId
                && _collapsedEnemies.Contains(killedId)) return (null, true);
            // A firewall gain plays once per _effect group. A drop falls through to the damage
            // branch below.
            if (e.Kind == BattleEventKind.FirewallChanged && e.After > e.Before)
                return (_groups.Add((_effect, "firewall_gain", null)) ? SoundEffect.FirewallGain : null, true);
            if (e.Kind == BattleEventKind.FirewallChanged && e.After == e.Before)
                return (null, true);
            // A heal with no actual increase is claimed but silent. Otherwise Repair plays once
            // per _effect group.
            if (e.Kind == BattleEventKind.Healing)
                return ((e.After > e.Before && _groups.Add((_effect, "integrity_heal", null)))
                    ? SoundEffect.Repair : null, true);
            // Non-attack actions and attacks that resolve to no damage are silent. A missing,
            // sentinel or unknown execute_sfx uses the damage-scaled sound. Otherwise the event
            // falls through, and the cue is set from ExecuteSfx near the end.
            if (e.Kind == BattleEventKind.EnemyAction) {
                if (e.ActionType != EnemyActionType.Attack) return (null, true);
                if (e.ResolvedAttackAmount is not > 0) return (null, true);
                if (metadata?.ExecuteSfx is not { } profile
                    || profile == EnemyAttackProfile
                    || !Sounds.ContainsKey(profile))
                    return (EnemyAttackSound(e.ResolvedAttackAmount), true);
            }
            // Trojan launch plays once per resolution anchor per targeted enemy.
            if (e.Kind == BattleEventKind.ProgramTargeted
                && _program?.ImpactSfx == "trojan_launch")
                return (_groups.Add((_resolution, "trojan_launch", cueEnemy))
                    ? SoundEffect.TrojanLaunch : null, true);
            if (e.Kind == BattleEventKind.EnemySpawned && e.EnemyId is { } spawnedId)
                return (_spawnedEnemies.Add(spawnedId) ? SoundEffect.EnemySpawn : null, true);
            if (e.Kind == BattleEventKind.PayloadDetonated) cue = "payload_explosion";
            else if (e.Kind == BattleEventKind.HostilePassive && e.Detail == "ADAPTED")
                cue = "adapted";
            else if (e.Kind == BattleEventKind.StatusApplied && e.EnemyId is not null
                && e.StatusAfter?.Type == "Isolated") cue = "isolation";
            else if (e.Kind == BattleEventKind.StatusApplied && e.EnemyId is not null
                && e.StatusAfter?.Type == "Paralyzed" && _program?.StatusSfx == "paralysis") {
                // Paralysis is anchored on the execution with no enemy, so paralysing three
                // enemies with one program plays it once.
                cue = _program.StatusSfx; cueEvent = _execution; cueEnemy = null;
            }
            else if ((e.Kind is BattleEventKind.Damage or BattleEventKind.FirewallChanged)
                && e.EnemyId is not null && e.After < e.Before) {
                // Payload damage is silenced, leaving the sound to the PayloadDetonated event.
                if (e.DamageSource?.Payload == true) return (null, true);
                // Only damage from the current program uses its impact sfx. rootkit_attack plays
                // once per execution across all enemies, while firewall_break and
                // codebreaker_impact play once per resolution per enemy.
                if (e.DamageSource?.ProgramId == _programId
                    && _program?.ImpactSfx is { } sfx and ("rootkit_attack" or "firewall_break" or "codebreaker_impact")) {
                    cue = sfx; cueEvent = sfx == "rootkit_attack" ? _execution : _resolution; cueEnemy = sfx == "rootkit_attack" ? null : cueEnemy;
                }
            }
            else if (e.Kind == BattleEventKind.ProgramCopyChanged
                && _program?.ImpactSfx == "memory_lock") {
                // Copy changes during a memory_lock program share one cue per execution.
                cue = "memory_lock";
                cueEvent = _execution;
                cueEnemy = null;
            }
            else if (e.Kind == BattleEventKind.CreditsStolen
                && _program?.ImpactSfx == "phishing") {
                // Credits stolen during a phishing program likewise play a single cue per
                // execution.
                cue = "phishing";
                cueEvent = _execution;
                cueEnemy = null;
            }
            // For attacks that reach this line, the enemy's named execute_sfx is the cue. Because
            // no branch above matches EnemyAction, this does not overwrite another cue.
            if (e.Kind == BattleEventKind.EnemyAction) cue = metadata?.ExecuteSfx;
            // If the cue is null or not in Sounds, the event is left unclaimed.
            return cue is not null && Sounds.TryGetValue(cue, out var sound)
                ? (_groups.Add((cueEvent, cue, cueEnemy)) ? sound : null, true)
                : (null, false);
        }
        /// <summary>
        /// Resolves first and then plays only when there is a concrete sound. It passes the
        /// ownership flag through to the audio manager.
        /// </summary>
        public void Play(AudioManager audio, int index, BattleEvent e, CombatPresentation? metadata,
            bool actionFeedback) {
            var request = ResolveRequest(index, e, metadata, actionFeedback);
            if (request.Sound is { } sound) audio.Play(sound, request.ActionOwned);
        }
        /// <summary>
        /// Small and medium enemy attack sounds are never action-owned, while every other resolved
        /// sound is. The generic AudioManager.EventSound is used only for unclaimed events, and it
        /// is always non-owned.
        /// </summary>
        public (SoundEffect? Sound, bool ActionOwned) ResolveRequest(int index,
            BattleEvent e, CombatPresentation? metadata, bool actionFeedback) {
            var resolved = Resolve(index, e, metadata);
            return resolved.Sound is { } sound
                ? (sound, sound is not (SoundEffect.EnemyAttackSmall or SoundEffect.EnemyAttackMedium))
                : (resolved.ActionOwned ? null : AudioManager.EventSound(e, actionFeedback), false);
        }
    }
}
