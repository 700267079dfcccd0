/*
 * Turns a battle event list, processed one index at a time, into combat animations on the combat
 * screen. ObserveAttackEvent is called for each event in order, with the caller's own variables
 * for the active program, its launch origin, the set of enemies already hit and the replica
 * copies. A ProgramExecuted event sets that program and origin, and the presentation resolved from
 * the program picks which animation branch can fire. Enemy actions play the enemy's artwork attack
 * and fall back to a generic hostile projectile unless the enemy's own visual projects it.
 * AudioPresentation finds the presentation for a program or enemy action, and _Process watches the
 * modifier panel and performs the pending victory or defeat scene change.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;
using CyberHacker.Combat;
using CyberHacker.UI.Rewards;
using CyberHacker.Game;

namespace CyberHacker.UI.Combat;

public partial class CombatView : Control
{
	/// <summary>
	/// The ref program and origin must be the same variables across consecutive calls, because they
	/// are only set on ProgramExecuted and then reused by later damage and status events.
	/// hitTargets keeps each enemy to one animation per window; copies is handed to
	/// AttachResolvedReplica.
	/// </summary>
	void ObserveAttackEvent(IReadOnlyList<BattleEvent> events, int index, ref string? program,
		ref Vector2 origin, HashSet<int> hitTargets, HashSet<string> copies)
	{
		var e = events[index];
		// A damage-over-time tick only animates when _statuses holds a DamageOverTime status from
		// ghost_process on that same enemy and the enemy still has a view.
		if (e.Kind == BattleEventKind.EnemyAction
				&& e.ActionType == BattleEngine.EnemyActionType.DamageOverTime
				&& e.EnemyId is int tickTarget
				&& _statuses.Values.Any(s => s.EnemyId == tickTarget
					&& s.Type == "DamageOverTime" && s.ProgramId == "ghost_process")
				&& _enemies.TryGetValue(tickTarget, out var ghostEnemy))
			AttackAnimations.GhostTick(AttackAnimations.VisualAnchor(
				ghostEnemy.GetNode<Control>("%Artwork")));
		// Damage with no enemy id is damage to the player, so the drop is passed as the hit size:
		// Before 10, After 7 gives 3.
		if (e.Kind == BattleEventKind.Damage && e.EnemyId is null && e.After < e.Before)
			AttackAnimations.IntegrityHit(e.Before - e.After);
		// Program execution and effect resolution start a new hit window. Loot use, enemy actions
		// and phase changes drop the program, so the presentation resolves from null until the
		// next execution.
		if (e.Kind == BattleEventKind.ProgramExecuted)
		{
			// The origin is stored as a fraction of the animation layer and multiplied back by
			// Size at launch. Max(Vector2.One) keeps a zero-sized layer from dividing by zero:
			// (200,100) over a size of (800,400) stores (0.25,0.25).
			program = e.ContentId; origin = CaptureProgramOrigin(e) / AttackAnimations.Size.Max(Vector2.One);
			hitTargets.Clear();
		}
		else if (e.Kind == BattleEventKind.EffectResolution) hitTargets.Clear();
		else if (e.Kind is BattleEventKind.LootUsed or BattleEventKind.EnemyAction or BattleEventKind.PhaseChanged)
			program = null;
		var presentation = PresentationRegistry.Resolve(VisualPresentation(program));
		if (e.Kind == BattleEventKind.ProgramCopyChanged
				&& e.CopyOutcome is { Retained: false } outcome
				&& presentation is TravelVisual.Vortex or TravelVisual.Recovery)
		{
			// A copy leaving the trash starts at the trash pile; otherwise it starts at the RAM
			// program view with the matching instance id, which may be null.
			var source = outcome.Source.Zone == ProgramCopyZone.Trash
				? GetNodeOrNull<Control>("Margin/Layout/RamRow/TrashPile")
				: GetNode<HBoxContainer>("%Programs").GetChildren(false).OfType<ProgramView>().FirstOrDefault(
					v => v.InstanceId == outcome.Source.RamInstanceId);
			// Top-deck moves end at the deck pile and RAM moves at the new RAM instance's view.
			// Any other destination, such as exile, has no end node.
			var destination = outcome.Destination is ProgramMoveDestination.TopDeck
				? GetNodeOrNull<Control>("Margin/Layout/RamRow/DeckPile")
				: outcome.Destination is ProgramMoveDestination.Ram
					? GetNode<HBoxContainer>("%Programs").GetChildren(false).OfType<ProgramView>().FirstOrDefault(
						v => v.InstanceId == outcome.NewRamInstanceId)
					: null;
			var sourceVisible = VisibleAnimationAnchor(source);
			var destinationVisible = VisibleAnimationAnchor(destination);
			// Recovery substitutes whichever end is visible for the hidden one. If only the source
			// is visible, the animation starts and ends at the source. Vortex on exile plays in
			// place at the source.
			if (presentation == TravelVisual.Recovery
					&& outcome.Destination is ProgramMoveDestination.TopDeck or ProgramMoveDestination.Ram
					&& (sourceVisible || destinationVisible))
				PresentationRegistry.Launch(AttackAnimations, presentation, new(
					AttackAnimations.VisualAnchor(sourceVisible ? source : destination),
					AttackAnimations.VisualAnchor(destinationVisible ? destination : source)));
			else if (presentation == TravelVisual.Vortex
					&& outcome.Destination is ProgramMoveDestination.Exile && sourceVisible)
				PresentationRegistry.Launch(AttackAnimations, presentation, new(
					AttackAnimations.VisualAnchor(source), AttackAnimations.VisualAnchor(source)));
		}
		// These presentations need a real drop in health or firewall, a DirectVisualHit check for
		// this program, and a first hit on that enemy in the current window.
		if (presentation is TravelVisual.HeavyRipple or TravelVisual.CloneAttack or TravelVisual.Penetration
			or TravelVisual.RootBurst or TravelVisual.Shellshock or TravelVisual.CodeInjection
			or TravelVisual.Overcommit)
		{
			if (e.Kind is BattleEventKind.Damage or BattleEventKind.FirewallChanged
				&& e.After < e.Before && DirectVisualHit(events, index, program)
				&& e.EnemyId is int resolvedTarget && hitTargets.Add(resolvedTarget)
				&& _enemies.TryGetValue(resolvedTarget, out var resolvedEnemy))
			{
				var losses = AnimationLosses(events, index, resolvedTarget);
				// Comparing LaunchedCount before and after tells whether Launch actually started
				// an animation. The clone replica is attached only in that case.
				var launchedBefore = AttackAnimations.LaunchedCount;
				PresentationRegistry.Launch(AttackAnimations, presentation, new(
					origin * AttackAnimations.Size,
					AttackAnimations.VisualAnchor(resolvedEnemy.GetNode<Control>("%Artwork")),
					Hostile: false, losses.FirewallLoss, losses.IntegrityLoss, resolvedEnemy));
				if (presentation == TravelVisual.CloneAttack
						&& AttackAnimations.LaunchedCount > launchedBefore)
					AttachResolvedReplica(events, index, program,
						origin * AttackAnimations.Size, copies);
			}
		}
		// Firewall shatter counts only non-payload damage whose source program is the active
		// program, and only once per enemy per window.
		if (presentation == TravelVisual.FirewallShatter && e.Kind == BattleEventKind.FirewallChanged
				&& e.After < e.Before && e.DamageSource is { Payload: false } damageSource
				&& damageSource.ProgramId == program && e.EnemyId is { } shattered
				&& hitTargets.Add(shattered) && _enemies.TryGetValue(shattered, out var shatteredEnemy))
			PresentationRegistry.Launch(AttackAnimations, presentation, new(
				origin * AttackAnimations.Size,
				AttackAnimations.VisualAnchor(shatteredEnemy.GetNode<Control>("%Artwork")),
				Hostile: false, Firewall: true, Integrity: false, shatteredEnemy));
		// Deadlock and NullPointer scan forward to the next animation boundary and launch one
		// animation per enemy whose status succeeded. Any other presentation animates only the
		// current event's enemy.
		if (presentation is TravelVisual.Deadlock or TravelVisual.NullPointer
				&& PresentationRegistry.StatusSucceeded(presentation, e, program))
		{
			for (var statusIndex = index; statusIndex < events.Count; statusIndex++)
			{
				var statusEvent = events[statusIndex];
				// The boundary test skips the starting event, so a start that is itself a boundary
				// still gets processed.
				if (statusIndex > index && AnimationBoundary(statusEvent)) break;
				if (!PresentationRegistry.StatusSucceeded(presentation, statusEvent, program)) continue;
				if (statusEvent.EnemyId is not { } statusEnemyId
						|| !hitTargets.Add(statusEnemyId)
						|| !_enemies.TryGetValue(statusEnemyId, out var statusEnemy)) continue;
				PresentationRegistry.Launch(AttackAnimations, presentation, new(
					origin * AttackAnimations.Size,
					AttackAnimations.VisualAnchor(statusEnemy.GetNode<Control>("%Artwork")),
					Hostile: false, Firewall: false, Integrity: false, statusEnemy));
			}
		}
		else if (PresentationRegistry.StatusSucceeded(presentation, e, program)
				&& e.EnemyId is { } singleStatusEnemyId
				&& hitTargets.Add(singleStatusEnemyId)
				&& _enemies.TryGetValue(singleStatusEnemyId, out var singleStatusTarget))
			PresentationRegistry.Launch(AttackAnimations, presentation, new(
				origin * AttackAnimations.Size,
				AttackAnimations.VisualAnchor(singleStatusTarget.GetNode<Control>("%Artwork")),
				Hostile: false, Firewall: false, Integrity: false, singleStatusTarget));
		// Injection fires on the targeting event itself, before any damage, once per enemy.
		if (presentation == TravelVisual.Injection && e.Kind == BattleEventKind.ProgramTargeted
				&& e.EnemyId is { } targetedEnemy && hitTargets.Add(targetedEnemy)
				&& _enemies.TryGetValue(targetedEnemy, out var targetedEnemyView))
			PresentationRegistry.Launch(AttackAnimations, presentation, new(
				origin * AttackAnimations.Size,
				AttackAnimations.VisualAnchor(targetedEnemyView.GetNode<Control>("%Artwork")),
				Hostile: false, Firewall: false, Integrity: false, targetedEnemyView));
		// An antivirus healer gathers the Healing events that follow up to the next EnemyAction.
		// It keeps only real increases on enemies that still have views and repairs toward each of
		// their artwork anchors.
		if (e.Kind == BattleEventKind.EnemyAction
				&& e.ActionType == BattleEngine.EnemyActionType.Heal
				&& e.EnemyId is int antivirusHealerId
				&& _enemies.TryGetValue(antivirusHealerId, out var antivirusHealer)
				&& antivirusHealer.AnimationVisual is AntivirusVisual antivirusHealVisual)
			antivirusHealVisual.PlayRepair(events.Skip(index + 1)
				.TakeWhile(item => item.Kind != BattleEventKind.EnemyAction)
				.Where(item => item.Kind == BattleEventKind.Healing && item.After > item.Before
					&& item.EnemyId is int healed && _enemies.ContainsKey(healed))
				.Select(item => AttackAnimations.VisualAnchor(
					_enemies[item.EnemyId!.Value].GetNode<Control>("%Artwork"))).ToArray());
		// Same collection as the antivirus case, played by an incident-response visual instead.
		if (e.Kind == BattleEventKind.EnemyAction && e.ActionType == BattleEngine.EnemyActionType.Heal
				&& e.EnemyId is int incidentHealerId
				&& _enemies.TryGetValue(incidentHealerId, out var incidentHealer)
				&& incidentHealer.AnimationVisual is IncidentResponseVisual incidentHealVisual)
			incidentHealVisual.PlayRepair(events.Skip(index + 1)
				.TakeWhile(item => item.Kind != BattleEventKind.EnemyAction)
				.Where(item => item.Kind == BattleEventKind.Healing && item.After > item.Before
					&& item.EnemyId is int healed && _enemies.ContainsKey(healed))
				.Select(item => AttackAnimations.VisualAnchor(
					_enemies[item.EnemyId!.Value].GetNode<Control>("%Artwork"))).ToArray());
		// The attacker's artwork animation always plays. A projectile is added only when the
		// player actually lost firewall or integrity.
		if (e.Kind == BattleEventKind.EnemyAction &&
				e.ActionType == BattleEngine.EnemyActionType.Attack && e.EnemyId is int actingEnemy
				&& _enemies.TryGetValue(actingEnemy, out var enemy))
		{
			enemy.PlayArtworkAttack();
			var losses = AnimationLosses(events, index, null);
			if (losses.FirewallLoss || losses.IntegrityLoss)
			{
				// Each return leaves the whole method when the enemy's own visual projects the
				// attack. This skips the generic projectile and the code-stream branch below for
				// this event.
				if (enemy.AnimationVisual is HoneyPotVisual honeyVisual && honeyVisual.LayersAvailable
						&& honeyVisual.Blast is { CanProject: true }) return;
				if (enemy.AnimationVisual is DaemonHostVisual daemonVisual && daemonVisual.CanProject) return;
				if (enemy.AnimationVisual is ActiveFirewallVisual firewallVisual && firewallVisual.CanProject) return;
				if (enemy.AnimationVisual is IpsVisual ipsVisual && ipsVisual.CanProject) return;
				if (enemy.AnimationVisual is LoginPromptVisual loginVisual && loginVisual.CanProject) return;
				if (enemy.AnimationVisual is AclVisual aclVisual && aclVisual.CanProject) return;
				if (enemy.AnimationVisual is AntivirusVisual avVisual && avVisual.CanProject) return;
				if (enemy.AnimationVisual is PortScannerVisual scannerVisual && scannerVisual.CanProject) return;
				if (enemy.AnimationVisual is CaptchaVisual captchaVisual && captchaVisual.CanProject) return;
				if (enemy.AnimationVisual is LoadBalancerVisual balancerVisual && balancerVisual.CanProject) return;
				if (enemy.AnimationVisual is IncidentResponseVisual responseVisual && responseVisual.CanProject) return;
				if (enemy.AnimationVisual is SocVisual socVisual && socVisual.CanProject) return;
				if (enemy.AnimationVisual is RecognizerVisual recognizerVisual && recognizerVisual.CanProject) return;
				if (enemy.AnimationVisual is AiSentinelVisual sentinelVisual && sentinelVisual.CanProject) return;
				if (enemy.AnimationVisual is IdsVisual idsVisual && idsVisual.CanProject) return;
				if (enemy.AnimationVisual is EncryptionAlgorithmVisual encryptionVisual && encryptionVisual.CanProject) return;
				if (enemy.AnimationVisual is RateLimiterVisual rateVisual && rateVisual.CanProject) return;
				if (enemy.AnimationVisual is SecurityLoggerVisual loggerVisual && loggerVisual.CanProject) return;
				if (enemy.AnimationVisual is BehavioralAiVisual behavioralVisual && behavioralVisual.CanProject) return;
				if (enemy.AnimationVisual is NetworkSegmentationVisual segmentationVisual && segmentationVisual.CanProject) return;
				if (enemy.AnimationVisual is ThreatIntelVisual intelVisual && intelVisual.CanProject) return;
				if (enemy.AnimationVisual is RedTeamVisual redTeamVisual && redTeamVisual.CanProject) return;
				if (enemy.AnimationVisual is ZeroTrustVisual zeroTrustVisual && zeroTrustVisual.CanProject) return;
				if (enemy.AnimationVisual is SecurityBotVisual botVisual && botVisual.CanProject) return;
				if (enemy.AnimationVisual is SecurityArchitectVisual architectVisual && architectVisual.CanProject) return;
				// The fallback is a hostile animation from the enemy's artwork to the RAM anchor,
				// chosen from the adversary template's presentation for this action type.
				PresentationRegistry.Launch(AttackAnimations, PresentationRegistry.Resolve(
					PresentationRegistry.ForAction(_session.Content.Adversaries[enemy.TemplateId],
						e.ActionType!.Value), true), new(
					AttackAnimations.VisualAnchor(enemy.GetNode<Control>("%Artwork")),
					AttackAnimations.RamAnchor, Hostile: true, losses.FirewallLoss, losses.IntegrityLoss));
			}
		}
		// Code-stream and coordinated attacks skip the DirectVisualHit check. Any drop on a
		// not-yet-hit enemy animates, and the enemy is marked hit before launching.
		if (presentation is TravelVisual.CodeStream or TravelVisual.Coordinated
				&& e.Kind is BattleEventKind.Damage or BattleEventKind.FirewallChanged
				&& e.After < e.Before && e.EnemyId is { } streamTargetId && !hitTargets.Contains(streamTargetId)
				&& _enemies.TryGetValue(streamTargetId, out var streamTarget))
		{
			hitTargets.Add(streamTargetId);
			var losses = AnimationLosses(events, index, streamTargetId);
			PresentationRegistry.Launch(AttackAnimations, presentation,
				new(origin * AttackAnimations.Size,
					AttackAnimations.VisualAnchor(streamTarget.GetNode<Control>("%Artwork")),
					Hostile: false, losses.FirewallLoss, losses.IntegrityLoss, streamTarget));
		}
	}

	/// <summary>
	/// A program's presentation comes from its definition. An enemy action's presentation comes
	/// from the adversary template. Other events, or an enemy without a view, give null.
	/// </summary>
	CombatPresentation? AudioPresentation(BattleEvent e)
	{
		if (e.Kind == BattleEventKind.ProgramExecuted && e.ContentId is not null)
			return _definitions.GetValueOrDefault(e.ContentId)?.Presentation;
		return e.Kind == BattleEventKind.EnemyAction && e.EnemyId is int id
			&& e.ActionType is BattleEngine.EnemyActionType action
			&& _enemies.TryGetValue(id, out var enemy)
				? PresentationRegistry.ForAction(
					_session.Content.Adversaries[enemy.TemplateId], action) : null;
	}
	[Export] public bool ShowDebugFeedback
	{
		get => _showDebugFeedback;
		// Before the node is ready the value is only stored, since the feedback label cannot be
		// looked up yet.
		set { _showDebugFeedback = value; if (IsNodeReady()) GetNode<Label>("%Feedback").Visible = value; }
	}
	public BattleRewardsView RewardsOverlay { get; private set; } = default!;
	public override void _Process(double delta)
	{
		// UpdateInput runs only when the panel's visibility flips, not every frame.
		var modifierInfoOpen = SystemModifiersInfo?.DetailsPanel?.Visible ?? false;
		if (modifierInfoOpen != _modifierInfoOpen)
		{
			_modifierInfoOpen = modifierInfoOpen;
			UpdateInput();
		}
		// A pending result waits while saving is blocked. Both flags are cleared before the scene
		// change so it fires once, and victory wins if both are set.
		if ((!_defeatPending && !_victoryPending) || _session.SaveBlocked) return;
		var destination = _victoryPending ? "res://Scenes/Progression/Victory.tscn" : "res://Scenes/Progression/Defeat.tscn";
		_defeatPending = false; _victoryPending = false;
		GetTree().ChangeSceneToFile(destination);
	}
	/// <summary>
	/// Reports the same _busy flag used while events are being played.
	/// </summary>
	public bool IsPlayingEvents => _busy;
}
