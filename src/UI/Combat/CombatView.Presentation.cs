/*
 * Drives the battle screen's presentation layer: corrupt-data injection flights, staged remote
 * programs, execution banners, the pacing waits they await, the program-copy and deck-reveal
 * selection flow, and status glows on program cards. Pacing runs through DelayAsync, which scales
 * each duration by EventSeconds against a 0.12 second base and records each pending wait in
 * _presentationDelays so CompletePresentationDelays can release them together. Selection handlers
 * read the battle's pending request, act on it by request id, then call Synchronize and restore
 * focus. Status visuals combine player statuses with the battle state's permanent flags to mark
 * each program card as strengthened or weakened.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyberHacker.UI.Combat;

/// <summary>Local presentation of the existing battle command surface.</summary>
public partial class CombatView : Control
{
    /// <summary>
    /// Plays one injection batch: any running injection is stopped first, and the new one is
    /// stopped again after the wait. An EnemyId of 0 marks the player as recipient; the flight then
    /// starts from the program row instead of that enemy's artwork and runs 1.6 times faster. A
    /// batch whose program has no artwork is skipped without any feedback message.
    /// </summary>
    private async Task PresentCorruptInjection(CorruptInjectionBatch injection)
    {
        var artwork = CombatArtwork.Program(injection.Program);
        if (artwork == null) return;
        CancelCorruptInjection();
        _corruptInjection = new CorruptDataInjection
        {
            Name = "CorruptDataInjection",
        };
        AddChild(_corruptInjection);
        // Deck and Trash destinations fly to their piles; any other destination targets the
        // program row itself.
        var destination = injection.Destination == CorruptInjectionDestination.Deck
            ? GetNode<Control>("Margin/Layout/RamRow/DeckPile")
            : injection.Destination == CorruptInjectionDestination.Trash
                ? GetNode<Control>("Margin/Layout/RamRow/TrashPile")
                : GetNode<Control>("%Programs");
        var playerReceives = injection.EnemyId == 0;
        if (playerReceives)
        {
            Feedback($"+{injection.Quantity} CORRUPT DATA → TRASH / 1 POWER TO REMOVE");
        }
        if (playerReceives && destination is ProgramPileView pile) pile.Pulse();
        // The speed factor is inverse to EventSeconds: at 0.12 it is 1 (1.6 for the player), at
        // 0.06 it is 2 (3.2); the 0.001 floor keeps an EventSeconds of zero from dividing by zero.
        _corruptInjection.Configure(
            playerReceives ? GetNode<Control>("%Programs") : _enemies.GetValueOrDefault(injection.EnemyId)?.GetNode<Control>("%Artwork"),
            GetNode<Control>("Margin/Layout/RamRow"),
            destination,
            artwork,
            injection,
            (float)(0.12 / Math.Max(0.001, EventSeconds)) * (playerReceives ? 1.6f : 1f));
        // DelayAsync also scales by EventSeconds/0.12, so at EventSeconds 0.06 an enemy injection
        // waits 0.96 × 0.5 = 0.48 s and a player one 0.6 × 0.5 = 0.3 s, matching the faster
        // flight.
        await DelayAsync(0.96f / (playerReceives ? 1.6 : 1.0));
        CancelCorruptInjection();
    }
    /// <summary>
    /// Batches play strictly one after another; if the view stops being alive midway the method
    /// returns before clearing, so the list keeps its batches.
    /// </summary>
    private async Task PresentCorruptBacklash(List<CorruptInjectionBatch> backlashBatches)
    {
        foreach (var batch in backlashBatches)
        {
            if (!_alive) return;
            await PresentCorruptInjection(batch);
        }
        backlashBatches.Clear();
    }
    private void CancelCorruptInjection()
    {
        // The node may already be freed or queued for deletion; Stop is called only on a live one,
        // and the field is cleared either way.
        if (_corruptInjection != null && GodotObject.IsInstanceValid(_corruptInjection) && !_corruptInjection.IsQueuedForDeletion()) _corruptInjection.Stop();
        _corruptInjection = null;
    }
    /// <summary>
    /// Shows a program in the RAM slot held in _remoteStageSlot as a non-interactive, tinted card
    /// with its damage preview. The id is recorded even when no view occupies that slot.
    /// </summary>
    private void StageRemote(string id)
    {
        _remoteStageId = id;
        var slot = _remoteStageSlot;
        var view = GetNode<HBoxContainer>("%Programs").GetChildren().OfType<ProgramView>().FirstOrDefault(v => v.Slot == slot);
        if (view == null) return;
        var program = _definitions[id];
        view.Configure(program, _remoteStageSlot, new(false, false, program.PowerCost, null), true);
        view.DisplayDamagePreview(_battle.PreviewProgramDamage(id));
        view.SetInteraction(false, true);
        view.Reveal.Settle();
        // Green and blue channels above 1 brighten the card toward cyan to mark it as staged.
        view.Modulate = new Color(.65f, 1.25f, 1.3f);
    }
    /// <summary>
    /// Replaces any previous banner in the footer with the program's artwork under a CRT reveal,
    /// followed by a "name / mode" label.
    /// </summary>
    private void ShowExecutionBanner(GameProgram program, string mode = "DOUBLE EFFECT ×2")
    {
        if (_executionBanner != null) { _executionBanner.QueueFree(); _executionBanner = null; }
        _executionBanner = new HBoxContainer
        {
            Name = "ExecutionDisplay",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        GetNode<Control>("%FooterSpace").AddChild(_executionBanner);
        _executionBanner.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var reveal = new CrtProgramReveal { CustomMinimumSize = new Vector2(38, 28) };
        var clip = new Control { Name = "Clip", ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
        reveal.AddChild(clip);
        var visual = new Control { Name = "Visual", MouseFilter = MouseFilterEnum.Ignore };
        clip.AddChild(visual);
        var artwork = new TextureRect { TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps, Texture = CombatArtwork.Program(program), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
        visual.AddChild(artwork);
        artwork.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _executionBanner.AddChild(reveal);
        reveal.Play(0, .5);
        _executionBanner.AddChild(new Label { Name = "Name", Text = $"{program.Name} / {mode}", MouseFilter = MouseFilterEnum.Ignore });
    }
    /// <summary>
    /// Sets the tint at once, fades it back to white over FeedbackSeconds, and returns after the
    /// standard pause; during enemy actions the pause lasts exactly as long as the fade.
    /// </summary>
    private async Task FlashAsync(Control control, Color color)
    {
        control.Modulate = color;
        control.CreateTween().TweenProperty(control, "modulate", Colors.White, FeedbackSeconds);
        await PauseAsync();
    }
    /// <summary>
    /// During enemy actions this is EnemyImpact scaled the same way DelayAsync scales it, so fades
    /// and pauses end together; otherwise it is EventSeconds itself.
    /// </summary>
    private double FeedbackSeconds => _enemyActionPlaying ? CombatPresentationTiming.EnemyImpact * EventSeconds / .12 : EventSeconds;
    private Task PauseAsync()
        => DelayAsync(_enemyActionPlaying ? CombatPresentationTiming.EnemyImpact : CombatPresentationTiming.PlayerFeedback);
    /// <summary>
    /// All presentation waits go through here. The duration is multiplied by EventSeconds/0.12, so
    /// 0.5 lasts 0.5 s at EventSeconds 0.12 and 0.25 s at 0.06. The timer keeps running while the
    /// tree is paused and follows the time scale. Once the view is no longer alive, every new wait
    /// completes at once.
    /// </summary>
    private Task DelayAsync(double seconds)
    {
        if (!_alive) return Task.CompletedTask;
        var completion = new TaskCompletionSource();
        _presentationDelays.Add(completion);
        GetTree().CreateTimer(seconds * EventSeconds / .12, true, false, false).Timeout +=
            () =>
            {
                // Removing before completing keeps the list to waits still outstanding;
                // TrySetResult does nothing if CompletePresentationDelays already finished this
                // one.
                _presentationDelays.Remove(completion);
                completion.TrySetResult();
            };
        return completion.Task;
    }

    /// <summary>
    /// Releases every outstanding wait immediately; their timers still fire later, but the
    /// callbacks then find nothing left to do.
    /// </summary>
    private void CompletePresentationDelays()
    {
        // Iterates a snapshot because completing a task can run its continuation inline, which may
        // add or remove entries in the live list.
        foreach (var completion in _presentationDelays.ToArray()) completion.TrySetResult();
        _presentationDelays.Clear();
    }
    /// <summary>
    /// True while either a program-copy selection or a deck reveal is pending;
    /// CancelProgramSelection handles both.
    /// </summary>
    private bool SelectingProgram => _battle?.PendingProgramSelection != null || _battle?.PendingDeckReveal != null;

    /// <summary>
    /// Builds the hidden cancel button, placed second in the footer, and the footer hint label for
    /// RAM selections; UpdateProgramSelectionInput controls their visibility.
    /// </summary>
    private void SetupProgramSelection()
    {
        _cancelProgramSelection = new SharedButton
        {
            Name = "CancelProgramSelection",
            Text = "CANCEL",
            Compact = true,
            Kind = SharedButtonKind.Secondary,
            Visible = false,
        };
        var footer = GetNode<HBoxContainer>("Margin/Layout/Footer");
        footer.AddChild(_cancelProgramSelection);
        footer.MoveChild(_cancelProgramSelection, 1);
        _cancelProgramSelection.Pressed += CancelProgramSelection;

        _programSelectionHint = new Label
        {
            Name = "ProgramSelectionHint",
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _programSelectionHint.AddThemeFontOverride("font", CombatTypography.SecondaryFont());
        _programSelectionHint.AddThemeFontSizeOverride("font_size", 12);
        GetNode<Control>("%FooterSpace").AddChild(_programSelectionHint);
        _programSelectionHint.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }
    /// <summary>
    /// Any effect other than retain or recover falls back to the exile wording.
    /// </summary>
    private static string SelectionInstruction(ProgramEffect effect)
    {
        return effect switch
        {
            ProgramEffect.RetainProgram => "SELECT PROGRAM TO RETAIN",
            ProgramEffect.RecoverProgram => "SELECT PROGRAM TO RECOVER",
            _ => "SELECT PROGRAM TO EXILE",
        };
    }
    /// <summary>
    /// A pending deck reveal takes priority over a program selection. Trash-zone selections open
    /// the trash overlay in selection mode; RAM-zone ones focus the first selectable card.
    /// </summary>
    private void ShowProgramSelection()
    {
        if (_battle.PendingDeckReveal != null)
        {
            // Synchronize runs before either view opens so cards and piles reflect the state that
            // raised the request.
            Synchronize();
            ShowDeckReveal();
            return;
        }
        var request = _battle.PendingProgramSelection;
        if (request == null) return;
        Synchronize();
        Feedback(SelectionInstruction(request.Effect));
        if (request.Zone == ProgramCopyZone.Trash)
        {
            ShowTrash(true);
            return;
        }
        GetNode<HBoxContainer>("%Programs").GetChildren().OfType<ProgramView>()
            .FirstOrDefault(v => v.CanSelect)?.GrabFocus();
    }
    /// <summary>
    /// Only RAM-zone selections show the cancel button and hint; trash selections use the overlay's
    /// own close button. A card is interactive only when its instance id is among the pending
    /// targets and no action is running. When no RAM selection is pending the target set is null,
    /// so every card gets available = false here.
    /// </summary>
    private void UpdateProgramSelectionInput()
    {
        var request = _battle.PendingProgramSelection;
        var ramSelection = request?.Zone == ProgramCopyZone.Ram;
        _cancelProgramSelection.Visible = ramSelection;
        _cancelProgramSelection.Disabled = _busy;
        _programSelectionHint.Visible = ramSelection;
        if (request != null)
        {
            _programSelectionHint.Text = SelectionInstruction(request.Effect);
            Feedback(_programSelectionHint.Text);
        }
        var availableRamTargets = ramSelection
            ? _battle.GetPendingProgramTargets().Select(p => p.Selection.RamInstanceId).ToHashSet()
            : null;
        foreach (var view in GetNode<HBoxContainer>("%Programs")
            .GetChildren().OfType<ProgramView>())
        {
            var available = availableRamTargets?.Contains(view.InstanceId) == true;
            view.SetCopySelection(request != null, available);
            view.SetInteraction(ramSelection && !_busy && available, false);
        }
    }
    /// <summary>
    /// Does nothing while an action runs. A deck reveal is cancelled in preference to a program
    /// selection if both are pending; the trash overlay is then closed and taken out of selection
    /// mode before resyncing.
    /// </summary>
    private void CancelProgramSelection()
    {
        if (_busy || !SelectingProgram) return;
        if (_battle.PendingDeckReveal is { } reveal)
            _battle.CancelDeckReveal(reveal.RequestId);
        else if (_battle.PendingProgramSelection is { } request)
            _battle.CancelProgramSelection(request.RequestId);
        if (TrashOverlay.Visible) TrashOverlay.Close();
        TrashOverlay.SelectionMode = false;
        Synchronize();
        RestoreProgramFocus();
    }

    /// <summary>
    /// Rebuilds the trash overlay as a choose-one list: one row per reveal option with art, a
    /// numbered name, its summary plus any reason text, and a button disabled for ineligible
    /// options. Focus lands on the first eligible option's button, if there is one.
    /// </summary>
    private void ShowDeckReveal()
    {
        var pending = _battle.PendingDeckReveal;
        TrashOverlay.Clear();
        TrashOverlay.SelectionMode = true;
        TrashOverlay.SetCloseText("CANCEL");
        TrashOverlay.Text($"SPOOF / CHOOSE 1 OF {pending.Options.Count}", 26);
        TrashOverlay.Text("Chosen Program: free, effect twice, destination once. Unchosen Programs go to Trash. Spoof is EXILED.", 16);
        SharedButton first = null;
        foreach (var option in pending.Options)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 16);
            TrashOverlay.Content.AddChild(row);
            var art = new TextureRect { TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps, Texture = CombatArtwork.Program(option.Program.Definition), CustomMinimumSize = new Vector2(88, 88), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
            row.AddChild(art);
            var labels = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            row.AddChild(labels);
            labels.AddChild(new Label { Text = $"{option.Index + 1}. {option.Program.Definition.Name}", AutowrapMode = TextServer.AutowrapMode.WordSmart });
            labels.GetChild<Label>(0).AddThemeFontSizeOverride("font_size", 19);
            labels.AddChild(new Label { Text = ProgramText.Summary(option.Program.Definition, true) + (option.Reason == null ? "" : "\n" + option.Reason), AutowrapMode = TextServer.AutowrapMode.WordSmart });
            labels.GetChild<Label>(1).AddThemeFontSizeOverride("font_size", 14);
            var choose = new SharedButton { Name = "ChooseReveal" + option.Index, Text = "EXECUTE TWICE", Compact = true, Disabled = !option.Eligible };
            row.AddChild(choose);
            if (option.Eligible && first == null) first = choose;
            // Each foreach iteration has its own option variable, so every button's handler gets
            // its own option along with the shared pending request.
            choose.Pressed += () => OnDeckReveal(option, pending);
        }
        TrashOverlay.Open(); UpdateInput(); first?.GrabFocus();
    }
    /// <summary>
    /// Closing the overlay while a selection or reveal is pending counts as cancelling it.
    /// </summary>
    private void OnTrashClosed()
    {
        if (SelectingProgram) CancelProgramSelection();
        TrashOverlay.SelectionMode = false;
        UpdateInput();
    }

    public override void _UnhandledKeyInput(InputEvent input)
    {
        // Marking the event handled keeps ui_cancel from reaching other handlers once it has
        // cancelled a selection.
        if (SelectingProgram && input.IsActionPressed("ui_cancel"))
        {
            CancelProgramSelection();
            GetViewport().SetInputAsHandled();
        }
    }
    /// <summary>
    /// Prefers the previously selected instance if it is still selectable, then the first
    /// selectable card, and falls back to the End Turn button when no card can be selected.
    /// </summary>
    private void RestoreProgramFocus()
    {
        var views = GetNode<HBoxContainer>("%Programs").GetChildren().OfType<ProgramView>();
        var target = views.FirstOrDefault(v => v.InstanceId == _selectedInstance && v.CanSelect)
            ?? views.FirstOrDefault(v => v.CanSelect);
        if (target != null) target.GrabFocus();
        else GetNode<Button>("%EndTurn").GrabFocus();
    }
    /// <summary>
    /// Ignored while busy or when no program selection is pending; the request is captured before
    /// awaiting, so its id is the one sent to SelectProgramCopy. The view may have died during the
    /// await, so _alive is checked before touching nodes.
    /// </summary>
    private async Task CommitProgramSelection(ProgramCopySelection target)
    {
        if (_busy || _battle.PendingProgramSelection is not { } request) return;
        TrashOverlay.Hide();
        TrashOverlay.SelectionMode = false;
        await RunAsync(() => _battle.SelectProgramCopy(request.RequestId, target), false, false);
        if (!_alive) return;
        Synchronize();
        RestoreProgramFocus();
    }

    /// <summary>
    /// The exile message shows even when the card is not on screen; when it is, the card fades out
    /// over FeedbackSeconds, waits one pause, and its modulate is reset to white so the view is
    /// visible again.
    /// </summary>
    private async Task PresentMemoryExile(ProgramExecutionCopy execution)
    {
        var source = GetNode<HBoxContainer>("%Programs").GetChildren().OfType<ProgramView>()
            .FirstOrDefault(v => v.InstanceId == execution.RamInstanceId);
        var message = GetNode<Label>("%Feedback");
        message.Show(); Feedback("EXILED / " + _definitions[execution.ProgramId].Name);
        if (source == null) return;
        source.CreateTween().TweenProperty(source, "modulate:a", 0f, FeedbackSeconds);
        await PauseAsync();
        if (_alive && GodotObject.IsInstanceValid(source)) source.Modulate = Colors.White;
    }
    public ProgramInfoButton SystemModifiersInfo { get; private set; }

    /// <summary>
    /// Restructures the system panel: the modifiers text moves into a new VBox inside the scroll,
    /// under a player status ribbon placed first; the modifiers title is wrapped in a header row
    /// with an info button; and a Node2D layer under %System holds the status frame effect.
    /// </summary>
    private void SetupStatusPresentation()
    {
        var scroll = GetNode<ScrollContainer>("Margin/Layout/Body/System/Layout/Scroll");
        var modifiers = GetNode<RichTextLabel>("%Modifiers");
        var content = new VBoxContainer { Name = "ModifierContent", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        scroll.AddChild(content);
        modifiers.Reparent(content);
        scroll.FollowFocus = true;
        _playerStatusIcons = new StatusRibbon { Name = "PlayerStatusIcons", ShowInfo = false, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        content.AddChild(_playerStatusIcons);
        content.MoveChild(_playerStatusIcons, 0);
        var title = GetNode<Label>("Margin/Layout/Body/System/Layout/ModifiersTitle");
        var titleRow = new HBoxContainer { Name = "ModifiersHeader" };
        title.GetParent().AddChild(titleRow);
        // Moving the new row to the title's index before reparenting keeps the header where the
        // title was.
        title.GetParent().MoveChild(titleRow, title.GetIndex());
        title.Reparent(titleRow);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SystemModifiersInfo = new ProgramInfoButton { Name = "SystemModifiersInfo", Card = titleRow, HudHierarchy = true, CustomMinimumSize = new Vector2(20, 20), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        titleRow.AddChild(SystemModifiersInfo);
        var layer = new Node2D { Name = "StatusLayer" };
        GetNode<Control>("%System").AddChild(layer);
        _systemStatusEffect = new StatusFrameEffect { Name = "SystemStatusEffect" };
        layer.AddChild(_systemStatusEffect);
    }
    /// <summary>
    /// Collects statuses not tied to an enemy whose scope includes the player, plus synthetic
    /// entries for the state's permanent damage boost and shield bypass, so those count like
    /// ordinary Strengthen and IgnoreShields statuses.
    /// </summary>
    private StatusView[] PlayerStatuses()
    {
        var visible = _statuses.Values.Where(s => s.EnemyId is null && s.Scope is PlayerOrServer.Player or PlayerOrServer.Both).ToList();
        if (_battle.State.AlwaysDamageBoost) visible.Add(new(InstalledStrength, "Strengthen", null, PlayerOrServer.Player, null, null, 999, null, BattleEffectExpiry.PhaseTicks, false));
        if (_battle.State.AlwaysIgnoreShields) visible.Add(new(InstalledBypass, "IgnoreShields", null, PlayerOrServer.Player, null, null, 999, null, BattleEffectExpiry.PhaseTicks, false));
        return visible.ToArray();
    }
    public static StatusEnergy ProgramEnergy(GameProgram program, int bonus, int strength, int weak, bool sharing)
    {
        // Programs that have neither Damage nor AllPowerMultiplier never show an energy state.
        // The flat bonus is left out when damage is shared, unless the program targets All.
        return (program.Damage ?? program.AllPowerMultiplier) == null
            ? StatusEnergy.None
            : HitEnergy((program.Damage ?? program.AllPowerMultiplier!.Value) + (sharing && program.Targets != ProgramTargets.All ? 0 : bonus), strength, weak);
    }
    private static StatusEnergy HitEnergy(double basis, int strength, int weak)
    {
        // Hit is the displayed damage: doubled per strength stack, halved per weak stack, rounded
        // down.
        double Hit(int s, int w) => Math.Floor(basis * Math.Pow(2, s) * Math.Pow(.5, w));
        if (basis <= 0) return StatusEnergy.None;
        var buffed = Hit(strength, weak);
        // A flag is set only if its modifier changes the rounded result, and both can be set.
        // Example: basis 3, strength 1, weak 1 gives 3; without strength it is 1, so Strengthened;
        // without weak it is 6, so Weakened. Basis 1 with weak 1 floors to 0 and is Weakened.
        return (strength > 0 && buffed > Hit(0, weak) ? StatusEnergy.Strengthened : StatusEnergy.None)
            | (weak > 0 && buffed < Hit(strength, 0) ? StatusEnergy.Weakened : StatusEnergy.None);
    }
    /// <summary>
    /// Recomputes availability, damage preview and the strengthen/weaken glow for every program
    /// card.
    /// </summary>
    private void RefreshProgramStatusVisuals()
    {
        if (_battle == null) return;
        var playerStatuses = PlayerStatuses();
        // Strength counts status entries, so two Strengthen entries double twice; weakness is
        // capped at one, and a Weakened status still waiting for the player's next turn is
        // ignored.
        var strength = playerStatuses.Count(s => s.Type is "Strengthen" or "Overclocked");
        var activeWeak = playerStatuses.Any(s => s.Type == "Weakened" && !s.PendingPlayerTurn) ? 1 : 0;
        // A server-scoped DamageSpread counts as shared damage, which drops the flat bonus in
        // ProgramEnergy for programs not targeting All.
        var spread = _statuses.Values.Any(s => s.Type == "DamageSpread" && s.Scope == PlayerOrServer.Server);
        foreach (var view in GetNode<HBoxContainer>("%Programs").GetChildren().OfType<ProgramView>())
        {
            // Availability is refreshed only for non-empty cards whose instance is in the current
            // hand.
            if (!view.IsEmpty && _battle.State.CurrentHandProgramIds.Find(view.InstanceId) != null) view.RefreshAvailability(_battle.GetProgramInstanceAvailability(view.InstanceId));
            view.DisplayDamagePreview(_battle.PreviewProgramDamage(view.ProgramId));
            // No glow once the battle is finished, on empty cards, when no enemy has health left,
            // or for unknown program ids. Power-multiplier programs are evaluated as a copy whose
            // Damage is multiplier × Power, e.g. 2 × 5 power = 10 before the bonus.
            var energy = _displayPhase == BattlePhase.Finished || view.IsEmpty || !_enemies.Values.Any(e => e.Health > 0) || !_definitions.TryGetValue(view.ProgramId, out var definition)
                ? StatusEnergy.None : ProgramEnergy(definition.AllPowerMultiplier is { } multiplier ? definition with { Damage = multiplier * _battle.State.Power } : definition, _battle.State.BonusDamage, strength, activeWeak, spread);
            view.StatusEffect.Display(energy, false);
        }
    }
}
