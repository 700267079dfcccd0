/*
 * Runs the three player commands that pause a turn for a second choice. The first reveals copies
 * from Deck and Trash and commits one for free with double effect. The second picks a Program copy
 * from RAM or Trash for a selection effect. The third picks a target partway through a chain of
 * remote executions. Each flow stores a pending object with a fresh request Guid, and later Select
 * or Cancel calls must pass the same Guid or they are rejected. While anything is pending,
 * CanPlayerAct is false, so other commands are refused until the choice is made, cancelled or
 * cleared.
 */
using System;
using System.Linq;
using CyberHacker.Data;
using CyberHacker.Game;

namespace CyberHacker.Combat;

public sealed partial class BattleCoordinator
{
    /// <summary>
    /// Null when no reveal is pending; only the selection part of the stored plan is exposed.
    /// </summary>
    public PendingDeckReveal PendingDeckReveal => _deckReveal?.Selection;

    /// <summary>
    /// Reached from ExecuteProgramInstanceToDestination for DeckDouble Programs. The plan's target
    /// is a live taunter first, then the caller's target, then the selected enemy. The plan is
    /// stored only when at least one revealed option is eligible. With a RevealCount of 1, the
    /// option at index 0 is committed at once. Otherwise an accepted empty result is returned, and
    /// SelectDeckReveal or CancelDeckReveal must follow.
    /// </summary>
    private BattleCommandResult BeginDeckReveal(int source, GameProgram program, int? target)
    {
        if (!GetProgramInstanceAvailability(source).CanAttempt)
        {
            return Reject("Spoof is unavailable.");
        }

        var plan = _engine.PlanDeckReveal(source, program, Taunter ?? target ?? SelectedTargetId);
        if (plan.Selection.Options.Count == 0)
        {
            return Reject("Deck and Trash are empty.");
        }
        if (!plan.Selection.Options.Any(option => option.Eligible))
        {
            // When nothing is eligible, the first option's reason stands for the whole reveal.
            return Reject(plan.Selection.Options[0].Reason ?? "Revealed Programs require unsupported nested selection.");
        }
        _deckReveal = plan;
        return program.RevealCount == 1
            ? SelectDeckReveal(plan.Selection.RequestId, 0)
            : Accept([]);
    }

    /// <summary>
    /// Clears the plan only when the Guid matches the pending request; a Guid from a finished or
    /// replaced reveal is rejected.
    /// </summary>
    public BattleCommandResult CancelDeckReveal(Guid request)
    {
        if (PendingDeckReveal?.RequestId != request)
        {
            return Reject("Deck selection is no longer active.");
        }
        _deckReveal = null;
        return Accept([]);
    }

    /// <summary>
    /// Commits the revealed copy whose Index field equals index, so it is not matched by list
    /// position. The checks run in this order: request match, eligibility, Overclocker, then
    /// staleness. A player who can no longer act, or a plan the engine no longer considers current,
    /// also discards the plan.
    /// </summary>
    public BattleCommandResult SelectDeckReveal(Guid request, int index)
    {
        var plan = _deckReveal;
        if (plan is null || plan.Selection.RequestId != request)
        {
            return Reject("Deck selection is no longer active.");
        }
        var option = plan.Selection.Options.FirstOrDefault(candidate => candidate.Index == index);
        if (option is null || !option.Eligible)
        {
            return Reject(option?.Reason ?? "Invalid revealed copy.");
        }
        if (_engine.OverclockerActive(option.Program.Definition))
        {
            return Reject("Overclocker is already active.");
        }
        // Discarding the stale plan clears PendingDeckReveal, so CanPlayerAct can become true
        // again instead of blocking on a choice that cannot succeed.
        if (!CanPlayerActWithoutSelection || !_engine.IsDeckRevealCurrent(plan))
        {
            _deckReveal = null;
            return Reject("Deck selection is stale.");
        }
        // The target fixed when the reveal was planned.
        int? target = plan.Selection.TargetId;
        if (option.Program.Definition.Targets == ProgramTargets.Single)
        {
            if (target is null)
            {
                // Fallback target: exactly one living, non-isolated adversary is used; with two or
                // more, no target is guessed.
                var living = State.Adversaries.Where(a => a.Health > 0 && !a.IsIsolated).ToArray();
                if (living.Length == 1) target = living[0].InstanceId;
            }
            if (target is null || !Alive(target.Value))
            {
                // With a single option the plan is dropped so the player is not stuck. With
                // several, it stays so another option can be chosen or the reveal cancelled.
                if (plan.Selection.Options.Count == 1) _deckReveal = null;
                return Reject("Select a living target before Spoof.");
            }
        }
        var events = new System.Collections.Generic.List<BattleEvent>();
        // Power before the commit becomes the Before value of the source Program's ProgramExecuted
        // event.
        int power = State.Power;
        bool committed = false;
        // Engine callbacks write targeting, detonation and effect-resolution events into the same
        // list that Capture fills with state diffs. The finally block detaches them so later
        // engine work cannot write into this command's list.
        _engine.ProgramTargeted = id => events.Add(new BattleEvent(BattleEventKind.ProgramTargeted, id, option.Program.Definition.Id));
        _engine.PayloadDetonating = id => events.Add(new BattleEvent(BattleEventKind.PayloadDetonated, id));
        _engine.EffectResolving = (id, multiplier) => events.Add(new BattleEvent(BattleEventKind.EffectResolution, null, id, 0, multiplier));
        try { Capture(() => committed = _engine.CommitDeckReveal(plan, index, target), events); }
        finally { _engine.ProgramTargeted = null; _engine.PayloadDetonating = null; _engine.EffectResolving = null; }
        // The plan is discarded whether or not the commit succeeded.
        _deckReveal = null;
        if (!committed) return Reject("Spoof is unaffordable or selection is stale.");
        var executionCopy = _engine.LastExecutedCopy;
        // Two headers go in front of the captured events: first the source Program with its Power
        // before and after, then the revealed Program executed at the target.
        events.Insert(0, new BattleEvent(BattleEventKind.ProgramExecuted, null, plan.Selection.SourceId, power, State.Power));
        events.Insert(1, new BattleEvent(
            BattleEventKind.ProgramExecuted,
            target,
            option.Program.Definition.Id,
            Detail: "DOUBLE EFFECT / FREE"));
        Cleanup(events, true);
        CheckTerminal(events);
        // A revealed RemoteExecute copy continues with twice its ExecutionCount, defaulting to 1.
        // For example, ExecutionCount 3 gives 6 remote executions, and null gives 2.
        if (Outcome is null && option.Program.Definition.Effect == ProgramEffect.RemoteExecute)
        {
            ContinueRemoteExecution(option.Program.Definition.Id, 2 * (option.Program.Definition.ExecutionCount ?? 1), events, SelectedTargetId);
        }
        // The reported level is the source Program's; it is 1 when that Program cannot be
        // resolved.
        return Accept(events) with { ExecutionCopy = executionCopy, EffectiveProgramLevel = ResolveProgram(plan.Selection.SourceId)?.Level ?? 1 };
    }

    /// <summary>
    /// Kept on State, unlike the deck reveal plan and the remote execution pause, which live on the
    /// coordinator.
    /// </summary>
    public PendingProgramSelection PendingProgramSelection => State.PendingProgramSelection;

    /// <summary>
    /// Empty when nothing is pending. Otherwise it lists copies in the pending zone, with the
    /// pending source passed as the excluded selection.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ProgramCopyOption> GetPendingProgramTargets()
    {
        var selection = PendingProgramSelection;
        return selection is null ? [] : _engine.QueryProgramCopies(selection.Zone, selection.Source);
    }

    /// <summary>
    /// Maps Programs that need a second pick to the zone that pick comes from. RetainProgram with a
    /// RamProgram target uses RAM; RecoverProgram or ExileProgram with a TrashProgram target uses
    /// Trash. Every other combination gives null: ExecuteProgramInstanceToDestination then runs the
    /// Program directly, and BeginProgramSelection rejects it.
    /// </summary>
    internal static ProgramCopyZone? ProgramSelectionZone(GameProgram program) => program.Effect switch
    {
        ProgramEffect.RetainProgram => program.Targets == ProgramTargets.RamProgram ? ProgramCopyZone.Ram : null,
        ProgramEffect.RecoverProgram or ProgramEffect.ExileProgram => program.Targets == ProgramTargets.TrashProgram
            ? ProgramCopyZone.Trash : null,
        _ => null,
    };

    /// <summary>
    /// Checks availability, then stores a pending selection whose source is this instance in RAM
    /// under the current copy scope. Power is not touched here; SelectProgramCopy performs the
    /// commit.
    /// </summary>
    private BattleCommandResult BeginProgramSelection(int instanceId, GameProgram program)
    {
        var availability = GetProgramInstanceAvailability(instanceId);
        if (!availability.CanAttempt) return Reject(availability.Reason ?? "Program unavailable.");
        var zone = ProgramSelectionZone(program);
        if (zone is null) return Reject("Unsupported Program selection.");
        var source = new ProgramCopySelection(State.ProgramCopyScope, ProgramCopyZone.Ram, instanceId, null);
        // Effect cannot be null here, because ProgramSelectionZone returns a zone only for three
        // specific effects.
        State.PendingProgramSelection = new PendingProgramSelection(
            Guid.NewGuid(), source, program.Id, zone.Value, program.Effect!.Value);
        return Accept([]);
    }

    public BattleCommandResult CancelProgramSelection(Guid requestId)
    {
        if (PendingProgramSelection?.RequestId != requestId) return Reject("Selection is no longer active.");
        State.PendingProgramSelection = null;
        return Accept([]);
    }

    /// <summary>
    /// Clears both the copy selection and the deck reveal; Finish calls this as well, so neither
    /// choice outlives the battle.
    /// </summary>
    public void ClearPendingProgramSelection()
    {
        State.PendingProgramSelection = null;
        _deckReveal = null;
    }

    /// <summary>
    /// Before committing, re-checks that the player can still act and that the source copy still
    /// holds the pending Program; otherwise both pending choices are cleared. After the commit the
    /// selection is cleared even on failure, so a failed pick has to be restarted from an execute
    /// command.
    /// </summary>
    public BattleCommandResult SelectProgramCopy(Guid requestId, ProgramCopySelection target)
    {
        var pending = PendingProgramSelection;
        if (pending is null || pending.RequestId != requestId) return Reject("Selection is no longer active.");
        if (!CanPlayerActWithoutSelection ||
            _engine.ValidateProgramCopy(pending.Source)?.Program.Definition.Id != pending.ProgramId)
        {
            ClearPendingProgramSelection();
            return Reject("Source Program is no longer available.");
        }
        var events = new System.Collections.Generic.List<BattleEvent>();
        int power = State.Power;
        ProgramCopyResult? copyResult = null;
        Capture(() => copyResult = _engine.CommitMemoryProgram(pending, target), events);
        ClearPendingProgramSelection();
        if (copyResult?.Success != true)
            return Reject(copyResult?.Error ?? "Selection failed.");
        var executionCopy = _engine.LastExecutedCopy;
        // Events start with the Program's execution and its Power change, then the copy outcome,
        // then the captured diffs.
        events.Insert(0, new BattleEvent(
            BattleEventKind.ProgramExecuted,
            null,
            pending.ProgramId,
            power,
            State.Power));
        events.Insert(1, new BattleEvent(
            BattleEventKind.ProgramCopyChanged,
            null,
            copyResult.Outcome.ProgramId,
            CopyOutcome: copyResult.Outcome));
        Cleanup(events, true);
        CheckTerminal(events);
        return Accept(events) with
        {
            ExecutionCopy = executionCopy,
            EffectiveProgramLevel = ResolveProgram(pending.ProgramId)?.Level ?? 1,
        };
    }

    /// <summary>
    /// Set only when a remote chain stops to ask for a target; ContinueRemoteExecution clears it on
    /// entry.
    /// </summary>
    public PendingRemoteExecution PendingRemoteExecution { get; private set; }

    /// <summary>
    /// Runs up to remaining Programs from the top of the remote deck for free, one per loop pass,
    /// and stops once the battle has an outcome. Each pass peeks, rejects Programs that cannot run
    /// unattended, and settles a single target. After each execution the target resets to
    /// SelectedTargetId, which Cleanup clears if that enemy died or another taunter appeared.
    /// </summary>
    private void ContinueRemoteExecution(
        string source, int remaining, System.Collections.Generic.List<BattleEvent> events, int? target = null)
    {
        PendingRemoteExecution = null;
        while (remaining > 0 && Outcome is null)
        {
            string top = null;
            // The peek runs inside Capture so any diffs it causes are recorded; null means Deck
            // and Trash are empty.
            Capture(() => top = _engine.PeekRemoteDeckTop(), events);
            if (top is null)
            {
                events.Add(new BattleEvent(BattleEventKind.RemoteStopped, null, null, 0, 0,
                    "REMOTE EXECUTION — DECK AND TRASH EMPTY"));
                return;
            }
            var program = _engine.GetProgram(top);
            // The first matching reason wins in the order written. The Overclocker check on the
            // next line replaces any of them.
            string issue = program is null ? "UNKNOWN PROGRAM — REMOTE EXECUTION STOPPED"
                : program.AllPowerMultiplier is not null ? "VARIABLE POWER — CANNOT REMOTE EXECUTE"
                : ProgramSelectionZone(program) is not null ? "SECONDARY SELECTION — CANNOT REMOTE EXECUTE"
                : program.Effect is ProgramEffect.DeckDouble or ProgramEffect.RemoteExecute
                    ? "NESTED EXECUTION — CANNOT REMOTE EXECUTE"
                    : program.Effect == ProgramEffect.StealCredits && State.PhishingLocked ? "ACCESS LOCKED — REMOTE EXECUTION STOPPED" : null;
            if (program is not null && _engine.OverclockerActive(program)) issue = "OVERCLOCKER ALREADY ACTIVE — REMOTE EXECUTION STOPPED";
            if (issue is not null)
            {
                events.Add(new BattleEvent(BattleEventKind.RemoteStopped, null, null, 0, 0, issue));
                return;
            }
            if (program!.Targets == ProgramTargets.Single)
            {
                // A valid target is alive and not isolated, is the taunter when one is live, and
                // has shields when the Program hits shields only.
                var validTargets = State.Adversaries.Where(a => Alive(a.InstanceId) && (Taunter is null || Taunter == a.InstanceId)
                    && (program.TargetsShieldsOnly != true || a.Shields > 0)).ToArray();
                if (validTargets.Length == 0)
                {
                    events.Add(new BattleEvent(BattleEventKind.RemoteStopped, null, null, 0, 0, "NO VALID TARGET — REMOTE EXECUTION STOPPED"));
                    return;
                }
                // A missing or no longer valid target is replaced automatically when exactly one
                // candidate exists, and that candidate becomes the selected target. With several
                // candidates, the chain pauses and records the remaining count, the turn and a
                // deck snapshot, so SelectRemoteExecutionTarget can detect changes before
                // resuming.
                if (target is null || !validTargets.Any(a => a.InstanceId == target))
                {
                    if (validTargets.Length == 1)
                    {
                        target = validTargets[0].InstanceId;
                        SelectedTargetId = target;
                    }
                    else
                    {
                        PendingRemoteExecution = new PendingRemoteExecution(Guid.NewGuid(), source, remaining,
                            State.TurnNumber, State.DeckProgramIds.ToArray());
                        events.Add(new BattleEvent(BattleEventKind.RemoteTargetRequired, null, null, 0, 0,
                            "REMOTE EXECUTION — SELECT TARGET FOR " + program.Name.ToUpperInvariant()));
                        return;
                    }
                }
            }
            else target = null;
            events.Add(new BattleEvent(BattleEventKind.ProgramExecuted, target, top, State.Power, State.Power, "REMOTE EXECUTION / FREE"));
            _engine.ProgramTargeted = id => events.Add(new BattleEvent(BattleEventKind.ProgramTargeted, id, top));
            _engine.PayloadDetonating = id => events.Add(new BattleEvent(BattleEventKind.PayloadDetonated, id));
            // Passes the RAM instance recorded when a RemoteExecute Program was last executed from
            // RAM.
            try { Capture(() => _engine.ExecuteRemoteDeckTop(target, _remoteSourceCopyId), events); }
            finally { _engine.ProgramTargeted = null; _engine.PayloadDetonating = null; }
            // One count per executed Program. For example, remaining 2 runs two Programs unless a
            // stop or a pause returns first.
            remaining--;
            target = SelectedTargetId;
            Cleanup(events, true);
            CheckTerminal(events);
        }
    }

    /// <summary>
    /// Resumes a paused chain. Besides the Guid, the pause is stale if the turn number changed or
    /// the deck order differs from the snapshot, and then it is dropped. An invalid enemy only
    /// rejects, leaving the pause in place so another target can be tried.
    /// </summary>
    public BattleCommandResult SelectRemoteExecutionTarget(Guid request, int enemyId)
    {
        var pending = PendingRemoteExecution;
        if (pending is null || pending.RequestId != request || Outcome is not null || State.Phase != BattlePhase.PlayerTurn)
            return Reject("Remote target selection is no longer active.");
        if (pending.Turn != State.TurnNumber || !State.DeckProgramIds.SequenceEqual(pending.DeckSnapshot))
        {
            PendingRemoteExecution = null;
            return Reject("Remote sequence is stale.");
        }
        if (!Alive(enemyId) || Taunter is not null and var taunter && taunter != enemyId)
            return Reject("Select a valid active enemy target.");
        if (_engine.GetProgram(State.DeckProgramIds[0])?.TargetsShieldsOnly == true &&
            State.Adversaries.Single(item => item.InstanceId == enemyId).Shields <= 0)
        {
            return Reject("Target has no Firewall.");
        }
        SelectedTargetId = enemyId;
        var events = new System.Collections.Generic.List<BattleEvent>();
        // The chain resumes with the stored remaining count and the chosen enemy;
        // ContinueRemoteExecution clears the pause first.
        ContinueRemoteExecution(pending.SourceId, pending.Remaining, events, enemyId);
        return Accept(events);
    }
}
