/*
 * Runs a Godot combat screen. On ready it rebuilds parts of its scene tree (a framed reward
 * header, a RAM row with deck and trash piles, and overlays), wires the buttons, and binds to the
 * session's active battle coordinator, resuming a Setup or EnemyTurn phase if needed. Player
 * actions go through RunAsync: it sets a busy flag, runs one coordinator command, animates its
 * events, keeps resolving enemy turns while the phase stays EnemyTurn with no outcome, and then
 * resyncs the view. FinishIfNeeded commits an outcome once, and Return can only leave after that
 * commit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CyberHacker.Audio;
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.Persistence;
using CyberHacker.UI.Loadout;
using CyberHacker.UI.Rewards;
using Godot;
namespace CyberHacker.UI.Combat;
public partial class CombatView : Control
{
	public override async void _Ready()
	{
		// _alive is set before any later step so that RunAsync, which rejects every call while it
		// is false, can run the resume commands at the end of this method.
		_session = GetNode<GameSession>("/root/GameSession"); _alive = true; CombatTypography.Apply(this); var rewardLabel = GetNode<RichTextLabel>("%Reward");
		var rewardHeader = new PanelContainer { Name = "RewardHeader", SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore };
		// The index is read before the header is added, so inserting the header at that index and
		// then reparenting the label keeps the reward in the label's old layout position.
		rewardHeader.CustomMinimumSize = new Vector2(252, 38); var parent = rewardLabel.GetParent(); var index = rewardLabel.GetIndex();
		parent.AddChild(rewardHeader); parent.MoveChild(rewardHeader, index); rewardLabel.Reparent(rewardHeader);
		rewardHeader.AddThemeStyleboxOverride("panel", new StyleBoxEmpty { ContentMarginLeft = 40, ContentMarginRight = 40, ContentMarginTop = 17, ContentMarginBottom = 7 });
		SharedArtwork.Frame(rewardHeader, "res://Assets/Images/Combat/Frames/rewards.png", 90, true, .15f); var rewardArtwork = rewardHeader.GetNode<NinePatchRect>("FrameArtwork/Frame"); rewardArtwork.PatchMarginLeft = rewardArtwork.PatchMarginRight = 240;
		rewardLabel.BbcodeEnabled = true; rewardLabel.FitContent = true; rewardLabel.ScrollActive = false; rewardLabel.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		rewardLabel.AddThemeFontOverride("normal_font", CombatTypography.SecondaryFont()); rewardLabel.AddThemeFontSizeOverride("normal_font_size", 10);
		// Feedback is moved to the last child of the layout so it sits below everything else.
		var layout = GetNode<VBoxContainer>("Margin/Layout"); layout.MoveChild(GetNode<Label>("%Feedback"), layout.GetChildCount() - 1);
		var feedback = GetNode<Label>("%Feedback"); feedback.AddThemeFontOverride("font", CombatTypography.SecondaryFont());
		feedback.AddThemeFontSizeOverride("font_size", 11); feedback.Modulate = new Color(.75f, .85f, .88f, .8f);
		_criticalEdge = new CriticalIntegrityEdge { Name = "CriticalIntegrityEdge" }; AddChild(_criticalEdge);
		var row = GetNode<Control>("Margin/Layout/RamRow");
		var ramFrame = new TextureRect { Name = "RamFrame", Texture = CombatArtwork.Load("Combat/Frames/ram"), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = Control.MouseFilterEnum.Ignore };
		var ramArtwork = new Node2D { Name = "RamArtwork" }; row.AddChild(ramArtwork); row.MoveChild(ramArtwork, 0); ramArtwork.AddChild(ramFrame);
		var deck = new ProgramPileView { Name = "DeckPile", Title = "DECK" }; row.AddChild(deck);
		var trash = new ProgramPileView { Name = "TrashPile", Title = "TRASH" }; row.AddChild(trash);
		var scroll = GetNode<ScrollContainer>("%RamScroll"); scroll.CustomMinimumSize = Vector2.Zero; scroll.ClipContents = true; scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Auto; scroll.FollowFocus = true;
		// The deferred call runs the slot layout once more after _Ready returns, in addition to
		// every later resize of the row.
		row.Resized += LayoutRamSlots; Callable.From(LayoutRamSlots).CallDeferred();
		TrashOverlay = new InspectionOverlay { Name = "TrashOverlay" }; AddChild(TrashOverlay); TrashOverlay.Closed += OnTrashClosed;
		// The trash pile found by this path is the TrashPile created above, because it was added
		// to RamRow under that name.
		SetupProgramSelection(); SetupStatusPresentation(); SetupAttackAnimations(); GetNode<ProgramPileView>("Margin/Layout/RamRow/TrashPile").InspectRequested += InspectTrash; GetNode<Label>("%Feedback").Visible = ShowDebugFeedback;
		GetNode<RichTextLabel>("%Modifiers").TooltipText = "Programs loaded each player turn. Additional draws can expand RAM beyond this count.\n" +
			"Firewall resets to your starting Firewall at each player-turn start. It has no maximum.\n" +
			"Fixed Loot damage ignores Strengthened, Weakened,\nVulnerable and Program hit bonuses.\nFirewall and Bypass still apply.";
		GetNode<ScrollContainer>("%RamScroll").Resized += LayoutRamSlots;
		// The neutral background is only a fallback; it is replaced with the server's environment
		// art once a battle is bound.
		GetNode<TextureRect>("Background").Texture = CombatArtwork.Background(ServerEnvironment.Unspecified);
		GetNode<Button>("%Execute").Pressed += ExecuteSelected; GetNode<Button>("%EndTurn").Pressed += EndTurn; GetNode<Button>("%JackOut").Pressed += JackOut; GetNode<Button>("%Return").Pressed += Return;
		try
		{
			// With no coordinator, the screen shows either a pending reward review or a message,
			// and the three battle buttons are disabled before returning.
			if (_session.ActiveCoordinator == null)
			{
				if (_session.State.HasPendingRewardReview) ShowRewardsOverlay();
				else ShowResult("No active hack. Launch an attack from the Subnet.");
				GetNode<Button>("%JackOut").Disabled = GetNode<Button>("%EndTurn").Disabled = GetNode<Button>("%Execute").Disabled = true; return;
			}
			// Single throws if the server id is missing or duplicated; the catch below routes that
			// to Fail.
			_battle = _session.ActiveCoordinator; var server = _session.State.Servers.Single(s => s.Id == _battle.State.ServerId);
			GetNode<TextureRect>("Background").Texture = CombatArtwork.Background(server.Environment);
			GetNode<Label>("%Identity").Text = $"SUBNET {_battle.State.SubnetNumber:00} / {PlayerText.ServerIdentity(server)}";
			UpdateRewardHeader(_battle.State.PendingStolenCredits);
			// Definitions are cached as the coordinator resolves them, not as raw content, so
			// program views show the battle's version of each program.
			foreach (var program in _session.Content.Programs.Values) _definitions[program.Id] = _battle.ResolveProgram(program.Id).Definition;
			Synchronize();
			// Both resume paths pass initializing: true, because RunAsync otherwise rejects any
			// phase other than PlayerTurn. Any other phase only checks for an outcome that is
			// already present.
			if (_battle.State.Phase == BattlePhase.Setup) await RunAsync(_battle.Start, initializing: true);
			else if (_battle.State.Phase == BattlePhase.EnemyTurn) await RunAsync(_battle.ResolveEnemyTurn, initializing: true);
			else FinishIfNeeded();
		}
		catch (Exception exception) { Fail(exception); }
	}
	public override void _ExitTree()
	{
		// Clearing _alive first makes pending async continuations stop at their next _alive check
		// instead of touching a leaving scene.
		_alive = false;
		CancelCorruptInjection();
		GetNode<SystemVitals>("%Vitals").StopDamageFeedback();
		CompletePresentationDelays();
		if (AttackAnimations != null) AttackAnimations.StatusVisualsChanged -= RefreshImpactStatusVisuals;
		AttackAnimations?.Stop();
		AudioManager.For(this).SetCriticalIntegrity(false);
		_battle?.ClearPendingProgramSelection(); GetNode<ScrollContainer>("%RamScroll").Resized -= LayoutRamSlots; GetNode<Button>("%Execute").Pressed -= ExecuteSelected; GetNode<Button>("%EndTurn").Pressed -= EndTurn; GetNode<Button>("%JackOut").Pressed -= JackOut; GetNode<Button>("%Return").Pressed -= Return;
	}
	void ExecuteShortcut(string id, int slot)
	{
		// A shortcut only fires when its program id and slot match the current selection.
		if (!_alive || _busy || Inspecting || _selectedSlot != slot || _selectedProgram != id) return;
		ExecuteSelected();
	}
	async void ExecuteSelected()
	{
		if (_selectedProgram == null) return;
		// The instance is copied into a local so the command acts on the instance that was
		// selected when execution was requested.
		var instance = _selectedInstance;
		await RunAsync(() => _battle.ExecuteProgramInstance(instance));
	}
	/// <summary>
	/// enemyTurn: true only makes RunAsync play the end-turn sound; any enemy phase that follows is
	/// resolved by RunAsync's loop.
	/// </summary>
	async void EndTurn() => await RunAsync(_battle.EndPlayerTurn, true);
	async void JackOut()
	{
		// Jack-out is refused while saving is blocked, once an outcome is committed or a victory
		// or defeat is pending, or when the coordinator reports it is not allowed.
		if (_session.SaveBlocked || _committed || _defeatPending || _victoryPending || !_battle.CanJackOut) return;
		await RunAsync(_battle.JackOut);
	}
	async void UseLoot(int slot) => await RunAsync(() => _battle.UseLootSlot(slot));
	void SelectProgram(string id, int slot)
	{
		// When the coordinator is waiting for a RAM program choice, a click on a slot answers that
		// request by matching the slot's instance id against the offered targets, and it does not
		// select the program for execution.
		if (_alive && !_busy && !Inspecting && _battle.PendingProgramSelection?.Zone == ProgramCopyZone.Ram)
		{
			var option = _battle.GetPendingProgramTargets().FirstOrDefault(p => p.Selection.RamInstanceId == _visibleRam[slot]?.InstanceId);
			if (option != null) CommitProgramSelection(option.Selection);
			return;
		}
		// Normal selection needs an idle player turn with no pending remote execution and no
		// outcome.
		if (!_alive || _busy || Inspecting || _battle.PendingRemoteExecution != null || _battle.Outcome != null || _battle.State.Phase != BattlePhase.PlayerTurn) return;
		_selectedProgram = id; _selectedSlot = slot; _selectedInstance = _visibleRam[slot].InstanceId; AudioManager.For(this).Play(SoundEffect.ProgramSelect); Feedback("Program selected. Choose a target if required, then EXECUTE PROGRAM."); UpdateInput();
	}
	async void SelectTarget(int id)
	{
		if (!_alive || _busy || Inspecting || SelectingProgram || _battle.Outcome != null || _battle.State.Phase != BattlePhase.PlayerTurn) return;
		// A pending remote execution turns the target click into its answer, and that answer runs
		// through RunAsync so its events are played.
		if (_battle.PendingRemoteExecution is { } pending)
		{
			await RunAsync(() => _battle.SelectRemoteExecutionTarget(pending.RequestId, id));
			return;
		}
		// A plain target choice is applied straight to the coordinator without RunAsync; on
		// rejection the error is shown and the visible taunter's status pulses.
		var result = _battle.SelectTarget(id);
		if (!result.Accepted)
		{
			Feedback(result.Error);
			if (VisibleTaunter is int taunter) _enemies[taunter].StatusEffect.PulseTaunt();
		}
		else { AudioManager.For(this).Play(SoundEffect.TargetSelect); Synchronize(); }
		UpdateInput();
	}
	async Task RunAsync(Func<BattleCommandResult> command, bool enemyTurn = false, bool initializing = false)
	{
		// Outside initialization, commands are accepted only in PlayerTurn, and never while busy,
		// inspecting or after exit.
		if (!_alive || _busy || Inspecting || (!initializing && _battle.State.Phase != BattlePhase.PlayerTurn)) return;
		_busy = true; UpdateInput();
		try
		{
			// The phase is read before the command runs because the command can change it;
			// PlayAsync uses it to know whether these events came from enemy resolution.
			bool resolvingEnemy = _battle.State.Phase == BattlePhase.EnemyTurn;
			var result = command();
			// An accepted command that opened a program choice returns here without playing events
			// or resolving enemy turns; the choice UI takes over.
			if (result.Accepted && SelectingProgram)
			{
				_busy = false; ShowProgramSelection(); return;
			}
			// On rejection, busy is cleared and the view is resynced so the screen matches the
			// coordinator again.
			if (!result.Accepted) { Feedback(result.Error ?? "Command rejected."); _busy = false; Synchronize(); UpdateInput(); return; }
			if (enemyTurn) AudioManager.For(this).Play(SoundEffect.EndTurn);
			// Only exile copies whose effect is RetainProgram, RecoverProgram or DeckDouble get
			// the memory-exile animation, and it plays before the command's events.
			var exileCopy = result.ExecutionCopy is { Destination: ProgramExecutionDestination.Exile } copy && _definitions[copy.ProgramId].Effect is ProgramEffect.RetainProgram or ProgramEffect.RecoverProgram or ProgramEffect.DeckDouble ? copy : null;
			if (exileCopy != null) await PresentMemoryExile(exileCopy);
			await PlayAsync(result.Events, resolvingEnemy); if (!_alive) return;
			while (_alive && _battle.State.Phase == BattlePhase.EnemyTurn && _battle.Outcome == null) await PlayAsync(_battle.ResolveEnemyTurn().Events, true);
			if (!_alive) return;
			// Busy is cleared before FinishIfNeeded so the result screens it opens are not
			// blocked; an exception thrown there still reaches Fail.
			_selectedProgram = null; _selectedSlot = -1; Synchronize(); _busy = false; FinishIfNeeded(); if (_alive) UpdateInput();
		}
		catch (Exception exception) { if (_alive) Fail(exception); }
	}
	void FinishIfNeeded()
	{
		// _committed makes this run once per battle, so ApplyBattleOutcome is never applied twice.
		var outcome = _battle.Outcome; if (outcome == null || _committed) return;
		if (!_session.ApplyBattleOutcome()) throw new InvalidOperationException("Battle outcome could not be committed.");
		_committed = true; StopStatusVisuals();
		if (outcome.Kind == BattleOutcomeKind.JackOut) { var result = GetTree().ChangeSceneToFile("res://Scenes/Subnet/Subnet.tscn"); if (result != Error.Ok) throw new InvalidOperationException($"Cannot return to Subnet: {result}"); return; }
		if (outcome.Kind == BattleOutcomeKind.Victory)
		{
			// A victory that also ends the run only sets the pending flag; otherwise the rewards
			// overlay opens.
			if (_session.State.Status == RunStatus.Victory) _victoryPending = true; else ShowRewardsOverlay();
			return;
		}
		// Every other outcome kind is treated as a defeat: audio stops and the defeat flag is set.
		AudioManager.For(this).StopAll(); _defeatPending = true;
	}
	void ShowRewardsOverlay()
	{
		// IsInstanceValid stops a second overlay from being added, and it also allows a new
		// overlay after the old one has been freed.
		if (GodotObject.IsInstanceValid(RewardsOverlay)) return;
		RewardsOverlay = RewardsScene.Instantiate<BattleRewardsView>(); AddChild(RewardsOverlay);
	}
	void Return()
	{
		// Return works when no battle is bound or after the outcome has been committed.
		if (!_alive || _busy || Inspecting || (_battle != null && !_committed)) return;
		AudioManager.For(this).Play(SoundEffect.Continue);
		var scene = _battle?.Outcome?.Kind == BattleOutcomeKind.Defeat ? "res://Scenes/Progression/Defeat.tscn" : "res://Scenes/Subnet/Subnet.tscn";
		var result = GetTree().ChangeSceneToFile(scene); if (result != Error.Ok) Feedback($"Cannot return: {result}");
	}
	void Fail(Exception exception)
	{
		// _busy is set and never cleared here, so after an error RunAsync and the selection
		// handlers reject all further input.
		_busy = true; GD.PushError(exception.ToString()); Feedback("Combat error: " + exception.Message);
		if (_battle != null) UpdateInput();
	}

	void ShowResult(string text)
	{
		GetNode<Label>("%ResultText").Text = text;
		GetNode<PanelContainer>("%Result").Show();
	}
	void UpdateRewardHeader(int pending)
	{
		var server = _session.State.Servers.Single(s => s.Id == _battle.State.ServerId);
		// Only a Mainframe on the last subnet is labelled FINAL TARGET, and it shows no reward or
		// stolen text. Other Mainframes show UNDISCLOSED.
		var label = server.Definition.Kind == ServerKind.Mainframe && _battle.State.SubnetNumber == SubnetGenerator.TotalSubnets ? "FINAL TARGET" : "BREACH REWARD / ";
		var reward = label == "FINAL TARGET" ? "" : server.Definition.Kind == ServerKind.Mainframe ? "UNDISCLOSED" : $"{server.Definition.Rewards.Credits} CR";
		// For example, a server with 50 credits and 12 pending shows "BREACH REWARD / 50 CR + 12
		// STOLEN".
		var stolen = pending > 0 && label != "FINAL TARGET" ? $" + {pending} STOLEN" : "";
		var target = GetNode<RichTextLabel>("%Reward"); target.Text = $"[center][color=#88aebd]{label}[/color][color=#c5e9ef]{reward}[/color][color=#7ce0c4]{stolen}[/color][/center]";
		// The width is measured on the plain text without BBCode at size 10, plus 2 pixels, so the
		// fitted label has room for the whole line.
		target.CustomMinimumSize = new Vector2(target.GetThemeFont("normal_font").GetStringSize(label + reward + stolen, HorizontalAlignment.Left, -1, 10).X + 2, 16);
	}
	void Feedback(string text) => GetNode<Label>("%Feedback").Text = text;
	void Synchronize()
	{
		// The state values are copied into view fields that the later Render calls draw from.
		var state = _battle.State; _displayPhase = state.Phase; _integrity = state.Integrity; _maxIntegrity = state.MaxIntegrity; _firewall = state.Firewall;
		_power = state.Power; _maxPower = state.MaxPower; _ramCapacity = state.HandSize;
		_resourcesText = CombatModifierText.Resources(state.HandSize, state.SelfDamagePerTurn);
		_permanentText = CombatModifierText.Persistent(state);
		foreach (var enemy in state.Adversaries)
		{
			// An enemy view is created the first time its instance id appears; later syncs only
			// update its vitals and intent.
			if (!_enemies.TryGetValue(enemy.InstanceId, out var view)) view = AddEnemy(enemy.InstanceId, enemy.TemplateId, enemy.Health, enemy.Shields);
			view.SetVitals(enemy.Health, enemy.Shields);
			var intent = _battle.GetEnemyIntent(enemy.InstanceId, true);
			view.SetIntent(StatusText.Intent(intent), StatusText.IntentDetails(intent));
			view.TooltipText = "Scheduled action; statuses and earlier actions can change its execution.";
		}
		// ToArray makes a snapshot of the ids, so removing views does not change the dictionary
		// while it is being enumerated.
		foreach (var id in _enemies.Keys.Where(id => !state.Adversaries.Any(a => a.InstanceId == id)).ToArray()) RemoveEnemy(id);
		// Statuses are rebuilt from scratch on each sync, and entries that share an id overwrite
		// earlier ones.
		_statuses.Clear();
		// An effect with no adversary belongs to the player and any other to the server side;
		// upcoming effects are flagged so they can be drawn apart from active ones.
		foreach (var effect in state.ActiveEffects.Concat(state.UpcomingEffects))
			_statuses[effect.Id] = new StatusView(effect.Id, effect.EffectType.ToString(), effect.AdversaryInstanceId, effect.AdversaryInstanceId == null ? PlayerOrServer.Player : PlayerOrServer.Server, null, null,
				effect.TurnsRemaining, null, effect.Expiry, state.UpcomingEffects.Contains(effect));
		foreach (var effect in state.ActiveGlobalEffects)
			_statuses[effect.Id] = new StatusView(effect.Id, effect.EffectType.ToString(), null, effect.AppliesTo, effect.SourceInstanceId, null, null, null, BattleEffectExpiry.PhaseTicks);
		foreach (var enemy in state.Adversaries)
		{
			if (enemy.IsIsolated) _statuses[enemy.IsolationStatusId] = new StatusView(enemy.IsolationStatusId, "Isolated", enemy.InstanceId, PlayerOrServer.Server, null, null,
				enemy.IsolationTurnsRemaining, null, BattleEffectExpiry.PhaseTicks);
			foreach (var dot in enemy.DamageOverTimeEffects)
			{
				_statuses[dot.Id] = new StatusView(dot.Id, "DamageOverTime", enemy.InstanceId, PlayerOrServer.Server, null,
					dot.SourceProgramId, dot.TurnsRemaining, dot.Damage, BattleEffectExpiry.PhaseTicks);
				// A Patient Zero damage-over-time effect gets a second status entry of its own
				// while it has turns remaining.
				if (dot.IsPatientZero && dot.TurnsRemaining > 0) _statuses[dot.PatientZeroStatusId] = new StatusView(
					dot.PatientZeroStatusId, "PatientZero", enemy.InstanceId, PlayerOrServer.Server, null,
					dot.SourceProgramId, dot.TurnsRemaining, dot.Damage, BattleEffectExpiry.PhaseTicks);
			}
		}
		// Ids that no longer resolve keep their earlier cached definition.
		foreach (var id in state.CurrentHandProgramIds.Concat(state.TrashHeapProgramIds).Distinct())
			if (_battle.ResolveProgram(id) is { } resolved) _definitions[id] = resolved.Definition;
		RenderPrograms(state.CurrentHandProgramIds.Slots, state.DeckProgramIds.Count, state.TrashHeapProgramIds.Count);
		var loot = GetNode<GridContainer>("%Loot"); Clear(loot);
		// The loot grid is cleared and rebuilt with LootSlotCount views on every sync; a slot
		// counts as usable only if the coordinator lists its item.
		for (var i = 0; i < GameState.LootSlotCount; i++)
		{
			var view = LootScene.Instantiate<LootSlotView>(); loot.AddChild(view);
			var id = _battle.State.LootSlots[i]; var item = id != null ? _session.Content.Loot[id] : null;
			view.Configure(i, item, true, item != null && _battle.GetUsableLoot().Any(l => l.Id == item.Id)); view.UseRequested += UseLoot;
		}
		// The reward header is refreshed because the pending stolen credits can change during
		// combat.
		UpdateRewardHeader(state.PendingStolenCredits); RenderVitals(); RenderStatuses(); UpdateInput();
	}
}
