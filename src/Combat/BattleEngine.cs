/*
 * Runs one battle by changing a single BattleState held in _state. Player executions spend Power,
 * move program copies between deck, RAM, trash and exile, and then apply damage and statuses to
 * adversaries. Enemy phases are produced lazily as EnemyAction records by iterators, so each step
 * changes state only when the caller enumerates it. BeginPlayerTurn and ExecuteEnemyTurnIterator
 * set the per-turn order of resets, ticks, draws and actions. Most steps invoke the optional
 * Checkpoint callback, and the fields prefixed _execution or _executing describe only the effect
 * that is currently resolving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;

namespace CyberHacker.Combat;

/// <summary>
/// Core battle engine that processes battle logic without UI dependencies.
/// </summary>
public sealed class BattleEngine
{
	/// <summary>
	/// One event of the enemy phase, yielded to callers. DamageDealt is the Integrity the player
	/// lost, and ShieldDamageDealt is what the Firewall absorbed. ResolvedAttackAmount is the full
	/// attack before that split. DamagePerTurn is filled only on damage-over-time entries.
	/// </summary>
	public class EnemyAction
	{
		public int? AdversaryInstanceId { get; init; }
		public string AdversaryName { get; init; } = string.Empty;
		public string Action { get; init; } = string.Empty;
		public EnemyActionType Type { get; init; }
		public int DamageDealt { get; init; }
		public int? ResolvedAttackAmount { get; init; }
		public int ShieldDamageDealt { get; init; }
		public int DamagePerTurn { get; init; }
	}

	/// <summary>
	/// Says which branch produced an EnemyAction. Every result of ProcessEffectIterator is tagged
	/// Effect, whatever kind of effect it applied.
	/// </summary>
	public enum EnemyActionType
	{
		Attack,
		Heal,
		Shield,
		Effect,
		Processing,
		Paralyzed,
		Blocked,
		DamageOverTime,
	}

	private readonly List<GameProgram> _allPrograms;
	private readonly List<Adversary> _allAdversaries;
	private BattleState _state;
	private readonly Random _random;
	/// <summary>
	/// The Overclocked effect captured when ResolveHostileAwareEffect starts, or null. While it is
	/// set, outgoing damage and BonusDamage are doubled. It is removed from ActiveEffects only if
	/// the resolution actually dealt direct damage.
	/// </summary>
	private BattleEffect? _executionOverclock;
	/// <summary>
	/// Set by the damage paths when a hit under overclock deals more than zero damage.
	/// ResolveHostileAwareEffect reads it to decide whether the Overclocked effect is used up.
	/// </summary>
	private bool _executionDealtDirectDamage;
	/// <summary>
	/// Built once in the constructor from the program list, the upgrade levels and the
	/// temporary-program dictionary of the initial state. Every lookup by id, including for
	/// temporary clones and Corrupt copies, goes through it.
	/// </summary>
	private readonly EffectiveProgramResolver _programResolver;

	/// <summary>
	/// The trash snapshot behind the cached shuffle order. A reveal preview and the real reshuffle
	/// that follows therefore share one order while the trash is unchanged.
	/// </summary>
	private TrashProgramCopy[]? _plannedTrash;
	private string[]? _plannedTrashOrder;
	/// <summary>
	/// Returns the cached order if the given trash matches _plannedTrash element by element under
	/// SequenceEqual. Otherwise it draws a new random order by sorting on random keys. For example,
	/// planning trash [A,B,C] might give [C,A,B], and asking again with the same trash returns
	/// [C,A,B] without using more random numbers.
	/// </summary>
	private string[] PlanTrashShuffle(TrashProgramCopy[] trash)
	{
		if (_plannedTrash is null ||
			!_plannedTrash.SequenceEqual(trash))
		{
			_plannedTrash = trash;
			_plannedTrashOrder = trash
				.OrderBy(_ => _random.Next())
				.Select(p => p.ProgramId)
				.ToArray();
		}

		return _plannedTrashOrder!;
	}

	/// <summary>
	/// Called once a reshuffle has really happened or trash copies were consumed, so the next
	/// reshuffle draws a fresh order instead of reusing a stale one.
	/// </summary>
	private void ClearPlannedTrashShuffle()
	{
		_plannedTrash = null;
		_plannedTrashOrder = null;
	}

	/// <summary>
	/// Simulates revealing spoof.RevealCount programs from the top of the deck without changing any
	/// state, and returns what CommitDeckReveal needs to apply it. For example, with RevealCount 3,
	/// a deck of [X] and two trash copies, it reveals X, plans a shuffle of the trash, records both
	/// trash handles as consumed, reveals two more, and leaves the remaining deck empty.
	/// </summary>
	internal DeckRevealPlan PlanDeckReveal(int source, GameProgram spoof, int? target)
	{
		// These snapshots let IsDeckRevealCurrent reject the plan if the deck or trash changes
		// before the commit.
		var originalDeck = _state.DeckProgramIds.ToArray();
		var originalTrash = _state.TrashHeapProgramIds.Copies.ToArray();
		var visibleDeck = originalDeck.ToList();
		Guid[] consumedTrash = Array.Empty<Guid>();
		var options = new List<DeckRevealOption>();
		for (var i = 0; i < spoof.RevealCount; i++)
		{
			if (visibleDeck.Count == 0)
			{
				// At most one reshuffle is simulated. A non-empty consumedTrash means the trash was
				// already used, so a second empty deck ends the reveal. An empty trash also ends
				// it.
				if (consumedTrash.Length != 0 || originalTrash.Length == 0)
					break;

				visibleDeck.AddRange(PlanTrashShuffle(originalTrash));
				consumedTrash = originalTrash
					.Select(p => p.Handle)
					.ToArray();
			}

			// The option index equals the reveal position i, and the commit matches the chosen
			// program by that index.
			var id = visibleDeck[0];
			visibleDeck.RemoveAt(0);
			var program = ResolveProgram(id);
			// One program that cannot be resolved empties the whole option list, so the reveal
			// offers nothing instead of a partial list.
			if (program is null)
			{
				options.Clear();
				break;
			}

			// Programs that need their own selection, DeckDouble, variable-power programs, and
			// StealCredits while phishing is locked are still shown, but they are marked
			// ineligible. Overclock while it is already active is marked ineligible too, with the
			// reason text chosen in the same order as the checks below.
			var nested = BattleCoordinator.ProgramSelectionZone(program.Definition).HasValue
				|| program.Definition.Effect == ProgramEffect.DeckDouble
				|| program.Definition.AllPowerMultiplier is not null
				|| (program.Definition.Effect == ProgramEffect.StealCredits
					&& _state.PhishingLocked);
			var eligible = !nested && !OverclockerActive(program.Definition);
			options.Add(new DeckRevealOption(i, program, eligible,
				eligible
					? null
					: OverclockerActive(program.Definition)
						? "Overclocker is already active."
						: program.Definition.AllPowerMultiplier is not null
							? "VARIABLE POWER — CANNOT FREE EXECUTE"
							: "Nested selection is not supported by Spoof yet."));
		}

		// The plan records the turn number, so a plan left over from an earlier turn fails
		// IsDeckRevealCurrent.
		var selection = new PendingDeckReveal(
			Guid.NewGuid(), source, spoof.Id, _state.TurnNumber,
			target, options.AsReadOnly());
		return new DeckRevealPlan(selection, originalDeck, originalTrash,
			visibleDeck.ToArray(), consumedTrash);
	}

	/// <summary>
	/// A plan stays valid only while all of these hold: copies can move, the turn is unchanged, the
	/// source RAM copy still holds the same program, deck and trash equal the snapshots, and every
	/// revealed program still resolves to an equal definition.
	/// </summary>
	internal bool IsDeckRevealCurrent(DeckRevealPlan plan)
	{
		if (!CanMoveProgramCopies || _state.TurnNumber != plan.Selection.Turn)
			return false;

		var source = _state.CurrentHandProgramIds.Find(plan.Selection.SourceInstanceId);
		return source?.ProgramId == plan.Selection.SourceId
			&& _state.DeckProgramIds.SequenceEqual(plan.OriginalDeck)
			&& _state.TrashHeapProgramIds.Copies.SequenceEqual(plan.OriginalTrash)
			&& plan.Selection.Options.All(o => ResolveProgram(o.Program.Definition.Id)?.Definition
				== o.Program.Definition);
	}

	/// <summary>
	/// Applies a reveal plan. The order is: validate, pay the Spoof cost, remove the source from
	/// RAM, replace the deck with the remaining deck, remove consumed trash copies, trash every
	/// unchosen revealed program and then the chosen one, record the source as exiled, and resolve
	/// the chosen effect twice. Any failed check returns false before anything changes.
	/// </summary>
	internal bool CommitDeckReveal(DeckRevealPlan plan, int chosen,
		int? target)
	{
		if (!IsDeckRevealCurrent(plan))
			return false;

		var spoof = GetProgram(plan.Selection.SourceId);
		var chosenProgram = plan.Selection.Options
			.FirstOrDefault(o => o.Index == chosen && o.Eligible)?.Program.Definition;
		// The phishing lock is checked again because it may have changed since the plan was made.
		if (chosenProgram is null
			|| (chosenProgram.Effect == ProgramEffect.StealCredits
				&& _state.PhishingLocked))
			return false;
		// The cost is taken through the source instance id, so a Confuse cost rolled for that RAM
		// copy applies here.
		var cost = EffectiveProgramCost(spoof,
			plan.Selection.SourceInstanceId);
		if (_state.Power < cost)
			return false;
		_state.Power -= cost;
		_state.CurrentHandProgramIds.RemoveInstance(plan.Selection.SourceInstanceId);
		_state.DeckProgramIds.Clear();
		_state.DeckProgramIds.AddRange(plan.RemainingDeck);
		foreach (var handle in plan.ConsumedTrash)
			_state.TrashHeapProgramIds.RemoveCopy(handle);
		// Once trash copies are consumed, the cached shuffle order no longer matches the trash and
		// must not be reused.
		if (plan.ConsumedTrash.Length != 0)
			ClearPlannedTrashShuffle();
		foreach (var unselected in plan.Selection.Options
			.Where(o => o.Index != chosen))
			_state.TrashHeapProgramIds.Add(unselected.Program.Definition.Id);
		// The chosen program reaches the trash before its effect resolves. A temporary Corrupt
		// copy is left out so that it leaves the battle.
		if (!(chosenProgram.IsTemporary && chosenProgram.Effect == ProgramEffect.Corrupt))
			_state.TrashHeapProgramIds.Add(chosenProgram.Id);
		LastExecutedCopy = new ProgramExecutionCopy(plan.Selection.SourceInstanceId,
			spoof.Id, ProgramExecutionDestination.Exile, null);
		// The execution counts toward rate limit and trace before the effect runs, so a
		// trace-triggered player Vulnerable is already in place during resolution.
		RegisterExecution();
		Checkpoint?.Invoke();
		ResolveHostileAwareEffect(chosenProgram, target,
			plan.Selection.SourceInstanceId, twice: true);
		// Temporary definitions are dropped only if no deck, trash or RAM copy still names them.
		ReleaseUnusedTemporaryDefinition(chosenProgram.Id);
		ReleaseUnusedTemporaryDefinition(spoof.Id);
		return true;
	}

	/// <summary>
	/// Completes a pending retain, recover or exile selection. The target is validated with the
	/// source excluded, so the source cannot select itself. The cost is paid only after the move
	/// succeeds, and then the source is removed from RAM. Checkpoint is detached during the work so
	/// the nested move, the payment and the execution register produce a single checkpoint after
	/// the commit.
	/// </summary>
	internal ProgramCopyResult CommitMemoryProgram(
		PendingProgramSelection pending, ProgramCopySelection target)
	{
		var sourceProgram = ValidateProgramCopy(pending.Source, null)?.Program.Definition;
		var selectedCopy = ValidateProgramCopy(target, pending.Source);
		if (!CanMoveProgramCopies || sourceProgram is null
			|| sourceProgram.Id != pending.ProgramId
			|| sourceProgram.Effect != pending.Effect
			|| BattleCoordinator.ProgramSelectionZone(sourceProgram) != pending.Zone
			|| selectedCopy is null
			|| target.Zone != pending.Zone)
			return new ProgramCopyResult(false,
				"Selected Program is no longer available.");

		// The source is expected to be a RAM copy, since RamInstanceId is dereferenced here and
		// below.
		var cost = EffectiveProgramCost(sourceProgram, pending.Source.RamInstanceId!.Value);
		if (_state.Power < cost)
			return new ProgramCopyResult(false, "Insufficient Power.");
		// The saved callback is restored in the finally block even when the switch returns a
		// failure or throws. A failed result returns without any checkpoint.
		var checkpoint = Checkpoint;
		Checkpoint = null;
		ProgramCopyResult result;
		try
		{
			result = pending.Effect switch
			{
				ProgramEffect.RetainProgram => RetainProgramCopy(target,
					pending.Source),
				ProgramEffect.RecoverProgram => RecycleTrashToTopDeck(target,
					pending.Source),
				ProgramEffect.ExileProgram => ExileTrashCopy(target,
					pending.Source),
				_ => new ProgramCopyResult(false, "Unsupported Program effect."),
			};
			if (!result.Success)
				return result;
			_state.Power -= cost;
			_state.CurrentHandProgramIds.RemoveInstance(
				pending.Source.RamInstanceId!.Value);
			// ExileProgram leaves the source itself in the trash and records where it was placed.
			// Retain and recover send the source to exile.
			if (pending.Effect == ProgramEffect.ExileProgram)
			{
				var copy = _state.TrashHeapProgramIds.AddCopy(sourceProgram.Id);
				LastExecutedCopy = new ProgramExecutionCopy(
					pending.Source.RamInstanceId!.Value,
					sourceProgram.Id,
					ProgramExecutionDestination.Trash,
					new ProgramCopySelection(_state.ProgramCopyScope,
						ProgramCopyZone.Trash, null, copy.Handle));
			}
			else
			{
				LastExecutedCopy = new ProgramExecutionCopy(
					pending.Source.RamInstanceId!.Value,
					sourceProgram.Id,
					ProgramExecutionDestination.Exile,
					null);
			}
			RegisterExecution();
			ReleaseUnusedTemporaryDefinition(sourceProgram.Id);
		}
		finally
		{
			Checkpoint = checkpoint;
		}

		Checkpoint?.Invoke();
		return result;
	}

	/// <summary>
	/// If the deck is empty and the trash is not, this really reshuffles the trash into the deck,
	/// reusing any planned order. It returns the top id, or null when both are empty.
	/// </summary>
	internal string? PeekRemoteDeckTop()
	{
		if (_state.DeckProgramIds.Count == 0 &&
			_state.TrashHeapProgramIds.Count > 0)
		{
			_state.DeckProgramIds.AddRange(
				PlanTrashShuffle(_state.TrashHeapProgramIds.Copies.ToArray()));
			ClearPlannedTrashShuffle();
			_state.TrashHeapProgramIds.Clear();
			Checkpoint?.Invoke();
		}

		return _state.DeckProgramIds.FirstOrDefault();
	}

	/// <summary>
	/// The deck must be non-empty, because index 0 is read unchecked, which is what
	/// PeekRemoteDeckTop returning non-null ensures. The top program goes into RAM, which fires
	/// CopyAdded, and then runs free to the trash with sourceCopy as the remote source. If
	/// execution is refused, the new RAM copy stays in RAM.
	/// </summary>
	internal void ExecuteRemoteDeckTop(int? target, int? sourceCopy = null)
	{
		var id = _state.DeckProgramIds[0];
		_state.DeckProgramIds.RemoveAt(0);
		var ramCopy = _state.CurrentHandProgramIds.Add(id);
		ExecuteProgramCopy(ramCopy.InstanceId, target,
			ProgramExecutionDestination.Trash, free: true, sourceCopy);
	}

	/// <summary>
	/// An enemy counts as frozen if it is isolated now or was isolated when the enemy turn began.
	/// Its effects therefore stay paused for the whole enemy turn even if its isolation ends during
	/// that turn.
	/// </summary>
	private bool IsFrozen(int id) =>
		_state.Adversaries.Any(a => a.InstanceId == id && a.IsIsolated)
			|| _frozenThisEnemyTurn.Contains(id);

	/// <summary>
	/// Takes a snapshot of the isolated enemies at the start of the enemy turn, for IsFrozen and
	/// CompleteEnemyTurnIsolation.
	/// </summary>
	internal void BeginEnemyTurnIsolation()
	{
		_frozenThisEnemyTurn.Clear();
		foreach (var enemy in _state.Adversaries.Where(a => a.IsIsolated))
			_frozenThisEnemyTurn.Add(enemy.InstanceId);
	}

	/// <summary>
	/// Only enemies in the snapshot lose an isolation turn, so an enemy isolated during this enemy
	/// turn is not counted down for it.
	/// </summary>
	internal void CompleteEnemyTurnIsolation()
	{
		foreach (var enemy in _state.Adversaries.Where(a =>
			_frozenThisEnemyTurn.Contains(a.InstanceId)))
			enemy.IsolationTurnsRemaining--;
	}

	/// <summary>
	/// Each call removes one turn from every PlayerTurns effect and drops the effects that reach
	/// zero. The list is copied first because effects are removed during the loop.
	/// </summary>
	internal void ExpirePlayerTurnPrograms()
	{
		foreach (var effect in _state.ActiveEffects.Where(e =>
			e.Expiry == BattleEffectExpiry.PlayerTurns).ToArray())
		{
			if (--effect.TurnsRemaining <= 0)
				_state.ActiveEffects.Remove(effect);
		}
	}

	/// <summary>
	/// Each patient-zero infection on a living, non-isolated enemy infects one random living,
	/// non-isolated enemy that has no damage-over-time effect, giving it a 3-turn copy that is not
	/// patient zero, so the copy does not spread further. Eligibility is recomputed for each
	/// infection. For example, if A has two patient-zero infections and B is clean, B is infected
	/// by the first and the second finds no target.
	/// </summary>
	internal void SpreadPatientZeroInfections()
	{
		foreach (var infected in _state.Adversaries.Where(a =>
			a.Health > 0 && !a.IsIsolated))
		{
			foreach (var infection in infected.DamageOverTimeEffects.Where(d =>
				d.IsPatientZero && d.TurnsRemaining > 0).ToArray())
			{
				var eligible = _state.Adversaries.Where(a =>
					a.Health > 0 && !a.IsIsolated
					&& a.DamageOverTimeEffects.Count == 0).ToArray();
				if (eligible.Length == 0)
					continue;

				eligible[_random.Next(eligible.Length)].DamageOverTimeEffects.Add(
					new DamageOverTimeEffect
					{
						Damage = infection.Damage,
						TurnsRemaining = 3,
						SourceProgramId = infection.SourceProgramId,
					});
				Checkpoint?.Invoke();
			}
		}
	}

	/// <summary>
	/// The payloads are copied and cleared before they are applied, so the payload hits, sent with
	/// triggerPayloads false, cannot detonate again. Each payload is a separate hit. BonusDamage,
	/// Strengthen, Weaken and Vulnerable still apply, but Adapt, counterattack and overclock do
	/// not.
	/// </summary>
	private void DetonatePayloads(AdversaryBattleState enemy)
	{
		var payloads = enemy.TrojanPayloads.ToArray();
		if (payloads.Length != 0)
			PayloadDetonating?.Invoke(enemy.InstanceId);
		enemy.TrojanPayloads.Clear();
		foreach (var payload in payloads)
		{
			ApplyDamageToAdversary(enemy.InstanceId, new GameProgram
			{
				Id = "trojan_payload",
				Damage = payload,
			}, false);
		}
		Checkpoint?.Invoke();
	}

	/// <summary>
	/// Each Corrupt copy gets a unique temporary id, registered in TemporaryPrograms and placed in
	/// the trash. A count of zero or less adds nothing and sends no checkpoint.
	/// </summary>
	private void AddCorruptPrograms(int count)
	{
		for (var i = 0; i < count; i++)
		{
			var tempId = $"corrupt_tmp_{Guid.NewGuid():N}";
			_state.TemporaryPrograms[tempId] = new GameProgram
			{
				Id = tempId,
				Name = "Corrupt Data",
				Rarity = Rarity.Common,
				PowerCost = 1,
				Effect = ProgramEffect.Corrupt,
				Targets = ProgramTargets.None,
				IsTemporary = true,
				Description = "Corrupted junk. Clogs your Deck and RAM. Execute to remove this Program from the battle.",
			};
			_state.TrashHeapProgramIds.Add(tempId);
		}

		if (count > 0)
			Checkpoint?.Invoke();
	}

	/// <summary>
	/// True only for an overclock program, matched directly or through RunLevelSourceId, while a
	/// player-level effect from overclock is active. That state blocks running a second one.
	/// </summary>
	internal bool OverclockerActive(GameProgram program) =>
		(program.RunLevelSourceId ?? program.Id) == "overclock"
		&& _state.ActiveEffects.Any(e =>
			!e.AdversaryInstanceId.HasValue && e.SourceProgramId == "overclock");

	/// <summary>
	/// Existing Vulnerable is neither refreshed nor stacked. Any Vulnerable already on the enemy
	/// leaves it unchanged, whatever the new duration or expiry.
	/// </summary>
	private void ApplyEnemyVulnerable(int id, int turns, BattleEffectExpiry expiry)
	{
		if (_state.ActiveEffects.Any(e =>
			e.AdversaryInstanceId == id && e.EffectType == BattleEffectType.Vulnerable))
			return;
		_state.ActiveEffects.Add(new BattleEffect
		{
			EffectType = BattleEffectType.Vulnerable,
			AdversaryInstanceId = id,
			TurnsRemaining = turns,
			Expiry = expiry,
		});
	}

	internal Action? Checkpoint { get; set; }
	/// <summary>
	/// Called with true and the amount for hits on the player Firewall, and with false and the
	/// amount for adversary shields. The amount can be zero.
	/// </summary>
	internal Action<bool, int>? FirewallDamageObserved { get; set; }
	private readonly HashSet<int> _frozenThisEnemyTurn = new();
	/// <summary>
	/// These ids mark the global effects this engine adds for the Segmentation and Confuse
	/// countermeasures, so RefreshCountermeasures removes only its own and leaves the ones from
	/// enemy actions.
	/// </summary>
	private readonly Guid _segmentationSource = Guid.NewGuid();
	private readonly Guid _confuseSource = Guid.NewGuid();
	/// <summary>
	/// Enemies already paid out by ConsumeKillHealing, so each kill pays once for the life of the
	/// engine.
	/// </summary>
	private readonly HashSet<int> _processedKillHealIds = new();
	internal Action<int>? ProgramTargeted { get; set; }
	/// <summary>
	/// RAM instance ids of the copy whose effect is resolving, plus the remote source if there is
	/// one. TriggerPrediction compares predictions against them.
	/// </summary>
	private int[] _executingCopyIds = Array.Empty<int>();
	internal Action<int>? PayloadDetonating { get; set; }
	internal Action<string, int>? EffectResolving { get; set; }
	/// <summary>
	/// Enemies that have already shown ADAPTED during the current resolution. It is cleared at the
	/// start of each resolution.
	/// </summary>
	private readonly HashSet<int> _adaptFeedback = new();

	/// <summary>
	/// Duplicate program ids make ToDictionary throw. ConfuseCopy is subscribed to CopyAdded, so
	/// every copy added to RAM while Confused gets its random cost.
	/// </summary>
	public BattleEngine(List<GameProgram> programs, List<Adversary> adversaries, BattleState initialState, Random? random = null)
	{
		_allPrograms = programs;
		_allAdversaries = adversaries;
		_state = initialState;
		_random = random ?? new Random();
		_programResolver = new EffectiveProgramResolver(
			programs.ToDictionary(p => p.Id),
			initialState.ProgramUpgradeLevels,
			initialState.TemporaryPrograms);
		_state.CurrentHandProgramIds.CopyAdded += ConfuseCopy;
	}

	public BattleState GetCurrentState()
	{
		return _state;
	}

	private bool PlayerIgnoresShields =>
		_state.AlwaysIgnoreShields ||
		_state.ActiveEffects.Any(e => e.EffectType == BattleEffectType.IgnoreShields && !e.AdversaryInstanceId.HasValue);

	/// <summary>
	/// With targetId null only player-level effects match, because a null AdversaryInstanceId
	/// equals only a null target.
	/// </summary>
	public void ExpireEffects(BattleEffectExpiry expiry, int? targetId = null)
	{
		_state.ActiveEffects.RemoveAll(e => e.Expiry == expiry && e.AdversaryInstanceId == targetId);
	}

	/// <summary>
	/// Effects lose one turn and are removed at zero or less. A TurnsRemaining of 2, as set by
	/// StrengthenOthers, lasts through two enemy turn ends.
	/// </summary>
	public void EndEnemyTurnEffects()
	{
		foreach (var effect in _state.ActiveEffects.Where(e => e.Expiry == BattleEffectExpiry.EnemyTurnEnd))
		{
			effect.TurnsRemaining--;
		}
		_state.ActiveEffects.RemoveAll(e => e.Expiry == BattleEffectExpiry.EnemyTurnEnd && e.TurnsRemaining <= 0);
	}

	/// <summary>
	/// Draws one card at a time and moves the whole trash into the deck when the deck runs out. It
	/// stops early when both are empty. For example, count 5 with 2 deck cards and 1 trash card
	/// draws 2, reshuffles, draws 1 and stops at 3.
	/// </summary>
	public void DrawCards(int count)
	{
		for (var i = 0; i < count; i++)
		{
			if (_state.DeckProgramIds.Count == 0)
			{
				// Reshuffle trash back into deck
				if (_state.TrashHeapProgramIds.Count == 0)
					break;
				_state.DeckProgramIds.AddRange(PlanTrashShuffle(
					_state.TrashHeapProgramIds.Copies.ToArray()));
				ClearPlannedTrashShuffle();
				_state.TrashHeapProgramIds.Clear();
				Checkpoint?.Invoke();
			}

			var id = _state.DeckProgramIds[0];
			_state.DeckProgramIds.RemoveAt(0);
			_state.CurrentHandProgramIds.Add(id);
			Checkpoint?.Invoke();
		}
	}

	public GameProgram? GetProgram(string programId)
	{
		return ResolveProgram(programId)?.Definition;
	}

	public int? ExecuteProgram(int instanceId, int? targetAdversaryId = null)
	{
		return ExecuteProgramToDestination(instanceId, targetAdversaryId,
			ProgramExecutionDestination.Trash);
	}

	internal int? ExecuteProgramToDestination(
		int instanceId,
		int? targetAdversaryId = null,
		ProgramExecutionDestination destination = ProgramExecutionDestination.Trash)
	{
		return ExecuteProgramCopy(instanceId, targetAdversaryId, destination);
	}

	/// <summary>
	/// The pipeline behind every direct execution. It returns the Power spent, which is 0 when
	/// free, or null when refused. Refusals include an undefined destination, a copy missing from
	/// RAM, an unresolved program, locked phishing, overclock already active, programs that need a
	/// selection or are DeckDouble, all-power with no Power, and shield-only programs without a
	/// shielded, living, non-isolated target.
	/// </summary>
	private int? ExecuteProgramCopy(
		int instanceId,
		int? targetAdversaryId,
		ProgramExecutionDestination destination,
		bool free = false,
		int? remoteSource = null)
	{
		if (!Enum.IsDefined(destination))
			return null;
		var copy = _state.CurrentHandProgramIds.Find(instanceId);
		if (copy is null)
			return null;
		var programId = copy.ProgramId;
		var program = GetProgram(programId);
		if (program is null || program.Effect == ProgramEffect.StealCredits &&
			_state.PhishingLocked)
		{
			return null;
		}

		if (OverclockerActive(program)
			|| BattleCoordinator.ProgramSelectionZone(program).HasValue
			|| program.Effect == ProgramEffect.DeckDouble)
			return null;
		if (program.AllPowerMultiplier is not null && _state.Power <= 0)
		{
			return null;
		}

		if (program.TargetsShieldsOnly == true && !_state.Adversaries.Any(a =>
			a.InstanceId == targetAdversaryId && a.Health > 0 &&
			!a.IsIsolated && a.Shields > 0))
		{
			return null;
		}

		// For all-power programs EffectiveProgramCost returns the current Power. For example,
		// Power 4 with multiplier 3 gives cost 4 and Damage 12. The with expression builds a
		// changed copy and leaves the stored definition as it was.
		var cost = free ? 0 : EffectiveProgramCost(program, instanceId);
		if (_state.Power < cost)
		{
			return null;
		}

		_state.Power -= cost;

		if (program.AllPowerMultiplier.HasValue)
		{
			program = program with
			{
				Damage = program.AllPowerMultiplier.Value * cost,
			};
		}

		// A temporary Corrupt copy is always exiled, whatever destination was asked for.
		_state.CurrentHandProgramIds.RemoveInstance(instanceId);
		if (program.IsTemporary && program.Effect == ProgramEffect.Corrupt)
			destination = ProgramExecutionDestination.Exile;
		ProgramCopySelection? placedCopy = null;
		if (destination == ProgramExecutionDestination.Trash)
		{
			var trashCopy = _state.TrashHeapProgramIds.AddCopy(programId);
			placedCopy = new ProgramCopySelection(
				_state.ProgramCopyScope,
				ProgramCopyZone.Trash,
				null,
				trashCopy.Handle);
		}
		// LastExecutedCopy is set before the effect resolves, so observers during resolution
		// already see where the copy went.
		LastExecutedCopy = new ProgramExecutionCopy(
			instanceId, programId, destination, placedCopy);
		RegisterExecution();
		// The exiled Corrupt definition is released before its effect. Other exiled programs are
		// released after it, and trashed ones keep their definition because a copy still refers to
		// it.
		if (program.IsTemporary && program.Effect == ProgramEffect.Corrupt)
			ReleaseUnusedTemporaryDefinition(programId);

		Checkpoint?.Invoke();
		ResolveHostileAwareEffect(program, targetAdversaryId, instanceId, false,
			remoteSource);
		if (destination == ProgramExecutionDestination.Exile)
			ReleaseUnusedTemporaryDefinition(programId);
		return cost;
	}

	/// <summary>
	/// StealCredits never damages. It adds NextPhishingPayout to the pending credits, throwing on
	/// overflow, and counts a success. Every other program first puts its Corrupt copies in the
	/// trash and may add a clone, and only then applies its targeting.
	/// </summary>
	private void ApplyProgramEffect(GameProgram program, int? targetAdversaryId)
	{
		if (program.Effect == ProgramEffect.StealCredits)
		{
			if (_state.PhishingLocked)
				return;
			_state.PendingStolenCredits = checked(
				_state.PendingStolenCredits + _state.NextPhishingPayout);
			_state.PhishingSuccesses++;
			Checkpoint?.Invoke();
			return;
		}

		AddCorruptPrograms(program.CorruptCopiesToTrash);
		if (program.Effect == ProgramEffect.DamageAndClone)
		{
			// The clone keeps RunLevelSourceId, or takes killerclone when the original has that
			// id, so the Adapt and overclock checks treat clone and original as one definition.
			var tempId = $"{program.Id}_tmp_{Guid.NewGuid():N}";
			var clone = new GameProgram
			{
				Id = tempId,
				Name = program.Name,
				Rarity = program.Rarity,
				PowerCost = program.PowerCost,
				Damage = program.Damage,
				ShieldAmount = program.ShieldAmount,
				DamagePerTurn = program.DamagePerTurn,
				Duration = program.Duration,
				Effect = program.Effect,
				Targets = program.Targets,
				Description = program.Description,
				TargetsShieldsOnly = program.TargetsShieldsOnly,
				Stackable = program.Stackable,
				RunLevelSourceId = program.RunLevelSourceId
					?? (program.Id == "killerclone" ? program.Id : null),
				IsTemporary = true,
			};
			_state.TemporaryPrograms[tempId] = clone;
			_state.TrashHeapProgramIds.Add(tempId);
			Checkpoint?.Invoke();
		}

		// Any server-side DamageSpread counts, whether it came from Segmentation or from an
		// enemy's DamageSpread action.
		var spreadActive = _state.ActiveGlobalEffects.Any(e =>
			e.EffectType == GlobalEffectType.DamageSpread &&
			e.AppliesTo == PlayerOrServer.Server);

		switch (program.Targets)
		{
			case ProgramTargets.Single:
				// With no target given, the first living, non-isolated enemy is used. The pattern
				// is > 0 means ids of zero or less apply nothing.
				var singleId = targetAdversaryId ??
					_state.Adversaries.FirstOrDefault(a => a.Health > 0 && !a.IsIsolated)?.InstanceId;
				if (singleId is > 0 && (program.Damage is not null ||
					program.Effect is not null || program.DamagePerTurn is not null))
				{
					// Only damaging programs that are not shield-only are spread, and everything
					// else hits the one target in full.
					if (spreadActive && program.Damage is not null &&
						program.TargetsShieldsOnly != true)
						ApplySpreadDamage(program, singleId.Value);
					else
						ApplyDamageToAdversary(singleId.Value, program);
				}
				break;
			case ProgramTargets.SingleRandom:
				var alive = _state.Adversaries.Where(a =>
					a.Health > 0 && !a.IsIsolated).ToList();
				if (alive.Count > 0 && (program.Damage is not null ||
					program.Effect is not null || program.DamagePerTurn is not null))
				{
					var target = alive[_random.Next(alive.Count)];
					if (spreadActive && program.Damage is not null &&
						program.TargetsShieldsOnly != true)
						ApplySpreadDamage(program, target.InstanceId);
					else
						ApplyDamageToAdversary(target.InstanceId, program);
				}
				break;
			// Every adversary is visited, dead and isolated ones included.
			// ApplyDamageToAdversaryObserved skips those unless the program is Isolate. Spread
			// never applies to All.
			case ProgramTargets.All:
				if (program.Damage is not null || program.Effect is not null || program.DamagePerTurn is not null)
				{
					foreach (var adversary in _state.Adversaries)
					{
						ApplyDamageToAdversary(adversary.InstanceId, program);
						Checkpoint?.Invoke();
					}
				}
				break;
			case ProgramTargets.Self:
				// Shield gain is ignored entirely while ForceNoShields is set.
				if (program.ShieldAmount is not null && !_state.ForceNoShields)
				{
					_state.Firewall += program.ShieldAmount.Value;
				}

				if (program.Effect is not null)
				{
					// Strengthen from the overclock source becomes Overclocked with PlayerTurns
					// expiry. The program with id backdoor ends at turn end, and the rest are
					// PhaseTicks and tick down.
					BattleEffectType? playerEffectType = program.Effect switch
					{
						ProgramEffect.Strengthen => (program.RunLevelSourceId
							?? program.Id) == "overclock"
							? BattleEffectType.Overclocked
							: BattleEffectType.Strengthen,
						ProgramEffect.IgnoreShields => BattleEffectType.IgnoreShields,
						_ => null,
					};

					if (playerEffectType.HasValue)
					{
						// A non-stackable effect is not added while a player-level effect of the
						// same type exists. Overclock is also refused while OverclockerActive.
						// Duration falls back from StatusDuration to Duration and then to 1.
						var existingEffect = _state.ActiveEffects.Any(e => e.EffectType == playerEffectType.Value && !e.AdversaryInstanceId.HasValue);
						if (program.Stackable == true || !existingEffect)
						{
							if (!OverclockerActive(program))
								_state.ActiveEffects.Add(new BattleEffect
								{
									EffectType = playerEffectType.Value,
									SourceProgramId = program.RunLevelSourceId
										?? program.Id,
									TurnsRemaining = program.StatusDuration
										?? program.Duration ?? 1,
									Expiry = playerEffectType == BattleEffectType.Overclocked
										? BattleEffectExpiry.PlayerTurns
										: program.Id == "backdoor" ? BattleEffectExpiry.PlayerTurnEnd : BattleEffectExpiry.PhaseTicks,
								});
						}
					}
				}
				break;
		}
	}

	/// <summary>
	/// Strengthen, Weaken and overclock change the total once, and the total is then split over the
	/// living, non-isolated enemies. The first enemies get one extra each from the remainder. For
	/// example, 10 damage over 3 enemies with no modifiers gives 4, 3 and 3. BonusDamage is added
	/// to each share, doubled under overclock, and Vulnerable then doubles that enemy's share.
	/// </summary>
	private void ApplySpreadDamage(GameProgram program, int selectedTargetId)
	{
		var selectedTargetDamaged = false;

		var amount = program.Damage!.Value;
		amount = ModifyOutgoingDamage(
			amount, spread: true,
			overclock: _executionOverclock is not null);
		var aliveEnemies = _state.Adversaries
			.Where(a => a.Health > 0 && !a.IsIsolated).ToList();
		if (aliveEnemies.Count == 0)
			return;
		var ignoresShields = _state.AlwaysIgnoreShields ||
			_state.ActiveEffects.Any(e =>
				e.EffectType == BattleEffectType.IgnoreShields &&
				!e.AdversaryInstanceId.HasValue);
		var split = amount / aliveEnemies.Count;
		var remainder = amount % aliveEnemies.Count;

		for (var i = 0; i < aliveEnemies.Count; i++)
		{
			var adversary = aliveEnemies[i];
			// An enemy blocked by Adapt is skipped, but it still counted in the split, so its
			// share goes to no one.
			if (!AllowProgramEffect(adversary, program)) continue;
			if (adversary.InstanceId == selectedTargetId)
				selectedTargetDamaged = true;
			var beforeHealth = adversary.Health;
			ProgramTargeted?.Invoke(adversary.InstanceId);
			var damage = split
				+ _state.BonusDamage * (_executionOverclock is not null ? 2 : 1) + (i < remainder ? 1 : 0);
			if (_executionOverclock is not null
				&& program.Damage is not null && damage > 0)
				_executionDealtDirectDamage = true;
			var vulnerableStacks = _state.ActiveEffects.Any(e =>
				e.EffectType == BattleEffectType.Vulnerable &&
				e.AdversaryInstanceId == adversary.InstanceId) ? 1 : 0;
			if (vulnerableStacks > 0)
				damage = (int)(damage * Math.Pow(2, vulnerableStacks));

			// IgnoreShields is checked here in the same way as PlayerIgnoresShields. Absorbed
			// damage is reported before the rest reaches Health.
			if (!ignoresShields && adversary.Shields > 0)
			{
				var shieldAbsorbed = Math.Min(adversary.Shields, damage);
				adversary.Shields -= shieldAbsorbed;
				FirewallDamageObserved?.Invoke(false, shieldAbsorbed);
				damage -= shieldAbsorbed;
			}

			adversary.Health -= damage;
			CounterattackAfterHit(adversary, beforeHealth);
			// The kill refund is checked for each enemy in the split and capped at MaxPower.
			if (adversary.Health <= 0 && program.KillPowerRefund is not null)
			{
				var refund = program.KillPowerRefund.Value;
				_state.Power = Math.Min(_state.MaxPower, _state.Power + refund);
			}

			Checkpoint?.Invoke();
			if (program.Damage is not null && program.TargetsShieldsOnly != true)
				DetonatePayloads(adversary);
		}

		// Statuses still affect the explicitly selected adversary.
		if (selectedTargetDamaged)
		{
			var selectedTarget = _state.Adversaries.FirstOrDefault(a => a.InstanceId == selectedTargetId);
			if (selectedTarget is not null)
				ApplyAdversaryStatuses(selectedTarget, program);
		}
	}

	/// <summary>
	/// Sets CurrentDamageAudioSource for the length of one hit and restores the previous value in
	/// finally. A nested payload hit therefore hands the outer source back. The flag is true for
	/// payload hits.
	/// </summary>
	private void ApplyDamageToAdversary(int adversaryId, GameProgram program,
		bool triggerPayloads = true)
	{
		var previous = CurrentDamageAudioSource;
		CurrentDamageAudioSource = new DamageAudioSource(
			program.Id, !triggerPayloads);
		try
		{
			ApplyDamageToAdversaryObserved(
				adversaryId, program, triggerPayloads);
		}
		finally
		{
			CurrentDamageAudioSource = previous;
		}
	}

	internal DamageAudioSource CurrentDamageAudioSource { get; private set; }

	/// <summary>
	/// Dead enemies, and isolated ones unless the program is Isolate, are skipped first. Then come
	/// Adapt, which only direct hits check, Isolate, the ProgramTargeted notice, TrojanPayload
	/// storage, and the damage itself. Adapt runs before the shield math, so shields added by a
	/// prediction already absorb this hit.
	/// </summary>
	private void ApplyDamageToAdversaryObserved(int adversaryId,
		GameProgram program, bool triggerPayloads)
	{
		var adversary = _state.Adversaries.FirstOrDefault(a => a.InstanceId == adversaryId);
		if (adversary is null || adversary.Health <= 0 ||
			(adversary.IsIsolated &&
			program.Effect != ProgramEffect.Isolate))
		{
			return;
		}

		if (triggerPayloads && !AllowProgramEffect(adversary, program))
			return;

		var beforeHealth = adversary.Health;
		if (program.Effect == ProgramEffect.Isolate)
		{
			// Isolation adds up: each Isolate adds Duration, or 2, to the remaining turns, even on
			// an enemy that is already isolated.
			adversary.IsolationTurnsRemaining += program.Duration ?? 2;
			Checkpoint?.Invoke();
			return;
		}
		ProgramTargeted?.Invoke(adversaryId);
		if (program.Effect == ProgramEffect.TrojanPayload)
		{
			// A TrojanPayload program must set PayloadDamage. The value is stored for
			// DetonatePayloads instead of being dealt now.
			adversary.TrojanPayloads.Add(program.PayloadDamage!.Value);
			Checkpoint?.Invoke();
			return;
		}
		// A program without Damage comes out at 0 here, so a status-only program still reaches
		// ApplyAdversaryStatuses. ModifyOutgoingDamage leaves 0 unchanged when not spreading.
		var damage = program.Damage is not null
			? program.Damage.Value + _state.BonusDamage
			: 0;
		damage = ModifyOutgoingDamage(
			damage, overclock: triggerPayloads
				&& _executionOverclock is not null);
		if (triggerPayloads && _executionOverclock is not null && damage > 0)
			_executionDealtDirectDamage = true;
		var vulnerableStacks = _state.ActiveEffects.Any(e =>
			e.EffectType == BattleEffectType.Vulnerable &&
			e.AdversaryInstanceId == adversaryId) ? 1 : 0;
		if (vulnerableStacks > 0 && damage > 0)
			damage = (int)(damage * Math.Pow(2, vulnerableStacks));
		var ignoresShields = _state.AlwaysIgnoreShields ||
			_state.ActiveEffects.Any(e =>
				e.EffectType == BattleEffectType.IgnoreShields &&
				!e.AdversaryInstanceId.HasValue);

		// Shield-only damage hits shields alone, ignores IgnoreShields and discards any excess.
		// For example, 5 shields and 8 damage leave 0 shields, report 5, and pay
		// FirewallBreakPowerRefund because this hit took the shields from above zero to zero.
		if (program.TargetsShieldsOnly == true)
		{
			var shieldsBeforeDamage = adversary.Shields;
			adversary.Shields -= damage;
			if (adversary.Shields < 0)
				adversary.Shields = 0;
			FirewallDamageObserved?.Invoke(false,
				Math.Max(0, shieldsBeforeDamage - adversary.Shields));
			if (shieldsBeforeDamage > 0 && adversary.Shields == 0
				&& program.FirewallBreakPowerRefund is not null)
			{
				var refund = program.FirewallBreakPowerRefund.Value;
				_state.Power = Math.Min(_state.MaxPower,
					_state.Power + refund);
			}
		}
		else
		{
			if (adversary.Shields > 0 && !ignoresShields)
			{
				var shieldAbsorbed = Math.Min(adversary.Shields, damage);
				adversary.Shields -= shieldAbsorbed;
				FirewallDamageObserved?.Invoke(false, shieldAbsorbed);
				damage -= shieldAbsorbed;
			}
			adversary.Health -= damage;
		}

		// Counterattacks react only to direct hits, never to payload detonations.
		if (triggerPayloads)
			CounterattackAfterHit(adversary, beforeHealth);
		if (adversary.Health <= 0 && program.KillPowerRefund is not null)
		{
			var refund = program.KillPowerRefund.Value;
			_state.Power = Math.Min(_state.MaxPower, _state.Power + refund);
		}

		Checkpoint?.Invoke();
		if (triggerPayloads && program.Damage is not null
			&& program.TargetsShieldsOnly != true && program.Effect
			!= ProgramEffect.TrojanPayload)
			DetonatePayloads(adversary);
		// Statuses apply even when the damage was 0. ApplyAdversaryStatuses itself skips enemies
		// that died or are isolated.
		ApplyAdversaryStatuses(adversary, program);
	}

	/// <summary>
	/// Each application adds its own damage-over-time entry, so these stack, and entries from virus
	/// are marked patient zero. Paralyse and BlockPrograms do not refresh an existing effect.
	/// Weaken always adds, so two Weakened quarter that enemy's attacks in EnemyAttackDamage.
	/// </summary>
	private void ApplyAdversaryStatuses(AdversaryBattleState adversary, GameProgram program)
	{
		if (adversary.Health <= 0 || adversary.IsIsolated)
			return;
		var adversaryId = adversary.InstanceId;

		if (program.DamagePerTurn != null && program.Duration != null)
		{
			adversary.DamageOverTimeEffects.Add(new DamageOverTimeEffect
			{
				Damage = program.DamagePerTurn.Value,
				TurnsRemaining = program.Duration.Value,
				SourceProgramId = program.Id,
				IsPatientZero = program.Id == "virus",
			});
		}

		if (program.Effect != null)
		{
			switch (program.Effect)
			{
				case ProgramEffect.Paralyse:
				{
					var existing = _state.ActiveEffects.Any(e => e.EffectType == BattleEffectType.Paralyzed && e.AdversaryInstanceId == adversaryId);
					if (!existing)
					{
						_state.ActiveEffects.Add(new BattleEffect
						{
							EffectType = BattleEffectType.Paralyzed,
							TurnsRemaining = program.StatusDuration
								?? program.Duration ?? 1,
							AdversaryInstanceId = adversaryId,
						});
					}

					break;
				}

				case ProgramEffect.Weaken:
				{
					_state.ActiveEffects.Add(new BattleEffect
					{
						EffectType = BattleEffectType.Weakened,
						TurnsRemaining = program.StatusDuration
							?? program.Duration ?? 1,
						AdversaryInstanceId = adversaryId,
					});

					break;
				}
				case ProgramEffect.Vulnerable:
					// The program with id w0rm always lasts 2 turns and ends at enemy turn end.
					// Other Vulnerable sources are PhaseTicks. Neither refreshes an existing
					// Vulnerable.
					ApplyEnemyVulnerable(adversaryId, program.Id == "w0rm"
						? 2 : program.StatusDuration ?? program.Duration ?? 1,
						program.Id == "w0rm"
							? BattleEffectExpiry.EnemyTurnEnd
							: BattleEffectExpiry.PhaseTicks);
					break;
				case ProgramEffect.BlockPrograms:
				{
					var existing = _state.ActiveEffects.Any(e =>
						e.EffectType == BattleEffectType.Blocked &&
						e.AdversaryInstanceId == adversaryId);
					if (!existing)
					{
						_state.ActiveEffects.Add(new BattleEffect
						{
							EffectType = BattleEffectType.Blocked,
							TurnsRemaining = program.StatusDuration
								?? program.Duration ?? 1,
							AdversaryInstanceId = adversaryId,
						});
					}
					break;
				}
			}
		}
	}

	public void ClearFirewall()
	{
		// The Firewall goes back to StartingFirewall, not to zero, and a NoShields drawback makes
		// that zero.
		_state.Firewall = _state.StartingFirewall;
	}

	public void RefreshPower()
	{
		_state.Power = _state.MaxPower;
	}

	public void TickEffects()
	{
		// The loop runs backward so RemoveAt does not skip the next effect. Effects on frozen
		// enemies are left untouched.
		for (var i = _state.ActiveEffects.Count - 1; i >= 0; i--)
		{
			var enemyId = _state.ActiveEffects[i].AdversaryInstanceId;
			if (enemyId is int id && IsFrozen(id))
				continue;
			// Only PhaseTicks-expiry effects count down here. A TurnsRemaining of 999 or more never
			// expires, and loot uses 999 for that.
			if (_state.ActiveEffects[i].Expiry == BattleEffectExpiry.PhaseTicks &&
				_state.ActiveEffects[i].TurnsRemaining < 999)
			{
				_state.ActiveEffects[i].TurnsRemaining--;
				if (_state.ActiveEffects[i].TurnsRemaining <= 0)
				{
					_state.ActiveEffects.RemoveAt(i);
				}
			}
		}
	}

	/// <summary>
	/// The active global effects are replaced completely by the upcoming ones, which also drops the
	/// countermeasure globals. RefreshCountermeasures then adds those back, and only after that
	/// does ConfuseRam roll costs, so Confuse must already be active at that point.
	/// </summary>
	public void ActivateUpcomingEffects()
	{
		_state.ActiveEffects.AddRange(_state.UpcomingEffects);
		_state.UpcomingEffects.Clear();
		_state.ActiveGlobalEffects.Clear();
		_state.ActiveGlobalEffects.AddRange(_state.UpcomingGlobalEffects);
		_state.UpcomingGlobalEffects.Clear();
		RefreshCountermeasures();
		ConfuseRam();
	}

	/// <summary>
	/// Isolated enemies keep their shields, and so do enemies whose template sets ShieldRefresh. An
	/// enemy whose template is missing has its shields cleared.
	/// </summary>
	public void ClearAdversaryShields()
	{
		foreach (var adversary in _state.Adversaries)
		{
			if (adversary.IsIsolated)
				continue;
			var template = _allAdversaries.FirstOrDefault(a => a.Id == adversary.TemplateId);
			if (template?.ShieldRefresh != true)
				adversary.Shields = 0;
		}
	}

	/// <summary>
	/// Callers limit shieldDamage to the current Firewall before calling. Integrity changes go
	/// through SetIntegrity.
	/// </summary>
	private void ApplyAttackDamageToPlayer(int healthDamage, int shieldDamage)
	{
		_state.Firewall -= shieldDamage;
		FirewallDamageObserved?.Invoke(true, shieldDamage);
		_state.SetIntegrity(_state.Integrity - healthDamage);
	}

	public bool IsPlayerDead()
	{
		return _state.Integrity <= 0;
	}

	public bool AllAdversariesDead()
	{
		return _state.Adversaries.All(a => a.Health <= 0);
	}

	public void PurgeClones()
	{
		// Remove all temporary program IDs from deck, trash, and RAM
		foreach (var id in _state.TemporaryPrograms.Keys)
		{
			_state.DeckProgramIds.RemoveAll(x => x == id);
			_state.TrashHeapProgramIds.RemoveAll(x => x == id);
			_state.CurrentHandProgramIds.RemoveAll(x => x == id);
		}
		// Definitions are cleared only after all copies are gone, so no zone is left naming a
		// missing definition.
		_state.TemporaryPrograms.Clear();
	}

	public void RemoveDeadAdversaries()
	{
		var deadIds = _state.Adversaries.Where(a => a.Health <= 0)
			.Select(a => a.InstanceId)
			.ToHashSet();
		// Effects on dead enemies are removed before the enemies themselves, which leaves no
		// orphan effects behind.
		_state.ActiveEffects.RemoveAll(e => e.AdversaryInstanceId.HasValue && deadIds.Contains(e.AdversaryInstanceId.Value));
		foreach (var id in deadIds)
		{
			_state.RemoveAdversary(id);
		}
	}

	/// <summary>
	/// Splits a raw amount in the same way as ApplySpreadDamage but without Strengthen, Weaken,
	/// BonusDamage, Vulnerable, Adapt, payloads or kill refunds. For example, 7 over 2 enemies
	/// gives 4 and 3.
	/// </summary>
	public void ApplySpreadDamageAmount(int amount)
	{
		var aliveEnemies = _state.Adversaries.Where(a => a.Health > 0 && !a.IsIsolated).ToList();
		if (aliveEnemies.Count == 0)
			return;

		var ignoresShields = PlayerIgnoresShields;

		var split = amount / aliveEnemies.Count;
		var remainder = amount % aliveEnemies.Count;

		for (var i = 0; i < aliveEnemies.Count; i++)
		{
			var enemy = aliveEnemies[i];
			var damage = split + (i < remainder ? 1 : 0);
			if (!ignoresShields && enemy.Shields > 0)
			{
				var shieldAbsorbed = Math.Min(enemy.Shields, damage);
				enemy.Shields -= shieldAbsorbed;
				FirewallDamageObserved?.Invoke(false, shieldAbsorbed);
				damage -= shieldAbsorbed;
			}
			var before = enemy.Health;
			enemy.Health -= damage;
			CounterattackAfterHit(enemy, before);
		}
	}

	public void ApplyDamageToEachEnemy(int amount)
	{
		var ignoresShields = PlayerIgnoresShields;

		foreach (var enemy in _state.Adversaries.Where(a => a.Health > 0 && !a.IsIsolated))
		{
			var damage = amount;
			if (!ignoresShields && enemy.Shields > 0)
			{
				var shieldAbsorbed = Math.Min(enemy.Shields, damage);
				enemy.Shields -= shieldAbsorbed;
				FirewallDamageObserved?.Invoke(false, shieldAbsorbed);
				damage -= shieldAbsorbed;
			}
			var before = enemy.Health;
			enemy.Health -= damage;
			CounterattackAfterHit(enemy, before);
		}
	}

	/// <summary>
	/// A null id targets the first living, non-isolated enemy. An id that is dead, isolated or
	/// missing does nothing.
	/// </summary>
	public void ApplyDamageToEnemy(int amount, int? adversaryInstanceId)
	{
		var target = adversaryInstanceId is null
			? _state.Adversaries.FirstOrDefault(a => a.Health > 0 && !a.IsIsolated)
			: _state.Adversaries.FirstOrDefault(a => a.InstanceId == adversaryInstanceId.Value && a.Health > 0 && !a.IsIsolated);
		if (target is null)
			return;

		var ignoresShields = PlayerIgnoresShields;

		var damage = amount;
		if (!ignoresShields && target.Shields > 0)
		{
			var shieldAbsorbed = Math.Min(target.Shields, damage);
			target.Shields -= shieldAbsorbed;
			FirewallDamageObserved?.Invoke(false, shieldAbsorbed);
			damage -= shieldAbsorbed;
		}
		var before = target.Health;
		target.Health -= damage;
		CounterattackAfterHit(target, before);
	}

	/// <summary>
	/// Every dead enemy not yet paid adds HealOnKill and ShieldOnKill once. For example, HealOnKill
	/// 3 with two new kills heals 6, capped at playerMaxHealth. The returned value is before that
	/// cap.
	/// </summary>
	public int ConsumeKillHealing(int playerMaxHealth)
	{
		if (_state.HealOnKill <= 0 && _state.ShieldOnKill <= 0)
			return 0;

		var healed = 0;
		var shielded = 0;
		foreach (var adversary in _state.Adversaries)
		{
			if (adversary.Health <= 0 && _processedKillHealIds.Add(adversary.InstanceId))
			{
				healed += _state.HealOnKill;
				shielded += _state.ShieldOnKill;
			}
		}

		if (healed > 0)
			_state.SetIntegrity(Math.Min(_state.Integrity + healed, playerMaxHealth));
		if (shielded > 0 && !_state.ForceNoShields)
			_state.Firewall += shielded;
		return healed;
	}

	/// <summary>
	/// Collapses the remaining enemies only when every one still alive is spawned, not isolated,
	/// and built from a Drone template. First throws if a template is missing. It returns true
	/// after setting Health to 0.
	/// </summary>
	public bool SelfDestructRemainingSpawnedDrones()
	{
		var remaining = _state.Adversaries.Where(a => a.Health > 0).ToArray();
		if (remaining.Length == 0 || remaining.Any(a => a.IsIsolated || !a.IsSpawned
			|| _allAdversaries.First(t => t.Id == a.TemplateId).Type != AdversaryType.Drone))
			return false;

		foreach (var drone in remaining)
		{
			drone.OrphanCollapsed = true;
			drone.Health = 0;
		}
		return true;
	}

	public void ShuffleDeck()
	{
		var shuffled = _state.DeckProgramIds.OrderBy(_ => _random.Next()).ToArray();
		_state.DeckProgramIds.Clear();
		_state.DeckProgramIds.AddRange(shuffled);
	}

	/// <summary>
	/// The order is fixed: reset the rate limit and Confuse costs, activate upcoming effects, reset
	/// the Firewall, tick effects, and take self-damage. If the player is dead the method stops
	/// there, with no Power refresh and no draw. Otherwise it refreshes Power, discards RAM, draws
	/// HandSize cards and picks predictions from the new hand.
	/// </summary>
	public void BeginPlayerTurn()
	{
		_state.RateLimitExecutions = 0;
		_state.ConfusedCosts.Clear();
		ActivateUpcomingEffects();
		Checkpoint?.Invoke();
		ClearFirewall();
		Checkpoint?.Invoke();
		TickEffects();
		Checkpoint?.Invoke();
		if (_state.SelfDamagePerTurn > 0)
			_state.SetIntegrity(_state.Integrity - _state.SelfDamagePerTurn);
		Checkpoint?.Invoke();
		if (IsPlayerDead())
			return;
		RefreshPower();
		// Without any retained copy the whole of RAM goes to the trash. Otherwise only the copies
		// that are not retained leave, and retained ones stay in RAM.
		if (!_state.CurrentHandProgramIds.Slots.Any(p => p?.Retained == true))
		{
			_state.TrashHeapProgramIds.AddRange(_state.CurrentHandProgramIds);
			_state.CurrentHandProgramIds.Clear();
		}
		else
		{
			foreach (var copy in _state.CurrentHandProgramIds.Slots
				.Where(p => p is not null && !p.Retained).ToArray())
			{
				_state.TrashHeapProgramIds.Add(copy.ProgramId);
				_state.CurrentHandProgramIds.RemoveInstance(copy.InstanceId);
			}
		}
		Checkpoint?.Invoke();
		DrawCards(_state.HandSize);
		BeginHostilePlayerTurn();
	}

	/// <summary>
	/// A null result means ApplyLoot may run the item. Any reason makes ApplyLoot throw
	/// InvalidOperationException.
	/// </summary>
	public static string? UnsupportedLootReason(LootItem loot)
	{
		if (loot.Duration == LootDuration.Always)
			return "Permanent loot is applied at battle initialization.";
		if (loot.Benefits?.UnimplementedFields?.Count > 0)
			return "Loot contains unresolved effect fields.";
		if (loot.Benefits?.Health is not null
			|| loot.Drawbacks?.Health is not null
			|| loot.Benefits?.Program is not null)
			return "Maximum-Integrity and program-choice loot require unresolved acquisition rules.";
		if (loot.Benefits?.HealOnKill is not null
			|| loot.Benefits?.ShieldOnKill is not null
			|| loot.Benefits?.BonusDamage is not null
			|| loot.Drawbacks?.EnemiesAlwaysDamageBoost is not null)
			return "This modifier is currently supported only on permanent loot.";
		return null;
	}

	/// <summary>
	/// Benefits are applied in a fixed order, followed by drawbacks and enemy statuses. Power is
	/// capped at MaxPower, and shields are skipped under ForceNoShields. Damage applies only with
	/// AllEnemies or SingleEnemy targets, and RedrawHand trashes all of RAM, retained copies
	/// included, before drawing HandSize.
	/// </summary>
	public void ApplyLoot(LootItem loot, int? targetId)
	{
		var unsupportedReason = UnsupportedLootReason(loot);
		if (unsupportedReason is not null)
			throw new InvalidOperationException(unsupportedReason);
		var b = loot.Benefits;
		var drawback = loot.Drawbacks;
		if (b?.Healing is { } healAmount)
			_state.SetIntegrity(_state.Integrity + healAmount);
		Checkpoint?.Invoke();
		if (b?.Power is { } powerAmount)
			_state.Power = Math.Min(_state.Power + powerAmount, _state.MaxPower);
		Checkpoint?.Invoke();
		if (b?.Shield is { } shieldAmount && !_state.ForceNoShields)
			_state.Firewall += shieldAmount;
		Checkpoint?.Invoke();
		if (b?.DrawCards is { } cardCount)
			DrawCards(cardCount);
		if (b?.Damage is { } damageAmount)
		{
			if (loot.Targets == LootTargets.AllEnemies)
				ApplyDamageToEachEnemy(damageAmount);
			else if (loot.Targets == LootTargets.SingleEnemy)
				ApplyDamageToEnemy(damageAmount, targetId);
			Checkpoint?.Invoke();
		}
		if (b?.RedrawHand == true)
		{
			_state.TrashHeapProgramIds.AddRange(_state.CurrentHandProgramIds);
			_state.CurrentHandProgramIds.Clear();
			Checkpoint?.Invoke();
			DrawCards(_state.HandSize);
		}
		if (b?.Strengthen == true)
		{
			// The current-turn variant adds one Strengthen ending at player turn end, unless one
			// exists. The other variant always adds a Strengthen with TurnsRemaining 999, so these
			// stack.
			if (b.StrengthenDuration
				== LootStrengthenDuration.CurrentPlayerTurn)
			{
				if (!_state.ActiveEffects.Any(e =>
					!e.AdversaryInstanceId.HasValue
					&& e.EffectType == BattleEffectType.Strengthen
					&& e.Expiry == BattleEffectExpiry.PlayerTurnEnd))
					_state.ActiveEffects.Add(new BattleEffect
					{
						EffectType = BattleEffectType.Strengthen,
						Expiry = BattleEffectExpiry.PlayerTurnEnd,
					});
			}
			else
				_state.ActiveEffects.Add(new BattleEffect { EffectType = BattleEffectType.Strengthen, TurnsRemaining = 999 });
		}
		// The flag makes EndPlayerTurnEffects call ApplyPlayerWeakened again, and that call adds
		// nothing while a Weakened is already pending or active.
		if (b?.WeakenNextPlayerTurn == true)
		{
			_state.AdrenalineWeakenAtTurnEnd = true;
			ApplyPlayerWeakened();
		}
		if (b?.IgnoreShields == true)
		{
			var expiry = b.IgnoreShieldsDuration == LootBypassDuration.CurrentPlayerTurn
				? BattleEffectExpiry.PlayerTurnEnd : BattleEffectExpiry.PhaseTicks;
			// A bypass that ends at turn end is not added twice. A battle bypass is skipped only
			// when a 999-turn PhaseTicks bypass already exists.
			if (!_state.ActiveEffects.Any(e => !e.AdversaryInstanceId.HasValue && e.EffectType == BattleEffectType.IgnoreShields && e.Expiry == expiry
				&& (expiry != BattleEffectExpiry.PhaseTicks || e.TurnsRemaining >= 999)))
				_state.ActiveEffects.Add(new BattleEffect { EffectType = BattleEffectType.IgnoreShields, TurnsRemaining = expiry == BattleEffectExpiry.PlayerTurnEnd ? 1 : 999, Expiry = expiry });
		}
		Checkpoint?.Invoke();
		if (drawback?.NoShields == true)
		{
			_state.Firewall = 0;
			_state.StartingFirewall = 0;
			_state.ForceNoShields = true;
		}
		if (drawback?.EnemiesIgnorePlayerShields == true)
			_state.EnemiesIgnorePlayerShields = true;
		// HandSize never drops below 1. For example, a hand size of 2 with a penalty of -3 becomes
		// 1.
		if (b?.HandSize is { } handSizeBonus)
			_state.HandSize = Math.Max(1, _state.HandSize + handSizeBonus);
		if (drawback?.HandSize is { } handSizePenalty)
			_state.HandSize = Math.Max(1, _state.HandSize + handSizePenalty);
		if (drawback?.DamagePerTurn is { } damagePerTurn)
			_state.SelfDamagePerTurn += damagePerTurn;
		if (b?.Weaken == true || b?.Paralyse == true || b?.Vulnerable == true)
		{
			// Weaken adds a 3-turn Weakened each time, and these stack. Paralyse adds 2 turns only
			// if the enemy is not already paralyzed. Vulnerable lasts until the target's next
			// action, through ApplyEnemyVulnerable.
			foreach (var enemy in _state.Adversaries.Where(a => a.Health > 0 && !a.IsIsolated && (loot.Targets == LootTargets.AllEnemies || a.InstanceId == targetId)))
			{
				if (b.Weaken == true)
					_state.ActiveEffects.Add(new BattleEffect { EffectType = BattleEffectType.Weakened, TurnsRemaining = 3, AdversaryInstanceId = enemy.InstanceId });
				if (b.Paralyse == true && !_state.ActiveEffects.Any(e => e.EffectType == BattleEffectType.Paralyzed && e.AdversaryInstanceId == enemy.InstanceId))
					_state.ActiveEffects.Add(new BattleEffect { EffectType = BattleEffectType.Paralyzed, TurnsRemaining = 2, AdversaryInstanceId = enemy.InstanceId });
				if (b.Vulnerable == true)
					ApplyEnemyVulnerable(enemy.InstanceId, 1,
						BattleEffectExpiry.TargetActionEnd);
			}
		}
	}

	/// <summary>
	/// Predicts whether ApplyLoot would change anything. fragmented_memory is judged only on Power
	/// below the maximum or a hand-size penalty while the hand is above 1. Any drawback,
	/// Strengthen, WeakenNextPlayerTurn, unimplemented field or negative value counts as a change,
	/// and the remaining benefits are checked against the current state.
	/// </summary>
	public bool CanLootChangeState(LootItem loot, int? targetId)
	{
		var benefits = loot.Benefits;
		if (loot.Id == "fragmented_memory")
			return benefits?.Power is > 0 && _state.Power < _state.MaxPower
				|| loot.Drawbacks?.HandSize is < 0 && _state.HandSize > 1;
		if (loot.Drawbacks is not null
			|| benefits?.WeakenNextPlayerTurn == true
			|| benefits?.Strengthen == true
			|| benefits?.UnimplementedFields?.Count > 0)
			return true;
		if (benefits is null)
			return false;
		if (benefits.Healing is < 0
			|| benefits.Power is < 0
			|| benefits.Shield is < 0
			|| benefits.Damage is < 0
			|| benefits.HandSize is < 0)
			return true;
		if (benefits.Healing is > 0 && _state.Integrity < _state.MaxIntegrity)
			return true;
		if (benefits.Power is > 0 && _state.Power < _state.MaxPower)
			return true;
		if (benefits.Shield is > 0 && !_state.ForceNoShields)
			return true;
		if (benefits.Credits is not (null or 0)
			|| benefits.HandSize is > 0)
			return true;
		if (benefits.DrawCards is > 0 && (_state.DeckProgramIds.Count > 0
			|| _state.TrashHeapProgramIds.Count > 0))
			return true;
		if (benefits.RedrawHand == true && (_state.CurrentHandProgramIds.Count > 0
			|| _state.DeckProgramIds.Count > 0
			|| _state.TrashHeapProgramIds.Count > 0))
			return true;
		// A bypass counts only if shields are not always ignored and no battle-long bypass exists.
		// A current-turn bypass also needs no bypass of any kind to be active.
		if (benefits.IgnoreShields == true
			&& !_state.AlwaysIgnoreShields
			&& !_state.ActiveEffects.Any(e =>
				!e.AdversaryInstanceId.HasValue
				&& e.EffectType == BattleEffectType.IgnoreShields
				&& e.Expiry == BattleEffectExpiry.PhaseTicks
				&& e.TurnsRemaining >= 999)
			&& (benefits.IgnoreShieldsDuration == LootBypassDuration.Battle
				|| !_state.ActiveEffects.Any(e =>
					!e.AdversaryInstanceId.HasValue
					&& e.EffectType == BattleEffectType.IgnoreShields)))
			return true;
		// Damage and Weaken count for any eligible target. Paralyse and Vulnerable count only for
		// a target that lacks that status.
		if (_state.Adversaries.Where(a => a.Health > 0 && !a.IsIsolated
				&& (loot.Targets == LootTargets.AllEnemies || a.InstanceId == targetId))
			.Any(enemy => benefits.Damage is > 0 || benefits.Weaken == true
				|| (benefits.Paralyse == true && !_state.ActiveEffects.Any(e =>
					e.EffectType == BattleEffectType.Paralyzed
					&& e.AdversaryInstanceId == enemy.InstanceId))
				|| (benefits.Vulnerable == true && !_state.ActiveEffects.Any(e =>
					e.EffectType == BattleEffectType.Vulnerable
					&& e.AdversaryInstanceId == enemy.InstanceId))))
			return true;
		return false;
	}

	public ProgramExecutionCopy? LastExecutedCopy { get; private set; }

	/// <summary>
	/// Copies move only during the player turn, while Integrity is above 0 and the player is not
	/// paralyzed.
	/// </summary>
	private bool CanMoveProgramCopies =>
		_state.Phase == BattlePhase.PlayerTurn
		&& _state.Integrity > 0
		&& !_state.ActiveEffects.Any(e =>
			!e.AdversaryInstanceId.HasValue
			&& e.EffectType == BattleEffectType.Paralyzed);

	public EffectiveProgram? ResolveProgram(string id) => _programResolver.Resolve(id);

	public IReadOnlyList<ProgramCopyOption> QueryProgramCopies(
		ProgramCopyZone zone,
		ProgramCopySelection? excludedSource = null)
	{
		IEnumerable<ProgramCopySelection> selections = zone switch
		{
			ProgramCopyZone.Ram =>
				_state.CurrentHandProgramIds.Slots
					.Where(p => p is not null)
					.Select(p => new ProgramCopySelection(
						_state.ProgramCopyScope,
						zone,
						p!.InstanceId,
						null)),
			ProgramCopyZone.Trash =>
				_state.TrashHeapProgramIds.Copies
					.Select(p => new ProgramCopySelection(
						_state.ProgramCopyScope,
						zone,
						null,
						p.Handle)),
			_ => Array.Empty<ProgramCopySelection>(),
		};
		var results = new List<ProgramCopyOption>();
		foreach (var selection in selections)
			if (ValidateProgramCopy(selection, excludedSource) is { } option)
				results.Add(option);
		return results.AsReadOnly();
	}

	/// <summary>
	/// Rejects finished battles, selections from another ProgramCopyScope, and the excluded source.
	/// A RAM selection must have an instance id and no trash handle, and a trash selection the
	/// reverse. Otherwise the copy must exist and its program must resolve.
	/// </summary>
	public ProgramCopyOption? ValidateProgramCopy(
		ProgramCopySelection selection,
		ProgramCopySelection? excludedSource = null)
	{
		if (_state.Phase == BattlePhase.Finished
			|| selection.Scope != _state.ProgramCopyScope
			|| selection == excludedSource)
			return null;
		var id = selection.Zone switch
		{
			ProgramCopyZone.Ram when selection.TrashHandle is null
				&& selection.RamInstanceId is { } ramId =>
				_state.CurrentHandProgramIds.Find(ramId)?.ProgramId,
			ProgramCopyZone.Trash when selection.RamInstanceId is null
				&& selection.TrashHandle is { } trashHandle =>
				_state.TrashHeapProgramIds.Find(trashHandle)?.ProgramId,
			_ => null,
		};
		var program = id is null ? null : ResolveProgram(id);
		return program is null ? null : new ProgramCopyOption(selection, program);
	}

	public ProgramCopyResult RetainProgramCopy(
		ProgramCopySelection selection,
		ProgramCopySelection? excludedSource = null)
	{
		var option = ValidateProgramCopy(selection, excludedSource);
		if (!CanMoveProgramCopies || option is null ||
			selection.Zone != ProgramCopyZone.Ram)
			return new ProgramCopyResult(false,
				"Invalid RAM copy or phase.");
		// BeginPlayerTurn keeps retained copies in RAM instead of trashing them.
		_state.CurrentHandProgramIds.SetRetained(
			selection.RamInstanceId!.Value, true);
		Checkpoint?.Invoke();
		return new ProgramCopyResult(true, null,
			new ProgramCopyOutcome(option.Program.Definition.Id, selection,
				null, null, true));
	}

	public ProgramCopyResult RecycleTrashToTopDeck(
		ProgramCopySelection selection,
		ProgramCopySelection? excludedSource = null) =>
		MoveTrashCopy(selection, ProgramMoveDestination.TopDeck, excludedSource);

	public ProgramCopyResult RecycleTrashToRam(
		ProgramCopySelection selection,
		ProgramCopySelection? excludedSource = null) =>
		MoveTrashCopy(selection, ProgramMoveDestination.Ram, excludedSource);

	public ProgramCopyResult ExileTrashCopy(
		ProgramCopySelection selection,
		ProgramCopySelection? excludedSource = null) =>
		MoveTrashCopy(selection, ProgramMoveDestination.Exile, excludedSource);

	/// <summary>
	/// Validates the selection, checks that RAM can take a new instance id when moving to RAM, and
	/// removes the trash copy. It then inserts the copy at the top of the deck, adds a new RAM copy
	/// whose id is returned, or exiles it and releases an unused temporary definition.
	/// </summary>
	private ProgramCopyResult MoveTrashCopy(
		ProgramCopySelection selection,
		ProgramMoveDestination destination,
		ProgramCopySelection? excludedSource)
	{
		var option = ValidateProgramCopy(selection, excludedSource);
		if (!CanMoveProgramCopies || option is null
			|| selection.Zone != ProgramCopyZone.Trash)
			return new ProgramCopyResult(false,
				"Invalid or stale Trash copy, excluded source, or phase.");
		if (destination == ProgramMoveDestination.Ram
			&& !_state.CurrentHandProgramIds.CanAllocate)
			return new ProgramCopyResult(false,
				"RAM instance identity exhausted.");
		var id = option.Program.Definition.Id;
		_state.TrashHeapProgramIds.RemoveCopy(selection.TrashHandle!.Value);
		int? resultingId = null;
		if (destination == ProgramMoveDestination.TopDeck)
			_state.DeckProgramIds.Insert(0, id);
		else if (destination == ProgramMoveDestination.Ram)
			resultingId = _state.CurrentHandProgramIds.Add(id).InstanceId;
		else
			ReleaseUnusedTemporaryDefinition(id);
		Checkpoint?.Invoke();
		return new ProgramCopyResult(true, null,
			new ProgramCopyOutcome(id, selection, destination, resultingId,
				false));
	}

	/// <summary>
	/// A permanent id is not in TemporaryPrograms, so Remove leaves it alone.
	/// </summary>
	private void ReleaseUnusedTemporaryDefinition(string id)
	{
		if (!_state.DeckProgramIds.Contains(id)
			&& !_state.TrashHeapProgramIds.Contains(id)
			&& !_state.CurrentHandProgramIds.Contains(id))
			_state.TemporaryPrograms.Remove(id);
	}

	/// <summary>
	/// Drops Overclocked effects, retention marks, the last executed copy, the planned shuffle and
	/// all pending payloads together.
	/// </summary>
	internal void ClearProgramCopyState()
	{
		_state.ActiveEffects.RemoveAll(e =>
			e.EffectType == BattleEffectType.Overclocked);
		_state.CurrentHandProgramIds.ClearRetention();
		LastExecutedCopy = null;
		ClearPlannedTrashShuffle();
		foreach (var adversary in _state.Adversaries)
			adversary.TrojanPayloads.Clear();
	}

	/// <summary>
	/// Active and upcoming effects are both checked, so Weakened never doubles. The effect goes
	/// into UpcomingEffects, takes effect at the next BeginPlayerTurn, and ends with that turn.
	/// </summary>
	public void ApplyPlayerWeakened()
	{
		var existing = _state.ActiveEffects.Concat(_state.UpcomingEffects)
			.Any(effect => !effect.AdversaryInstanceId.HasValue
				&& effect.EffectType == BattleEffectType.Weakened);
		if (!existing)
			_state.UpcomingEffects.Add(new BattleEffect
			{
				EffectType = BattleEffectType.Weakened,
				Expiry = BattleEffectExpiry.PlayerTurnEnd,
			});
	}

	public void EndPlayerTurnEffects()
	{
		ExpireEffects(BattleEffectExpiry.PlayerTurnEnd);
		if (_state.AdrenalineWeakenAtTurnEnd)
		{
			_state.AdrenalineWeakenAtTurnEnd = false;
			ApplyPlayerWeakened();
		}
	}


	internal bool Confused => _state.ActiveGlobalEffects.Any(e =>
		e.EffectType == GlobalEffectType.Confuse
		&& e.AppliesTo == PlayerOrServer.Player);

	/// <summary>
	/// Clears predictions held by dead or isolated enemies and recomputes each countermeasure from
	/// the living, non-isolated enemies' templates. It adds or removes only the global effects it
	/// owns and resets Trace when tracing stops. Cost and execution paths call it first, so a kill
	/// switches a countermeasure off at once.
	/// </summary>
	internal void RefreshCountermeasures()
	{
		foreach (var enemy in _state.Adversaries.Where(enemy =>
			enemy.Health <= 0 || enemy.IsIsolated))
			enemy.PredictedCopyId = null;

		bool Has(CountermeasureType type) => _state.Adversaries.Any(a =>
			a.Health > 0 && !a.IsIsolated
			&& _allAdversaries.FirstOrDefault(t => t.Id == a.TemplateId)?.Countermeasure == type);

		_state.RateLimitActive = Has(CountermeasureType.RateLimit);
		var confuse = Has(CountermeasureType.Confuse);
		_state.ActiveGlobalEffects.RemoveAll(e =>
			e.OwnerId == _confuseSource && !confuse);
		if (confuse && !_state.ActiveGlobalEffects.Any(e =>
			e.OwnerId == _confuseSource))
			_state.ActiveGlobalEffects.Add(new GlobalEffect
			{
				EffectType = GlobalEffectType.Confuse,
				AppliesTo = PlayerOrServer.Player,
				OwnerId = _confuseSource,
			});
		_state.TraceActive = Has(CountermeasureType.Trace);
		if (!_state.TraceActive)
			_state.Trace = 0;
		_state.Segmented = Has(CountermeasureType.Segmentation);
		_state.ActiveGlobalEffects.RemoveAll(e =>
			e.OwnerId == _segmentationSource && !_state.Segmented);
		if (_state.Segmented && !_state.ActiveGlobalEffects.Any(e =>
			e.OwnerId == _segmentationSource))
			_state.ActiveGlobalEffects.Add(new GlobalEffect
			{
				EffectType = GlobalEffectType.DamageSpread,
				AppliesTo = PlayerOrServer.Server,
				OwnerId = _segmentationSource,
			});
	}

	/// <summary>
	/// Rolls a cost of 0 to 3 once for each RAM instance while Confused. All-power programs are
	/// exempt.
	/// </summary>
	private void ConfuseCopy(RamProgram copy)
	{
		if (!Confused)
			return;
		var program = GetProgram(copy.ProgramId);
		if (program is not null && program.AllPowerMultiplier is null
			&& !_state.ConfusedCosts.ContainsKey(copy.InstanceId))
			_state.ConfusedCosts[copy.InstanceId] = _random.Next(4);
	}

	private void ConfuseRam()
	{
		foreach (var copy in _state.CurrentHandProgramIds.Slots
			.Where(c => c is not null))
			ConfuseCopy(copy!);
	}
	/// <summary>
	/// An all-power program costs all current Power. Otherwise the cost is the rolled Confuse cost
	/// if there is one, else PowerCost, plus 1 once the rate limit has already counted 3
	/// executions. For example, PowerCost 2 after 3 executions costs 3.
	/// </summary>
	internal int EffectiveProgramCost(GameProgram program, int instanceId)
	{
		RefreshCountermeasures();
		if (program.AllPowerMultiplier is not null) return _state.Power;
		var baseCost = Confused && _state.ConfusedCosts.TryGetValue(instanceId,
			out var cost) ? cost : program.PowerCost;
		return baseCost + (_state.RateLimitActive
			&& _state.RateLimitExecutions >= 3 ? 1 : 0);
	}
	/// <summary>
	/// Every third execution under Trace resets the counter and makes the player Vulnerable. For
	/// example, Trace 2 goes to 3, then back to 0, and applies Vulnerable.
	/// </summary>
	private void RegisterExecution()
	{
		RefreshCountermeasures();
		if (_state.RateLimitActive) _state.RateLimitExecutions++;
		if (!_state.TraceActive) return;
		var traceCount = ++_state.Trace;
		if (traceCount < 3) return;
		_state.Trace = 0;
		ApplyPlayerVulnerable();
	}

	/// <summary>
	/// Only one player Vulnerable exists at a time. It doubles the next enemy attack, and attack
	/// paths remove it afterwards.
	/// </summary>
	private void ApplyPlayerVulnerable()
	{
		var existing = _state.ActiveEffects.Any(e =>
			!e.AdversaryInstanceId.HasValue
			&& e.EffectType == BattleEffectType.Vulnerable);
		if (!existing)
			_state.ActiveEffects.Add(new BattleEffect
			{
				EffectType = BattleEffectType.Vulnerable,
				Expiry = BattleEffectExpiry.NextAttackEnd,
			});
	}

	internal void EndCountermeasureTurn()
	{
		foreach (var enemy in _state.Adversaries) enemy.PredictedCopyId = null;
		_state.ConfusedCosts.Clear();
		_state.ActiveGlobalEffects.RemoveAll(e =>
			e.EffectType == GlobalEffectType.Confuse && e.AppliesTo == PlayerOrServer.Player);
	}

	/// <summary>
	/// Each player Strengthen, AlwaysDamageBoost and overclock doubles the damage. Any player
	/// Weakened halves it once, rounding down. For example, 5 with one Strengthen and Weakened
	/// becomes 10 and then 5. Values of zero or less are left alone unless spreading.
	/// </summary>
	private int ModifyOutgoingDamage(int damage, bool spread = false, bool overclock = false)
	{
		var boosts = (_state.AlwaysDamageBoost ? 1 : 0)
			+ _state.ActiveEffects.Count(e => e.EffectType == BattleEffectType.Strengthen && !e.AdversaryInstanceId.HasValue);
		if (overclock) boosts++;
		if (boosts > 0 && (spread || damage > 0)) damage = (int)(damage * Math.Pow(2, boosts));

		var weakens = _state.ActiveEffects.Any(e =>
			e.EffectType == BattleEffectType.Weakened && !e.AdversaryInstanceId.HasValue) ? 1 : 0;
		if (weakens > 0 && (spread || damage > 0))
			damage = (int)Math.Floor(damage * Math.Pow(0.5, weakens));

		return damage;
	}

	/// <summary>
	/// Shields and enemy Vulnerable are left out. A spread preview gives the total over all
	/// enemies: for example, raw 10, bonus 1 and 3 living enemies give 10 + 3 = 13. Any Overclocked
	/// effect counts as overclock.
	/// </summary>
	public ProgramDamagePreview? PreviewProgramDamage(string id)
	{
		var program = GetProgram(id);
		if (program is null || (program.Damage is null && program.AllPowerMultiplier is null) ||
			program.Effect == ProgramEffect.TrojanPayload) return null;
		var rawDamage = program.AllPowerMultiplier is { } multiplier ? multiplier * _state.Power : program.Damage!.Value;
		var spreadPreview = program.Targets != ProgramTargets.All &&
			program.TargetsShieldsOnly != true &&
			_state.ActiveGlobalEffects.Any(e => e.EffectType == GlobalEffectType.DamageSpread &&
				e.AppliesTo == PlayerOrServer.Server);
		var overclockPreview = _state.ActiveEffects.Any(e => e.EffectType == BattleEffectType.Overclocked);
		return new ProgramDamagePreview(
			spreadPreview
				? ModifyOutgoingDamage(rawDamage, spread: true,
					overclock: overclockPreview)
					+ _state.BonusDamage
						* (overclockPreview ? 2 : 1)
					* _state.Adversaries.Count(a =>
						a.Health > 0 && !a.IsIsolated)
				: ModifyOutgoingDamage(rawDamage + _state.BonusDamage,
					overclock: overclockPreview),
			spreadPreview);
	}

	internal Action<int, string>? HostileFeedback { get; set; }
	/// <summary>
	/// A missing template counts as HostilePassive.None.
	/// </summary>
	private HostilePassive Passive(AdversaryBattleState enemy)
	{
		return _allAdversaries.FirstOrDefault(definition => definition.Id == enemy.TemplateId)
			?.Passive ?? HostilePassive.None;
	}
	private static bool PredictionEligible(GameProgram program)
	{
		return program.Targets is ProgramTargets.Single or ProgramTargets.SingleRandom
			or ProgramTargets.All
			|| program.Effect is ProgramEffect.DeckDouble or ProgramEffect.RemoteExecute;
	}
	/// <summary>
	/// Resets each enemy's Adapt memory, counterattack use and prediction. Each living,
	/// non-isolated Predict enemy then picks, on its own, a random eligible copy from the hand just
	/// drawn.
	/// </summary>
	private void BeginHostilePlayerTurn()
	{
		var eligible = _state.CurrentHandProgramIds.Slots.Where(copy =>
		{
			var definition = copy is null ? null : GetProgram(copy.ProgramId);
			return definition is not null && PredictionEligible(definition);
		}).ToArray();
		foreach (var enemy in _state.Adversaries)
		{
			enemy.AdaptedDefinitions.Clear();
			enemy.CounterattackSpent = false;
			enemy.PredictedCopyId = null;
			if (enemy.Health > 0 && !enemy.IsIsolated
				&& Passive(enemy) == HostilePassive.Predict && eligible.Length != 0)
				enemy.PredictedCopyId = eligible[_random.Next(eligible.Length)].InstanceId;
		}
	}

	/// <summary>
	/// Saves the execution context and restores it in finally, so a nested resolution gives the
	/// outer context back. The Overclocked effect captured here is removed only if direct damage
	/// was dealt. With twice, the second pass is skipped if the player died in the first, for
	/// example to a counterattack.
	/// </summary>
	private void ResolveHostileAwareEffect(GameProgram program,
		int? target, int sourceCopy, bool twice = false,
		int? remoteSource = null)
	{
		var previousCopies = _executingCopyIds;
		var previousOverclock = _executionOverclock;
		var previousDirectDamage = _executionDealtDirectDamage;
		_executionOverclock = _state.ActiveEffects.FirstOrDefault(e =>
			e.EffectType == BattleEffectType.Overclocked);
		_executionDealtDirectDamage = false;
		_executingCopyIds = remoteSource is null
			? new[] { sourceCopy }
			: new[] { remoteSource.Value, sourceCopy };
		_adaptFeedback.Clear();
		try
		{
			if (twice)
				EffectResolving?.Invoke(program.Id, 1);
			ApplyProgramEffect(program, target);
			Checkpoint?.Invoke();
			if (twice && !IsPlayerDead())
			{
				EffectResolving?.Invoke(program.Id, 2);
				ApplyProgramEffect(program, target);
				Checkpoint?.Invoke();
			}
		}
		finally
		{
			if (_executionDealtDirectDamage
				&& _executionOverclock is not null)
			{
				_state.ActiveEffects.Remove(_executionOverclock);
				Checkpoint?.Invoke();
			}
			_executionOverclock = previousOverclock;
			_executionDealtDirectDamage = previousDirectDamage;
			_executingCopyIds = previousCopies;
		}
	}
	/// <summary>
	/// An Adapt enemy accepts each definition, matched by RunLevelSourceId or id, once per player
	/// turn. Later ones are blocked, with ADAPTED shown once per enemy for each resolution. Allowed
	/// hits then check predictions.
	/// </summary>
	private bool AllowProgramEffect(AdversaryBattleState enemy, GameProgram program)
	{
		var id = program.RunLevelSourceId ?? program.Id;
		if (Passive(enemy) == HostilePassive.Adapt && !enemy.AdaptedDefinitions.Add(id))
		{
			if (_adaptFeedback.Add(enemy.InstanceId))
				HostileFeedback?.Invoke(enemy.InstanceId, "ADAPTED");
			return false;
		}
		TriggerPrediction();
		return true;
	}
	/// <summary>
	/// Clears every matching prediction but gives feedback for the first predictor only. All
	/// living, non-isolated enemies then gain 10 shields once per trigger.
	/// </summary>
	private void TriggerPrediction()
	{
		var predictors = _state.Adversaries.Where(enemy => enemy.Health > 0 && !enemy.IsIsolated
			&& Passive(enemy) == HostilePassive.Predict
			&& enemy.PredictedCopyId is { } predictedId
			&& _executingCopyIds.Contains(predictedId)).ToArray();
		if (predictors.Length == 0)
			return;
		foreach (var enemy in predictors)
			enemy.PredictedCopyId = null;
		HostileFeedback?.Invoke(predictors[0].InstanceId, "PREDICTED!");
		foreach (var enemy in _state.Adversaries.Where(enemy =>
			enemy.Health > 0 && !enemy.IsIsolated))
			enemy.Shields += 10;
		Checkpoint?.Invoke();
	}
	/// <summary>
	/// A Counterattack enemy strikes back once per player turn, and only when it survived a hit
	/// that lowered its Health during the player phase. The 5 base damage goes through
	/// EnemyAttackDamage and the Firewall as a normal attack would, and it likewise uses up
	/// NextAttackEnd effects and player Vulnerable.
	/// </summary>
	private void CounterattackAfterHit(AdversaryBattleState enemy, int previousHealth)
	{
		if (_state.Phase != BattlePhase.PlayerTurn || IsPlayerDead()
			|| enemy.IsIsolated || enemy.Health <= 0
			|| enemy.Health >= previousHealth || enemy.CounterattackSpent
			|| Passive(enemy) != HostilePassive.Counterattack)
			return;
		enemy.CounterattackSpent = true;
		Checkpoint?.Invoke();
		HostileFeedback?.Invoke(enemy.InstanceId, "COUNTERATTACK 5");
		var damage = EnemyAttackDamage(enemy, new AdversaryAction { Damage = 5 },
			_state.ActiveEffects);
		var shield = _state.EnemiesIgnorePlayerShields ? 0 : Math.Min(_state.Firewall, damage);
		ApplyAttackDamageToPlayer(damage - shield, shield);
		ExpireEffects(BattleEffectExpiry.NextAttackEnd, enemy.InstanceId);
		_state.ActiveEffects.RemoveAll(effect =>
			!effect.AdversaryInstanceId.HasValue
			&& effect.EffectType == BattleEffectType.Vulnerable);
		Checkpoint?.Invoke();
	}
	/// <summary>
	/// Math.Round uses midpoint-to-even, so 5 × 1.5 = 7.5 gives 8 and 2.5 gives 2. Each Strengthen
	/// or Strengthened doubles the damage, each Weakened halves it, and any player Vulnerable
	/// doubles it once. For example, 5 with one Strengthened, one Weakened and Vulnerable gives 10,
	/// then 5, then 10.
	/// </summary>
	private int EnemyAttackDamage(AdversaryBattleState enemy, AdversaryAction action,
		IEnumerable<BattleEffect> effects, int extraVulnerable = 0)
	{
		var damage = (int)Math.Round((action.Damage ?? 0) * enemy.DamageMultiplier);
		var enemyBoosts = (_state.EnemiesAlwaysDamageBoost ? 1 : 0)
			+ effects.Count(e => e.AdversaryInstanceId == enemy.InstanceId
				&& e.EffectType is BattleEffectType.Strengthen or BattleEffectType.Strengthened);
		if (enemyBoosts > 0) damage = (int)(damage * Math.Pow(2, enemyBoosts));
		var enemyWeakens = effects.Count(e =>
			e.AdversaryInstanceId == enemy.InstanceId && e.EffectType == BattleEffectType.Weakened);
		if (enemyWeakens > 0) damage = (int)Math.Floor(damage * Math.Pow(0.5, enemyWeakens));
		var stackedVulnerable = extraVulnerable + effects.Count(e =>
			!e.AdversaryInstanceId.HasValue && e.EffectType == BattleEffectType.Vulnerable);
		if (stackedVulnerable > 0) damage *= 2;
		return damage;
	}

	/// <summary>
	/// Builds the forecast for one enemy. With scheduledOnly the isolation, infection, shutdown,
	/// paralysis and block overrides are skipped. A dead or missing enemy, or one with no actions,
	/// returns an empty intent.
	/// </summary>
	public EnemyIntent? GetEnemyIntent(int instanceId, bool scheduledOnly = false)
	{
		var enemy = _state.Adversaries.FirstOrDefault(a => a.InstanceId == instanceId && a.Health > 0);
		if (!scheduledOnly && enemy?.IsIsolated == true)
			return new EnemyIntent(null, null, false, null, null,
				$"ISOLATED / {enemy.IsolationTurnsRemaining} ENEMY TURNS");
		var template = _allAdversaries.FirstOrDefault(a => a.Id == enemy?.TemplateId);
		if (enemy is null || template?.Actions is null || template.Actions.Count == 0)
			return new EnemyIntent(null, null, false, null, null);
		RefreshCountermeasures();
		// Effects that end with the player turn, and PhaseTicks ones on their last turn, are left
		// out of the forecast.
		var effects = _state.ActiveEffects.Where(e => e.Expiry != BattleEffectExpiry.PlayerTurnEnd
			&& (e.Expiry != BattleEffectExpiry.PhaseTicks || e.TurnsRemaining > 1)).ToArray();
		// An enemy whose damage over time, doubled per Vulnerable, reaches its Health is forecast
		// as dead. For example, Health 6 with 3 per turn and Vulnerable gives 6 ≥ 6.
		if (!scheduledOnly && enemy.Health <= enemy.DamageOverTimeEffects.Sum(d => d.Damage)
			* Math.Pow(2, effects.Count(e => e.AdversaryInstanceId == enemy.InstanceId
				&& e.EffectType == BattleEffectType.Vulnerable)))
			return new EnemyIntent(null, null, false, null, null, "INFECTION\nDisabled at turn start");
		var survivingEnemies = _state.Adversaries.Where(a => a.Health > 0 && !a.IsIsolated
			&& a.Health > a.DamageOverTimeEffects.Sum(d => d.Damage) * Math.Pow(2, effects.Count(e => e.AdversaryInstanceId == a.InstanceId && e.EffectType == BattleEffectType.Vulnerable))).ToArray();
		// Matches SelfDestructRemainingSpawnedDrones: with no living isolated enemy and only
		// spawned drones surviving, the enemy is forecast to shut down.
		if (!scheduledOnly && !_state.Adversaries.Any(a => a.Health > 0 && a.IsIsolated)
			&& survivingEnemies.All(a => a.IsSpawned && _allAdversaries.First(t => t.Id == a.TemplateId).Type == AdversaryType.Drone))
			return new EnemyIntent(null, null, false, null, null,
				"SHUTDOWN\nHost process will be disabled");
		AdversaryAction? Action(AdversaryBattleState a)
		{
			var source = _allAdversaries.FirstOrDefault(t => t.Id == a.TemplateId);
			return source?.Actions is null || source.Actions.Count == 0 ? null
				: source.Actions[NormalizeActionIndex(a.CurrentActionIndex, source.Actions.Count)];
		}
		bool Has(AdversaryBattleState a, BattleEffectType type) =>
			effects.Any(e => e.AdversaryInstanceId == a.InstanceId && e.EffectType == type);
		var action = Action(enemy)!;
		if (!scheduledOnly && Has(enemy, BattleEffectType.Paralyzed))
			return new EnemyIntent(action.ActionType, action.Effect?.EffectType, false, null, null,
				"PARALYZED\nSkips next action");
		if (!scheduledOnly && action.ActionType is AdversaryActionType.Effect or AdversaryActionType.Shield or AdversaryActionType.Heal && Has(enemy, BattleEffectType.Blocked))
			return new EnemyIntent(action.ActionType, action.Effect?.EffectType, false, null, null,
				"BLOCKED\nCannot execute action");
		// Counts earlier actors that will apply Vulnerable. EnemyAttackDamage doubles only once
		// however many there are.
		var vulnerableAhead = 0;
		foreach (var other in survivingEnemies
			.OrderByDescending(GetCurrentActionPriority)
			.TakeWhile(a => a.InstanceId != instanceId))
		{
			if (!Has(other, BattleEffectType.Paralyzed) && !Has(other, BattleEffectType.Blocked)
				&& Action(other)?.Effect?.EffectType == ActionEffectType.Vulnerable)
				vulnerableAhead++;
		}
		// If an earlier enemy attacks, that attack uses up the player Vulnerable. Its Vulnerable
		// is then dropped from the forecast and the earlier Vulnerable actions are ignored.
		var attackPrecedesSelf = survivingEnemies
			.OrderByDescending(GetCurrentActionPriority)
			.TakeWhile(a => a.InstanceId != instanceId)
			.Any(a => !Has(a, BattleEffectType.Paralyzed)
				&& Action(a)?.ActionType == AdversaryActionType.Attack);
		var strategyEffects = attackPrecedesSelf ? effects.Where(e =>
			e.AdversaryInstanceId.HasValue
			|| e.EffectType != BattleEffectType.Vulnerable) : effects.AsEnumerable();
		int? amount = action.ActionType switch
		{
			AdversaryActionType.Attack => EnemyAttackDamage(enemy, action, strategyEffects,
				attackPrecedesSelf ? 0 : vulnerableAhead),
			AdversaryActionType.Heal => action.Heal ?? 0,
			AdversaryActionType.Shield => action.Shield ?? 0,
			_ => null,
		};
		var spawnName = _allAdversaries.FirstOrDefault(a => a.Id == action.Effect?.SpawnEnemyId)?.Name;
		return new EnemyIntent(action.ActionType, action.Effect?.EffectType,
			action.Effect?.UntilNextAttack ?? false,
			amount, spawnName, null, Has(enemy, BattleEffectType.Paralyzed));
	}

	/// <summary>
	/// Enumeration applies the damage, so nothing happens until the results are read. Each enemy's
	/// damage over time is summed and every entry loses a turn. Vulnerable doubles the total once.
	/// Enemies without a template are skipped, and their entries do not tick.
	/// </summary>
	public IEnumerable<EnemyAction> ApplyEnemyStartOfTurnEffectsIterator()
	{
		foreach (var adversary in _state.Adversaries)
		{
			if (adversary.Health <= 0 || adversary.IsIsolated)
				continue;
			if (adversary.DamageOverTimeEffects.Count == 0)
				continue;
			var adversaryDef = _allAdversaries.FirstOrDefault(a => a.Id == adversary.TemplateId);
			if (adversaryDef is null)
				continue;
			var totalDotDamage = 0;
			for (var i = adversary.DamageOverTimeEffects.Count - 1; i >= 0; i--)
			{
				var dot = adversary.DamageOverTimeEffects[i];
				totalDotDamage += dot.Damage;
				dot.TurnsRemaining--;
				if (dot.TurnsRemaining <= 0)
					adversary.DamageOverTimeEffects.RemoveAt(i);
			}

			if (totalDotDamage > 0)
			{
				var vulnerableStacks = _state.ActiveEffects.Any(e =>
					e.EffectType == BattleEffectType.Vulnerable &&
					e.AdversaryInstanceId == adversary.InstanceId) ? 1 : 0;
				if (vulnerableStacks > 0)
					totalDotDamage = (int)(totalDotDamage * Math.Pow(2, vulnerableStacks));
				adversary.Health -= totalDotDamage;
				yield return new EnemyAction
				{
					AdversaryInstanceId = adversary.InstanceId,
					AdversaryName = adversaryDef.Name,
					Action = $"Takes {totalDotDamage} damage over time",
					Type = EnemyActionType.DamageOverTime,
					DamageDealt = 0,
					DamagePerTurn = totalDotDamage,
				};
			}
		}
	}

	/// <summary>
	/// Reads the iterator to the end, so every step of the enemy phase runs.
	/// </summary>
	public List<EnemyAction> ExecuteEnemyTurn()
	{
		var actions = new List<EnemyAction>();
		foreach (var action in ExecuteEnemyTurnIterator())
			actions.Add(action);
		return actions;
	}

	/// <summary>
	/// Any index outside the action list falls back to the first action.
	/// </summary>
	private static int NormalizeActionIndex(int index, int count) =>
		index >= 0 && index < count ? index : 0;

	/// <summary>
	/// Enemies without actions get priority 5. StrengthenOthers effects get int.MinValue, so
	/// they act last.
	/// </summary>
	public int GetCurrentActionPriority(AdversaryBattleState enemy)
	{
		var template = _allAdversaries.FirstOrDefault(a => a.Id == enemy.TemplateId);
		if (template?.Actions is null || template.Actions.Count == 0)
			return 5;

		var currentAction = template.Actions[NormalizeActionIndex(
			enemy.CurrentActionIndex, template.Actions.Count)];
		// Standalone enhancements resolve at the end of the enemy phase.
		if (currentAction.ActionType == AdversaryActionType.Effect
			&& currentAction.Effect?.EffectType is ActionEffectType.StrengthenOthers)
			return int.MinValue;
		return currentAction.Priority;
	}

	public IEnumerable<EnemyAction> ExecuteEnemyActionsInPriorityOrderIterator()
	{
		// The order is fixed once at the start. Each enemy is checked again in the loop because
		// earlier actions can change it.
		var orderedAdversaries = _state.Adversaries
			.Where(a => a.Health > 0 && !a.IsIsolated)
			.OrderByDescending(a => GetCurrentActionPriority(a))
			.ToList();

		foreach (var adversary in orderedAdversaries)
		{
			if (IsPlayerDead())
				yield break;
			if (adversary.Health <= 0 || adversary.IsIsolated)
				continue;
			var adversaryDef = _allAdversaries.FirstOrDefault(a => a.Id == adversary.TemplateId);
			if (adversaryDef is null || adversaryDef.Actions is null || adversaryDef.Actions.Count == 0)
				continue;

			var isParalyzed = _state.ActiveEffects.Any(e =>
				e.EffectType == BattleEffectType.Paralyzed && e.AdversaryInstanceId == adversary.InstanceId);

			// A paralyzed enemy still moves to its next action and expires its TargetActionEnd
			// effects, but it does nothing else.
			if (isParalyzed)
			{
				adversary.CurrentActionIndex =
					(NormalizeActionIndex(adversary.CurrentActionIndex,
						adversaryDef.Actions.Count) + 1) % adversaryDef.Actions.Count;
				ExpireEffects(BattleEffectExpiry.TargetActionEnd, adversary.InstanceId);
				yield return new EnemyAction
				{
					AdversaryInstanceId = adversary.InstanceId,
					AdversaryName = adversaryDef.Name,
					Action = "is paralyzed",
					Type = EnemyActionType.Paralyzed,
					DamageDealt = 0,
				};
				continue;
			}

			// The index moves forward before the action runs. For example, with 3 actions an enemy
			// at index 2 runs action 2 and then returns to 0.
			adversary.CurrentActionIndex = NormalizeActionIndex(
				adversary.CurrentActionIndex, adversaryDef.Actions.Count);
			var actionIndex = adversary.CurrentActionIndex;
			var action = adversaryDef.Actions[actionIndex];
			adversary.CurrentActionIndex = (actionIndex + 1) % adversaryDef.Actions.Count;

			switch (action.ActionType)
			{
				case AdversaryActionType.Attack:
					var baseAttack = EnemyAttackDamage(adversary, action,
						_state.ActiveEffects, 0);
					var playerShieldDamage = 0;
					var playerHealthDamage = baseAttack;
					// The Firewall absorbs up to the full attack unless enemies ignore player
					// shields. Like a counterattack, the attack uses up the attacker's
					// NextAttackEnd effects and the player Vulnerable.
					if (_state.Firewall > 0 && !_state.EnemiesIgnorePlayerShields)
					{
						playerShieldDamage = Math.Min(_state.Firewall, baseAttack);
						playerHealthDamage = baseAttack - playerShieldDamage;
					}

						ApplyAttackDamageToPlayer(playerHealthDamage, playerShieldDamage);
					ExpireEffects(BattleEffectExpiry.NextAttackEnd, adversary.InstanceId);
					_state.ActiveEffects.RemoveAll(e =>
						!e.AdversaryInstanceId.HasValue &&
						e.EffectType == BattleEffectType.Vulnerable);

					yield return new EnemyAction
					{
						AdversaryInstanceId = adversary.InstanceId,
						AdversaryName = adversaryDef.Name,
						Action = $"Attacks for {baseAttack} damage",
						ResolvedAttackAmount = baseAttack,
						Type = EnemyActionType.Attack,
						DamageDealt = playerHealthDamage,
						ShieldDamageDealt = playerShieldDamage,
					};
					break;

				case AdversaryActionType.Heal:
					var isBlocked = _state.ActiveEffects.Any(e =>
						e.EffectType == BattleEffectType.Blocked && e.AdversaryInstanceId == adversary.InstanceId);
					if (isBlocked)
					{
						yield return new EnemyAction
						{
							AdversaryInstanceId = adversary.InstanceId,
							AdversaryName = adversaryDef.Name,
							Action = "is blocked and cannot use programs",
							Type = EnemyActionType.Blocked,
							DamageDealt = 0,
						};
						break;
					}
					// Heals every living, non-isolated enemy, the healer included, up to
					// MaxHealth. A negative heal counts as 0, and the long addition cannot
					// overflow.
					var healAmount = action.Heal ?? 0;
					foreach (var a in _state.Adversaries)
					{
						if (a.Health <= 0) continue;
						if (a.IsIsolated) continue;
						a.Health = (int)Math.Min(a.MaxHealth,
							(long)a.Health + Math.Max(0, healAmount));
					}

					yield return new EnemyAction
					{
						AdversaryInstanceId = adversary.InstanceId,
						AdversaryName = adversaryDef.Name,
						Action = $"Repairs all enemies for {healAmount}",
						Type = EnemyActionType.Heal,
						DamageDealt = 0,
					};
					break;

				case AdversaryActionType.Shield:
					var isBlockedShield = _state.ActiveEffects.Any(e =>
						e.EffectType == BattleEffectType.Blocked && e.AdversaryInstanceId == adversary.InstanceId);
					if (isBlockedShield)
					{
						yield return new EnemyAction
						{
							AdversaryInstanceId = adversary.InstanceId,
							AdversaryName = adversaryDef.Name,
							Action = "is blocked and cannot use programs",
							Type = EnemyActionType.Blocked,
							DamageDealt = 0,
						};
						break;
					}
					var shieldAmount = action.Shield ?? 0;
					// ShieldOtherAllies leaves the acting enemy out.
					if (action.ShieldOtherAllies)
					{
						foreach (var ally in _state.Adversaries.Where(a =>
							a.InstanceId != adversary.InstanceId
							&& a.Health > 0 && !a.IsIsolated))
							ally.Shields += shieldAmount;
					}
					else
						adversary.Shields += shieldAmount;

					yield return new EnemyAction
					{
						AdversaryInstanceId = adversary.InstanceId,
						AdversaryName = adversaryDef.Name,
						Action = action.ShieldOtherAllies
							? $"Adds {shieldAmount} Firewall to other active allies"
							: $"Adds {shieldAmount} firewall",
						Type = EnemyActionType.Shield,
						DamageDealt = 0,
					};
					break;

				case AdversaryActionType.Effect:
					var isBlockedEffect = _state.ActiveEffects.Any(e =>
						e.EffectType == BattleEffectType.Blocked && e.AdversaryInstanceId == adversary.InstanceId);
					if (isBlockedEffect)
					{
						yield return new EnemyAction
						{
							AdversaryInstanceId = adversary.InstanceId,
							AdversaryName = adversaryDef.Name,
							Action = "is blocked and cannot use programs",
							Type = EnemyActionType.Blocked,
							DamageDealt = 0,
						};
						break;
					}
					if (action.Effect is not null)
						foreach (var result in ProcessEffectIterator(
							adversary, adversaryDef, action.Effect))
							yield return result;
					break;

				case AdversaryActionType.Processing:
					yield return new EnemyAction
					{
						AdversaryInstanceId = adversary.InstanceId,
						AdversaryName = adversaryDef.Name,
						Action = "is processing...",
						Type = EnemyActionType.Processing,
						DamageDealt = 0,
					};
					break;
			}

			// Runs after every non-paralyzed enemy, blocked ones included.
			ExpireEffects(BattleEffectExpiry.TargetActionEnd,
				adversary.InstanceId);
			ExpireEffects(BattleEffectExpiry.CompletedActionEnd,
				adversary.InstanceId);
			Checkpoint?.Invoke();
		}
	}

	/// <summary>
	/// Order: damage over time, infection spread, actions by priority, then turn-end effects.
	/// EndEnemyTurnEffects runs only if the caller reads to the end, and it still runs after the
	/// actions stop because the player died.
	/// </summary>
	public IEnumerable<EnemyAction> ExecuteEnemyTurnIterator()
	{
		foreach (var result in ApplyEnemyStartOfTurnEffectsIterator())
			yield return result;
		SpreadPatientZeroInfections();
		foreach (var result in ExecuteEnemyActionsInPriorityOrderIterator())
			yield return result;
		EndEnemyTurnEffects();
	}

	/// <summary>
	/// Turns one enemy action effect into state changes plus one result. Spawn yields nothing when
	/// the template is missing.
	/// </summary>
	private IEnumerable<EnemyAction> ProcessEffectIterator(AdversaryBattleState adversary, Adversary template, ActionEffect effect)
	{
		switch (effect.EffectType)
		{
			case ActionEffectType.Taunt:
				if (!_state.ActiveEffects.Any(e => e.EffectType == BattleEffectType.Taunt && e.AdversaryInstanceId == adversary.InstanceId))
				{
					_state.ActiveEffects.Add(new BattleEffect
					{
						EffectType = BattleEffectType.Taunt,
						TurnsRemaining = effect.Duration ?? 1,
						AdversaryInstanceId = adversary.InstanceId,
					});
				}
				yield return new EnemyAction
				{
					AdversaryInstanceId = adversary.InstanceId,
					AdversaryName = template.Name,
					Action = "Taunts!",
					Type = EnemyActionType.Effect,
					DamageDealt = 0,
				};
				break;

			case ActionEffectType.DamageSpread:
				var spreadEffect = new GlobalEffect
				{
					EffectType = GlobalEffectType.DamageSpread,
					AppliesTo = PlayerOrServer.Server,
					SourceInstanceId = adversary.InstanceId,
				};
				// DamageSpread is added to both lists, so it acts now and also survives the
				// replacement of global effects at the next player turn.
				_state.ActiveGlobalEffects.Add(spreadEffect);
				_state.UpcomingGlobalEffects.Add(spreadEffect);
				yield return new EnemyAction
				{
					AdversaryInstanceId = adversary.InstanceId,
					AdversaryName = template.Name,
					Action = "Distributes incoming damage!",
					Type = EnemyActionType.Effect,
					DamageDealt = 0,
				};
				break;

			case ActionEffectType.Confuse:
				var confuseEffect = new GlobalEffect
				{
					EffectType = GlobalEffectType.Confuse,
					AppliesTo = PlayerOrServer.Player,
					SourceInstanceId = adversary.InstanceId,
				};
				if (!_state.ActiveGlobalEffects.Any(e => e.EffectType == GlobalEffectType.Confuse && e.AppliesTo == PlayerOrServer.Player))
					_state.ActiveGlobalEffects.Add(confuseEffect);
				if (!_state.UpcomingGlobalEffects.Any(e => e.EffectType == GlobalEffectType.Confuse && e.AppliesTo == PlayerOrServer.Player))
					_state.UpcomingGlobalEffects.Add(confuseEffect);
				yield return new EnemyAction
				{
					AdversaryInstanceId = adversary.InstanceId,
					AdversaryName = template.Name,
					Action = "Confuses the player!",
					Type = EnemyActionType.Effect,
					DamageDealt = 0,
				};
				break;

			case ActionEffectType.Weaken:
				ApplyPlayerWeakened();
				yield return new EnemyAction
				{
					AdversaryInstanceId = adversary.InstanceId,
					AdversaryName = template.Name,
					Action = "Weakens the player!",
					Type = EnemyActionType.Effect,
					DamageDealt = 0,
				};
				break;

			case ActionEffectType.Vulnerable:
				ApplyPlayerVulnerable();
				yield return new EnemyAction
				{
					AdversaryInstanceId = adversary.InstanceId,
					AdversaryName = template.Name,
					Action = "Makes the player vulnerable!",
					Type = EnemyActionType.Effect,
					DamageDealt = 0,
				};
				break;

			case ActionEffectType.Paralyse:
				if (!_state.ActiveEffects.Any(e => e.EffectType == BattleEffectType.Paralyzed && !e.AdversaryInstanceId.HasValue))
				{
					// This blocks CanMoveProgramCopies while it lasts.
					_state.ActiveEffects.Add(new BattleEffect
					{
						EffectType = BattleEffectType.Paralyzed,
						Expiry = BattleEffectExpiry.SkipNextPlayerTurn,
					});
				}
				yield return new EnemyAction
				{
					AdversaryInstanceId = adversary.InstanceId,
					AdversaryName = template.Name,
					Action = "Paralyzes the player!",
					Type = EnemyActionType.Effect,
					DamageDealt = 0,
				};
				break;

			case ActionEffectType.DamageBoost:
				// Each DamageBoost adds a new Strengthen on the enemy, with no check for an
				// existing one, so they stack.
				_state.ActiveEffects.Add(new BattleEffect
				{
					EffectType = BattleEffectType.Strengthen,
					TurnsRemaining = effect.Duration ?? 1,
					AdversaryInstanceId = adversary.InstanceId,
				});
				yield return new EnemyAction
				{
					AdversaryInstanceId = adversary.InstanceId,
					AdversaryName = template.Name,
					Action = "Boosts attack power!",
					Type = EnemyActionType.Effect,
					DamageDealt = 0,
				};
				break;

			case ActionEffectType.Corrupt:
				var corruptAmount = effect.Count ?? 1;
				AddCorruptPrograms(corruptAmount);
				yield return new EnemyAction
				{
					AdversaryInstanceId = adversary.InstanceId,
					AdversaryName = template.Name,
					Action = corruptAmount == 1
						? "Injects corrupt data!"
						: $"Injects {corruptAmount} corrupt programs!",
					Type = EnemyActionType.Effect,
					DamageDealt = 0,
				};
				break;

			case ActionEffectType.Strengthen:
				// Not added if already Strengthened. The default duration is 2, and
				// UntilNextAttack makes the effect end with the enemy's next attack.
				if (!_state.ActiveEffects.Any(e => e.EffectType == BattleEffectType.Strengthened && e.AdversaryInstanceId == adversary.InstanceId))
				{
					_state.ActiveEffects.Add(new BattleEffect
					{
						EffectType = BattleEffectType.Strengthened,
						TurnsRemaining = effect.Duration ?? 2,
						Expiry = effect.UntilNextAttack
							? BattleEffectExpiry.NextAttackEnd
							: BattleEffectExpiry.PhaseTicks,
						AdversaryInstanceId = adversary.InstanceId,
					});
				}
				yield return new EnemyAction
				{
					AdversaryInstanceId = adversary.InstanceId,
					AdversaryName = template.Name,
					Action = "Strengthens itself! (2x attack)",
					Type = EnemyActionType.Effect,
					DamageDealt = 0,
				};
				break;

			case ActionEffectType.StrengthenOthers:
				// Every living, non-isolated enemy is strengthened, the caster included, for two
				// enemy turn ends.
				foreach (var ally in _state.Adversaries.Where(a => a.Health > 0 && !a.IsIsolated).ToList())
				{
					if (!_state.ActiveEffects.Any(e => e.EffectType == BattleEffectType.Strengthened && e.AdversaryInstanceId == ally.InstanceId))
					{
						_state.ActiveEffects.Add(new BattleEffect
						{
							EffectType = BattleEffectType.Strengthened,
							TurnsRemaining = 2,
							Expiry = BattleEffectExpiry.EnemyTurnEnd,
							AdversaryInstanceId = ally.InstanceId,
						});
					}
				}
				yield return new EnemyAction
				{
					AdversaryInstanceId = adversary.InstanceId,
					AdversaryName = template.Name,
					Action = "Strengthens all enemies! (2x attack next enemy phase)",
					Type = EnemyActionType.Effect,
					DamageDealt = 0,
				};
				break;

			case ActionEffectType.Spawn:
				if (!string.IsNullOrEmpty(effect.SpawnEnemyId))
				{
					const int MaxSpawnedEnemies = 3;
					// At most 3 living enemies of the spawned template exist at once. Health and
					// shields scale with the difficulty multiplier, using midpoint-to-even
					// rounding: for example, 10 × 1.25 = 12.5 gives 12.
					if (_state.Adversaries.Count(a => a.TemplateId == effect.SpawnEnemyId && a.Health > 0) < MaxSpawnedEnemies)
					{
						var newEnemyTemplate = _allAdversaries.FirstOrDefault(a => a.Id == effect.SpawnEnemyId);
						if (newEnemyTemplate is not null)
						{
							var spawned = _state.AddAdversary(newEnemyTemplate.Id);
							spawned.IsSpawned = true;
							spawned.MaxHealth = spawned.Health = (int)Math.Round(
								newEnemyTemplate.Health
								* _state.MapDifficultyMultiplier);
							spawned.Shields = (int)Math.Round(
								newEnemyTemplate.Shields
								* _state.MapDifficultyMultiplier);
							spawned.DamageMultiplier = _state
								.MapDifficultyMultiplier;
							yield return new EnemyAction
							{
								AdversaryInstanceId = adversary.InstanceId,
								AdversaryName = template.Name,
								Action = "Spawns a " + newEnemyTemplate.Name + "!",
								Type = EnemyActionType.Effect,
								DamageDealt = 0,
							};
						}
					}
					else
					{
						yield return new EnemyAction
						{
							AdversaryInstanceId = adversary.InstanceId,
							AdversaryName = template.Name,
							Action = $"Spawn limit reached ({MaxSpawnedEnemies})",
							Type = EnemyActionType.Effect,
							DamageDealt = 0,
						};
					}
				}
				break;
		}
	}
}
