/*
 * Read-only queries for the UI. Most are direct forwards to the battle engine. The rest are
 * availability rules that decide whether a Program in RAM can be attempted, and give a reason when
 * it cannot. GetProgramAvailability finds the first RAM slot holding a Program id and defers to
 * the per-instance check, which ShouldGuideEndTurn uses to decide whether any useful action
 * remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;

namespace CyberHacker.Combat;

public sealed partial class BattleCoordinator
{
    public GameProgram GetProgram(string id) => _engine.GetProgram(id);
    public ProgramDamagePreview PreviewProgramDamage(string id) => _engine.PreviewProgramDamage(id);
    public EffectiveProgram ResolveProgram(string id) => _engine.ResolveProgram(id);
    public IReadOnlyList<ProgramCopyOption> QueryProgramCopies(
        ProgramCopyZone zone, ProgramCopySelection excludedSource = null) =>
        _engine.QueryProgramCopies(zone, excludedSource);
    public ProgramCopyOption ValidateProgramCopy(
        ProgramCopySelection selection, ProgramCopySelection excludedSource = null) =>
        _engine.ValidateProgramCopy(selection, excludedSource);
    /// <summary>
    /// Only the first slot holding the id is checked. When none holds it, the reported cost is the
    /// Program's PowerCost, or 0 for an unknown id.
    /// </summary>
    public ProgramAvailability GetProgramAvailability(string id)
    {
        var slot = State.CurrentHandProgramIds.Slots.FirstOrDefault(p => p?.ProgramId == id);
        return slot is null
            ? new ProgramAvailability(false, false, GetProgram(id)?.PowerCost ?? 0, "Program is not in RAM.")
            : GetProgramInstanceAvailability(slot.InstanceId);
    }
    /// <summary>
    /// Later checks overwrite earlier reasons, so the last failing check wins. For example, a
    /// Program the player cannot afford whose target also has no shields reports "Target has no
    /// Firewall." The implied target is the taunter, then the selected enemy, then the only living
    /// non-isolated adversary. The copy-zone check runs only when nothing else failed.
    /// </summary>
    public ProgramAvailability GetProgramInstanceAvailability(int instanceId)
    {
        string programId = State.CurrentHandProgramIds.Find(instanceId)?.ProgramId ?? "";
        var program = GetProgram(programId);
        int? target = Taunter ?? SelectedTargetId;
        if (target is null && State.Adversaries.Count(a => a.Health > 0 && !a.IsIsolated) == 1)
            target = State.Adversaries.Single(a => a.Health > 0 && !a.IsIsolated).InstanceId;
        // Cost comes from the engine for this instance, so it can differ from PowerCost; it is 0
        // for an unknown Program.
        int cost = program is null ? 0 : _engine.EffectiveProgramCost(program, instanceId);
        bool freeExecution = false;
        string reason = !CanPlayerAct ? "Finish or cancel Program selection first." : program is null ? "Program is not in RAM."
            : !freeExecution && State.Power < cost ? "Insufficient Power." : null;
        if (program is not null && program.Effect == ProgramEffect.StealCredits && State.PhishingLocked)
            reason = "ACCESS LOCKED";
        if (program is not null && _engine.OverclockerActive(program)) reason = "Overclocker is already active.";
        if (program is not null && program.AllPowerMultiplier is not null && State.Power <= 0)
            reason = "Requires positive Power.";
        if (program is not null && program.Targets == ProgramTargets.Single &&
            !State.Adversaries.Any(a => a.Health > 0 && !a.IsIsolated))
            reason = "No active enemy target.";
        if (program is not null && program.TargetsShieldsOnly == true && !State.Adversaries.Any(
            a => a.Health > 0 && !a.IsIsolated && a.Shields > 0 && (target is null || a.InstanceId == target)))
            reason = "Target has no Firewall.";
        if (reason is null && program is not null && ProgramSelectionZone(program) is { } zone)
        {
            var source = new ProgramCopySelection(State.ProgramCopyScope, ProgramCopyZone.Ram, instanceId, null);
            if (_engine.QueryProgramCopies(zone, source).Count == 0)
                reason = zone == ProgramCopyZone.Ram ? "No other Program in RAM."
                    : "No eligible Program in Trash.";
        }
        return new(reason is null, freeExecution, cost, reason);
    }
    /// <summary>
    /// Slotted loot, skipping empty slots, OneBattle loot already active and loot the engine
    /// reports as unsupported. Each id is read from content with the indexer.
    /// </summary>
    public IReadOnlyList<LootItem> GetUsableLoot() =>
        Array.AsReadOnly(State.LootSlots.OfType<string>()
            .Where(id => !State.ActivatedOneBattleLootIds.Contains(id))
            .Select(id => _content.Loot[id])
            .Where(item => BattleEngine.UnsupportedLootReason(item) is null).ToArray());
    /// <summary>
    /// True when the player could act, but no RAM Program can be attempted with a usable target and
    /// no loot is usable, so ending the turn is the only move left.
    /// </summary>
    public bool ShouldGuideEndTurn =>
        CanPlayerAct && !State.CurrentHandProgramIds.Any(id =>
        {
            var availability = GetProgramAvailability(id);
            return availability.CanAttempt &&
                (GetProgram(id).Targets != ProgramTargets.Single ||
                 State.Adversaries.Any(a => a.Health > 0 && !a.IsIsolated));
        }) &&
        GetUsableLoot().Count == 0;
    public EnemyIntent GetEnemyIntent(int instanceId, bool scheduledOnly = false) =>
        _engine.GetEnemyIntent(instanceId, scheduledOnly);
}
