/*
 * Runs one Server battle as a command API. Each public command checks the phase and any pending
 * choices, rejects invalid input early, and otherwise drives the BattleEngine and returns the
 * events produced. Create validates the run and content, builds BattleState from server difficulty
 * and equipped loot, and registers the battle. Start opens the first player turn. After
 * EndPlayerTurn, ResolveEnemyTurn plays the enemies and opens the next player turn. Capture wraps
 * engine calls and turns State diffs into events and counters, and CheckTerminal converts death or
 * victory into the Outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.Persistence;

namespace CyberHacker.Combat;

/// <summary>Godot-free shell for one Server battle.</summary>
public sealed partial class BattleCoordinator
{
    private readonly GameState _run;
    private readonly BattleEngine _engine;
    private readonly BattleContent _content;
    /// <summary>
    /// Credits granted by loot used this battle; passed into the Outcome.
    /// </summary>
    private int _lootCredits;
    /// <summary>
    /// Pending deck reveal; while it is non-null, CanPlayerAct is false.
    /// </summary>
    private DeckRevealPlan _deckReveal;
    /// <summary>
    /// RAM instance of the last RemoteExecute Program executed from RAM, handed to each remote deck
    /// execution.
    /// </summary>
    private int? _remoteSourceCopyId;
    private readonly List<string> _consumedLoot = new();
    /// <summary>
    /// Distinct enemy ids taken from EnemyKilled events; the count goes into the Outcome.
    /// </summary>
    private readonly HashSet<int> _defeatedEnemyIds = new();
    /// <summary>
    /// Updated by reassigning the result of Add, never in place.
    /// </summary>
    private EventCounters _eventCounters = new();

    public BattleState State { get; }
    public int? SelectedTargetId { get; private set; }
    public BattleOutcome Outcome { get; private set; }
    public Guid BattleId { get; } = Guid.NewGuid();
    public EventCounters EventCounters => _eventCounters;
    /// <summary>
    /// The phishing payout is 5 on a Mainframe and 1 to 4 by difficulty elsewhere; an unknown
    /// difficulty throws. Equipped loot effects set Firewall, max Power (3 plus the bonus), hand
    /// size and the combat flags. Each enemy's health is its subnet value when listed, else its
    /// Health, scaled by the map multiplier. That multiplier is set to 1 here, so health 12 and
    /// shields 3 stay 12 and 3. The deck is shuffled once the engine exists.
    /// </summary>
    private BattleCoordinator(GameState run, Server server, BattleContent content, Random random)
    {
        _run = run;
        _content = content;
        State = new BattleState(server.Id, run);
        State.PhishingStartingPayout = server.Definition.Kind == ServerKind.Mainframe ? 5 : server.Definition.Difficulty switch
        { ServerDifficulty.Easy => 1, ServerDifficulty.Normal => 2, ServerDifficulty.Hard => 3,
            ServerDifficulty.VeryHard => 4, _ => throw new InvalidOperationException("Unknown server difficulty.") };
        State.MapDifficultyMultiplier = 1;
        var effects = LootEffectsComputer.Compute(run.EquippedLootIds, content.Loot.Values.ToList());
        State.StartingFirewall = effects.StartingShield;
        State.Firewall = effects.StartingShield;
        State.MaxPower = 3 + effects.MaxPowerBonus;
        State.HandSize = LootEffectsComputer.EffectiveHandSize(effects);
        State.AlwaysIgnoreShields = effects.AlwaysIgnoreShields;
        State.AlwaysDamageBoost = effects.AlwaysDamageBoost;
        State.HealOnKill = effects.HealOnKill;
        State.ShieldOnKill = effects.ShieldOnKill;
        State.BonusDamage = effects.BonusDamage;
        State.SelfDamagePerTurn = effects.SelfDamagePerTurn;
        State.EnemiesIgnorePlayerShields = effects.EnemiesIgnorePlayerShields;
        State.EnemiesAlwaysDamageBoost = effects.EnemiesAlwaysDamageBoost;
        State.ForceNoShields = effects.ForceNoShields;
        foreach (var enemyId in server.Definition.EnemyIds)
        {
            var enemy = content.Adversaries[enemyId];
            var added = State.AddAdversary(enemyId);
            int baseHealth = enemy.StartingHealthBySubnet?.GetValueOrDefault(State.SubnetNumber, enemy.Health)
                ?? enemy.Health;
            added.Health = added.MaxHealth = (int)Math.Round(baseHealth * State.MapDifficultyMultiplier);
            added.Shields = (int)Math.Round(enemy.Shields * State.MapDifficultyMultiplier);
            added.DamageMultiplier = State.MapDifficultyMultiplier;
        }
        _engine = new BattleEngine(content.Programs.Values.ToList(), content.Adversaries.Values.ToList(), State, random);
        // True adds to PlayerFirewallAbsorbed and false to EnemyFirewallDamage; negative amounts
        // count as zero.
        _engine.FirewallDamageObserved = (player, amount) => _eventCounters = _eventCounters.Add(player
            ? new EventCounters { PlayerFirewallAbsorbed = Math.Max(0, amount) }
            : new EventCounters { EnemyFirewallDamage = Math.Max(0, amount) });
        _engine.ShuffleDeck();
    }

    /// <summary>
    /// Throws for a missing or non-attackable server, and for a run that is not active or is busy:
    /// in transition, under mainframe control, in another battle or awaiting reward review. It also
    /// throws for an encounter with no enemies or unknown enemies, and for owned Programs, owned
    /// loot or reward loot missing from content. Registration happens only after every check
    /// passes.
    /// </summary>
    public static BattleCoordinator Create(GameState run, string serverId, BattleContent content, Random random = null)
    {
        ArgumentNullException.ThrowIfNull(run); ArgumentNullException.ThrowIfNull(content);
        var server = run.Servers.SingleOrDefault(s => s.Id == serverId);
        if (server is null || !server.IsAttackable || run.Status != RunStatus.Active ||
            run.TransitionPending || run.MainframeControlled || run.ActiveBattleId is not null || run.HasPendingRewardReview)
            throw new InvalidOperationException("Run cannot start a battle against this target.");
        if (server.Definition.EnemyIds.Count == 0 || server.Definition.EnemyIds.Any(id => !content.Adversaries.ContainsKey(id)))
            throw new ArgumentException("Encounter requires known enemy definitions.");
        if (run.OwnedProgramIds.Any(id => !content.Programs.ContainsKey(id)) ||
            run.OwnedLootIds.Concat(server.Definition.Rewards.LootIds).Any(id => !content.Loot.ContainsKey(id)))
            throw new ArgumentException("Run or rewards reference unknown content.");
        var coordinator = new BattleCoordinator(run, server, content, random ?? new Random());
        run.RegisterBattle(coordinator.BattleId, server.Id);
        return coordinator;
    }

    public BattleCommandResult Start()
    {
        // A battle starts only once, from Setup.
        if (State.Phase != BattlePhase.Setup || Outcome is not null) return Reject("Battle already started.");
        var events = new List<BattleEvent>();
        BeginPlayerTurn(events);
        return Accept(events);
    }

    /// <summary>
    /// A live taunter must be chosen over any other enemy.
    /// </summary>
    public BattleCommandResult SelectTarget(int instanceId)
    {
        if (!CanPlayerAct) return Reject("Not the player's turn.");
        if (!Alive(instanceId)) return Reject("Target is not alive in this battle.");
        if (Taunter is { } taunter && taunter != instanceId) return Reject("A taunting enemy must be targeted.");
        SelectedTargetId = instanceId;
        return Accept([]);
    }

    /// <summary>
    /// Uses the first RAM slot that holds the id.
    /// </summary>
    public BattleCommandResult ExecuteProgram(string programId, int? targetId = null)
    {
        var slot = State.CurrentHandProgramIds.Slots.FirstOrDefault(p => p?.ProgramId == programId);
        return slot is null ? Reject("Program is not in RAM.") : ExecuteProgramInstance(slot.InstanceId, targetId);
    }

    public BattleCommandResult ExecuteProgramInstance(int instanceId, int? targetId = null) =>
        ExecuteProgramInstanceToDestination(instanceId, targetId, ProgramExecutionDestination.Trash);

    /// <summary>
    /// Checks run in order: destination, turn, slot, Program, access lock, Overclocker, then
    /// positive Power for AllPowerMultiplier Programs. DeckDouble Programs and Programs with a
    /// selection zone then branch into their pending flows before any engine execution happens
    /// here. A single target is the given or selected one, overridden by a live taunter, else the
    /// only living enemy.
    /// </summary>
    internal BattleCommandResult ExecuteProgramInstanceToDestination(
        int instanceId, int? targetId, ProgramExecutionDestination destination)
    {
        if (!Enum.IsDefined(destination)) return Reject("Invalid Program destination.");
        if (!CanPlayerAct) return Reject("Not the player's turn.");
        var slot = State.CurrentHandProgramIds.Find(instanceId);
        if (slot is null) return Reject("Program instance is not in RAM.");
        string programId = slot.ProgramId;
        var program = _engine.GetProgram(programId);
        if (program is null || !State.CurrentHandProgramIds.Contains(programId)) return Reject("Program is not in RAM.");
        if (program.Effect == ProgramEffect.StealCredits && State.PhishingLocked) return Reject("ACCESS LOCKED");
        if (_engine.OverclockerActive(program)) return Reject("Overclocker is already active.");
        if (program.AllPowerMultiplier is not null && State.Power <= 0) return Reject("Botnet requires positive Power.");
        if (program.Effect == ProgramEffect.DeckDouble) 
        {
            return BeginDeckReveal(instanceId, program, targetId);
        }
        if (ProgramSelectionZone(program) is not null)
        {
            return BeginProgramSelection(instanceId, program);
        }
        int? target = null;
        if (program.Targets == ProgramTargets.Single)
        {
            target = targetId ?? SelectedTargetId;
            if (Taunter is { } taunter) target = taunter;
            if (target is null && State.Adversaries.Count(a => a.Health > 0 && !a.IsIsolated) == 1)
                target = State.Adversaries.Single(a => a.Health > 0 && !a.IsIsolated).InstanceId;
            if (target is null || !Alive(target.Value)) return Reject("Select a living target.");
            if (program.TargetsShieldsOnly == true && State.Adversaries.Single(a => a.InstanceId == target).Shields <= 0)
                return Reject("Target has no Firewall.");
        }
        var events = new List<BattleEvent>();
        ProgramExecutionCopy copy = null;
        int? cost = null;
        int powerBefore = State.Power;
        _engine.ProgramTargeted = id => events.Add(new BattleEvent(BattleEventKind.ProgramTargeted, id, programId));
        _engine.PayloadDetonating = id => events.Add(new BattleEvent(BattleEventKind.PayloadDetonated, id));
        try
        {
            Capture(() => cost = _engine.ExecuteProgramToDestination(
                instanceId, target, destination), events);
        }
        finally { _engine.ProgramTargeted = null; _engine.PayloadDetonating = null; }
        // The engine's null result is reported as insufficient Power, and events captured up to
        // that point are dropped with the rejection.
        if (cost is null) return Reject("Insufficient Power.");
        copy = _engine.LastExecutedCopy;
        // The header is inserted first so it comes before the diffs captured during execution.
        events.Insert(0, new BattleEvent(BattleEventKind.ProgramExecuted, target, programId,
            powerBefore, State.Power));
        Cleanup(events, healKills: true);
        CheckTerminal(events);
        // A remote chain starts only if the battle is still running; the RAM instance is recorded
        // for the executions that follow.
        if (Outcome is null && program.Effect == ProgramEffect.RemoteExecute)
        {
            _remoteSourceCopyId = instanceId;
            ContinueRemoteExecution(programId, program.ExecutionCount ?? 1, events, SelectedTargetId);
        }
        return Accept(events) with { ExecutionCopy = copy, EffectiveProgramLevel = ResolveProgram(programId)?.Level ?? 1 };
    }

    /// <summary>
    /// Power is zeroed before the end-of-turn engine steps, all inside one Capture so their diffs
    /// become events. The phase moves to EnemyTurn with the same turn number; BeginPlayerTurn
    /// increments it later.
    /// </summary>
    public BattleCommandResult EndPlayerTurn()
    {
        if (!CanPlayerAct) return Reject("Not the player's turn.");
        var events = new List<BattleEvent>();
        Capture(() =>
        {
            State.Power = 0;
            _engine.EndCountermeasureTurn();
            _engine.EndPlayerTurnEffects();
            _engine.ExpirePlayerTurnPrograms();
        }, events);
        State.SetTurnPosition(BattlePhase.EnemyTurn, State.TurnNumber);
        events.Add(new BattleEvent(BattleEventKind.PhaseChanged, Detail: nameof(BattlePhase.EnemyTurn)));
        return Accept(events);
    }

    /// <summary>
    /// Runs in sequence: isolation start, shield clear and effect ticks; enemy start-of-turn
    /// effects; cleanup and a terminal check, returning early if the battle ended; infection
    /// spread; enemy actions in priority order; end-of-turn effects and isolation completion. The
    /// final Cleanup passes healKills false, so kill healing is not consumed on the enemy turn. If
    /// nobody has won, the next player turn begins within the same result.
    /// </summary>
    public BattleCommandResult ResolveEnemyTurn()
    {
        if (State.Phase != BattlePhase.EnemyTurn || Outcome is not null) return Reject("Not the enemy turn.");
        var events = new List<BattleEvent>();
        Capture(() => { _engine.BeginEnemyTurnIsolation(); _engine.ClearAdversaryShields(); _engine.TickEffects(); }, events);
        Resolve(_engine.ApplyEnemyStartOfTurnEffectsIterator(), events);
        Cleanup(events, healKills: true);
        if (CheckTerminal(events)) return Accept(events);
        Capture(_engine.SpreadPatientZeroInfections, events);
        Resolve(_engine.ExecuteEnemyActionsInPriorityOrderIterator(), events);
        Capture(() =>
        {
            _engine.EndEnemyTurnEffects();
            _engine.CompleteEnemyTurnIsolation();
        }, events);
        Cleanup(events, healKills: false);
        if (!CheckTerminal(events)) BeginPlayerTurn(events);
        return Accept(events);
    }

    /// <summary>
    /// FindIndex gives -1 for an id not in a slot, which UseLootSlot rejects as unavailable.
    /// </summary>
    public BattleCommandResult UseLoot(string lootId, int? targetId = null) =>
        UseLootSlot(State.LootSlots.ToList().FindIndex(id => id == lootId), targetId);

    /// <summary>
    /// Single-enemy loot needs a target, and so does loot not aimed at all enemies that weakens,
    /// paralyses or applies vulnerability. A missing target defaults to the first living
    /// non-isolated adversary. The slot is consumed, and OneBattle loot marked active, only after
    /// the effect is applied.
    /// </summary>
    public BattleCommandResult UseLootSlot(int slot, int? targetId = null)
    {
        if (!CanPlayerAct) return Reject("Not the player's turn.");
        if (slot is < 0 or >= GameState.LootSlotCount || State.LootSlots[slot] is not { } id || !_content.Loot.TryGetValue(id, out var item))
            return Reject("Loot is not available.");
        if (State.ActivatedOneBattleLootIds.Contains(id)) return Reject("OneBattle loot is already active.");
        string error = BattleEngine.UnsupportedLootReason(item);
        if (error is not null) return Reject(error);
        int? target = targetId ?? SelectedTargetId;
        if (item.Targets is LootTargets.SingleEnemy
            || (item.Targets != LootTargets.AllEnemies
                && (item.Benefits?.Weaken == true || item.Benefits?.Paralyse == true || item.Benefits?.Vulnerable == true)))
        {
            target ??= State.Adversaries.FirstOrDefault(a => a.Health > 0 && !a.IsIsolated)?.InstanceId;
            if (target is null || !Alive(target.Value)) return Reject("Loot requires a living target.");
        }
        // Rejected loot can neither change battle state nor credits.
        int newLootCredits = checked(_lootCredits + (item.Benefits?.Credits ?? 0));
        if (!_engine.CanLootChangeState(item, target))
        {
            return Reject("Loot has no effect right now.");
        }

        var events = new List<BattleEvent>();
        events.Add(new(BattleEventKind.LootUsed, target, id));
        Capture(() => _engine.ApplyLoot(item, target), events);
        _lootCredits = newLootCredits;
        State.ConsumeLootSlot(slot);
        _consumedLoot.Add(id);
        if (item.Duration == LootDuration.OneBattle) State.ActivatedOneBattleLootIds.Add(id);
        Cleanup(events, healKills: true);
        CheckTerminal(events);
        return Accept(events);
    }

    public BattleCommandResult JackOut()
    {
        if (!CanJackOut) return Reject("Jack Out requires a stable player turn.");
        var events = new List<BattleEvent>();
        Finish(BattleOutcomeKind.JackOut, events);
        return Accept(events);
    }

    public bool CanJackOut => CanPlayerAct;
    /// <summary>
    /// Any pending choice blocks ordinary commands; the selection flows themselves check only
    /// CanPlayerActWithoutSelection.
    /// </summary>
    private bool CanPlayerAct => PendingProgramSelection is null &&
        PendingDeckReveal is null && PendingRemoteExecution is null &&
        CanPlayerActWithoutSelection;
    /// <summary>
    /// A Paralyzed effect with no adversary instance blocks every player action.
    /// </summary>
    private bool CanPlayerActWithoutSelection => Outcome is null && State.Phase == BattlePhase.PlayerTurn && State.Integrity > 0 &&
        !State.ActiveEffects.Any(e => e.AdversaryInstanceId is null && e.EffectType == BattleEffectType.Paralyzed);
    private bool Alive(int id) => State.Adversaries.Any(a => a.InstanceId == id && a.Health > 0 && !a.IsIsolated);
    /// <summary>
    /// The first Taunt effect whose adversary is still alive and not isolated; other Taunt effects
    /// are ignored.
    /// </summary>
    private int? Taunter => State.ActiveEffects.FirstOrDefault(e => e.EffectType == BattleEffectType.Taunt
        && e.AdversaryInstanceId is { } id && Alive(id))?.AdversaryInstanceId;

    /// <summary>
    /// Increments the turn and runs the engine's start-of-turn work, stopping if that ends the
    /// battle. A SkipNextPlayerTurn effect with no adversary instance passes the turn at once.
    /// Power is zeroed, that effect expires with the usual end-of-turn steps, and the phase moves
    /// to EnemyTurn for the caller to resolve.
    /// </summary>
    private void BeginPlayerTurn(List<BattleEvent> events)
    {
        State.SetTurnPosition(BattlePhase.PlayerTurn, State.TurnNumber + 1);
        events.Add(new(BattleEventKind.PhaseChanged, Detail: nameof(BattlePhase.PlayerTurn), After: State.TurnNumber));
        Capture(_engine.BeginPlayerTurn, events);
        if (CheckTerminal(events)) return;
        if (State.ActiveEffects.Any(e => e.AdversaryInstanceId is null && e.Expiry == BattleEffectExpiry.SkipNextPlayerTurn))
        {
            events.Add(new(BattleEventKind.PlayerTurnSkipped));
            Capture(() =>
            {
                State.Power = 0;
                _engine.EndCountermeasureTurn();
                _engine.ExpireEffects(BattleEffectExpiry.SkipNextPlayerTurn, null);
                _engine.EndPlayerTurnEffects();
                _engine.ExpirePlayerTurnPrograms();
            }, events);
            State.SetTurnPosition(BattlePhase.EnemyTurn, State.TurnNumber);
            events.Add(new(BattleEventKind.PhaseChanged, Detail: nameof(BattlePhase.EnemyTurn)));
        }
    }
    /// <summary>
    /// Each MoveNext runs inside its own Capture, so an action's state changes follow its
    /// EnemyAction header. Changes made after the last action are still appended.
    /// </summary>
    private void Resolve(IEnumerable<BattleEngine.EnemyAction> actions, List<BattleEvent> events)
    {
        using var iterator = actions.GetEnumerator();
        while (true)
        {
            var batch = new List<BattleEvent>();
            bool moved = false;
            Capture(() => moved = iterator.MoveNext(), batch);
            if (!moved) { events.AddRange(batch); return; }
            var action = iterator.Current;
            // Null when the acting adversary is no longer in State.Adversaries.
            string templateId = State.Adversaries.FirstOrDefault(adversary => adversary.InstanceId == action.AdversaryInstanceId)?.TemplateId;
            events.Add(new(BattleEventKind.EnemyAction, action.AdversaryInstanceId, templateId, 0, 0, action.Type.ToString(), ActionType: action.Type, ActionDescription: action.Action, ResolvedAttackAmount: action.ResolvedAttackAmount));
            events.AddRange(batch);
            // A dead player never gets a second action resolved against them.
            if (_engine.IsPlayerDead()) return;
        }
    }
    /// <summary>
    /// Removes the dead in up to two rounds. Collapsed drones are reported, then dead adversaries
    /// are removed. If the engine then self-destructs the remaining spawned drones, those are
    /// reported and removed too. Checkpoints before each removal flush diffs first. Afterwards the
    /// selected target is cleared if it died or another live taunter exists.
    /// </summary>
    private void Cleanup(List<BattleEvent> events, bool healKills)
    {
        Capture(() =>
        {
            if (healKills) _engine.ConsumeKillHealing(State.MaxIntegrity);
            _engine.Checkpoint?.Invoke();
            foreach (var drone in State.Adversaries.Where(a => a.OrphanCollapsed))
                events.Add(new(BattleEventKind.DroneCollapsed, drone.InstanceId, drone.TemplateId));
            _engine.RemoveDeadAdversaries();
            _engine.Checkpoint?.Invoke();
            if (_engine.SelfDestructRemainingSpawnedDrones())
            {
                _engine.Checkpoint?.Invoke();
                foreach (var drone in State.Adversaries.Where(a => a.OrphanCollapsed))
                    events.Add(new(BattleEventKind.DroneCollapsed, drone.InstanceId, drone.TemplateId));
                _engine.RemoveDeadAdversaries();
            }
        }, events);
        if (SelectedTargetId is { } id && (!Alive(id) || (Taunter is { } taunter && taunter != id))) SelectedTargetId = null;
    }
    /// <summary>
    /// Player death is checked first, so if the player and the last enemy die in the same step the
    /// outcome is Defeat.
    /// </summary>
    private bool CheckTerminal(List<BattleEvent> events)
    {
        if (_engine.IsPlayerDead()) Finish(BattleOutcomeKind.Defeat, events);
        else if (_engine.AllAdversariesDead()) Finish(BattleOutcomeKind.Victory, events);
        return Outcome is not null;
    }
    /// <summary>
    /// Clears every pending choice, purges clones and copy state inside Capture, then sets the
    /// Finished phase and builds the Outcome with consumed loot, loot credits and the number of
    /// defeated enemies. PendingStolenCredits is zeroed only after the Outcome is built from State.
    /// </summary>
    private void Finish(BattleOutcomeKind kind, List<BattleEvent> events)
    {
        ClearPendingProgramSelection();
        PendingRemoteExecution = null;
        Capture(() => { _engine.PurgeClones(); _engine.ClearProgramCopyState(); }, events);
        State.SetTurnPosition(BattlePhase.Finished, State.TurnNumber);
        Outcome = new(_run, BattleId, State, kind, _consumedLoot, _lootCredits, _content, _defeatedEnemyIds.Count); 
        State.PendingStolenCredits = 0;
        events.Add(new(kind switch
        {
            BattleOutcomeKind.Victory => BattleEventKind.Victory,
            BattleOutcomeKind.Defeat => BattleEventKind.Defeat,
            _ => BattleEventKind.JackOut,
        }));
    }
    /// <summary>
    /// Hooks the engine's Checkpoint and HostileFeedback to Observe while the action runs. Observe
    /// refreshes countermeasures and appends a diff of State since the last snapshot. It then
    /// tallies damage and healing from the new events, records killed ids and takes a fresh
    /// snapshot. A final Observe catches changes after the last checkpoint, and the hooks are
    /// detached even if the action throws.
    /// </summary>
    private void Capture(Action action, List<BattleEvent> events)
    {
        var changes = new BattleChanges(State);
        void Observe()
        {
            _engine.RefreshCountermeasures();
            int start = events.Count;
            changes.Append(State, events, _engine.CurrentDamageAudioSource);
            foreach (var newEvent in events.Skip(start))
            {
                // Before and After are clamped at zero before the long subtraction. For example,
                // Before 5 and After -3 count 5 damage and 0 healing.
                long damage = Math.Max(0L, (long)Math.Max(0, newEvent.Before) - Math.Max(0, newEvent.After));
                long healed = Math.Max(0L, (long)Math.Max(0, newEvent.After) - Math.Max(0, newEvent.Before));
                if (newEvent.Kind == BattleEventKind.Damage)
                    _eventCounters = _eventCounters.Add(newEvent.EnemyId is null
                        ? new EventCounters { PlayerIntegrityDamage = damage }
                        : new EventCounters { EnemyIntegrityDamage = damage });
                else if (newEvent.Kind == BattleEventKind.Healing)
                    _eventCounters = _eventCounters.Add(newEvent.EnemyId is null
                        ? new EventCounters { PlayerIntegrityRestored = healed }
                        : new EventCounters { EnemyIntegrityRestored = healed });
            }
            foreach (var killed in events.Skip(start).Where(e => e.Kind == BattleEventKind.EnemyKilled && e.EnemyId.HasValue))
                _defeatedEnemyIds.Add(killed.EnemyId.Value);
            changes = new BattleChanges(State);
        }
        _engine.Checkpoint = Observe;
        _engine.HostileFeedback = (id, detail) =>
        {
            Observe();
            // Pending diffs are flushed before the passive event, so it follows the changes that
            // led to it.
            events.Add(new(BattleEventKind.HostilePassive, id, Detail: detail));
        };
        try { action(); Observe(); }
        finally { _engine.Checkpoint = null; _engine.HostileFeedback = null; }
    }
    /// <summary>
    /// Rejections carry no events and leave the counters unchanged.
    /// </summary>
    private static BattleCommandResult Reject(string error) => new(false, error, Array.Empty<BattleEvent>());
    /// <summary>
    /// Counts every ProgramExecuted and LootUsed event in the result, so a committed deck reveal
    /// adds two executions. A finished battle's Outcome receives the updated counters.
    /// </summary>
    private BattleCommandResult Accept(List<BattleEvent> events)
    {
        _eventCounters = _eventCounters.Add(new EventCounters
        {
            ProgramExecutions = events.LongCount(e => e.Kind == BattleEventKind.ProgramExecuted),
            LootUses = events.LongCount(e => e.Kind == BattleEventKind.LootUsed),
        });
        if (Outcome is not null) Outcome.EventCounters = _eventCounters;
        return new(true, null, Array.AsReadOnly(events.ToArray()));
    }
}
