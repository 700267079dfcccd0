/*
 * Drives the enemy taunt highlight, the trash/program inspection overlay and the teardown of
 * status visuals for the combat view. UpdateTauntHighlight marks the living, non-isolated taunting
 * enemy, but only while a target is being chosen. ShowTrash fills one overlay in two modes: a
 * read-only trash listing opened by InspectTrash, or a pending program selection where each
 * grouped copy gets an exile or recover button that commits through CommitProgramSelection.
 * Inspecting is true while either the overlay or the modifier details panel is visible, and it
 * suppresses both the highlight and further inspections.
 */
using CyberHacker.Combat;
using CyberHacker.Audio;
using CyberHacker.Data;
using Godot;
using System;
using System.Linq;
#nullable disable
namespace CyberHacker.UI.Combat;
public partial class CombatView : Control
{
    /// <summary>
    /// Yields the enemy id of the first taunt status whose enemy is still present, has health above
    /// zero and is not isolated, or null when no status qualifies.
    /// </summary>
    private int? VisibleTaunter => _statuses.Values.FirstOrDefault(s => s.Type == "Taunt" && s.EnemyId is { } id && _enemies.TryGetValue(id, out var enemy) && enemy.Health > 0 && !enemy.IsIsolated)?.EnemyId;
    private void UpdateTauntHighlight()
    {
        // Because && binds tighter than ||, targeting holds when a remote execution is pending or
        // the selected program is single-target, provided the view is neither busy nor inspecting.
        var targeting = !_busy && !Inspecting && (_battle.PendingRemoteExecution != null || _selectedProgram != null && _definitions[_selectedProgram].Targets == ProgramTargets.Single);
        foreach (var (id, enemy) in _enemies) enemy.StatusEffect.Display(enemy.StatusEffect.Energy, targeting && id == VisibleTaunter);
    }
    public InspectionOverlay TrashOverlay { get; private set; }
    private bool Inspecting => TrashOverlay?.Visible == true || SystemModifiersInfo?.DetailsPanel?.Visible == true;
    private void InspectTrash()
    {
        // Read-only inspection opens only during the player turn of an unresolved battle, with no
        // other overlay or program selection already active.
        if (!_alive || _busy || Inspecting || SelectingProgram || _battle == null || _battle.Outcome != null || _battle.State.Phase != BattlePhase.PlayerTurn) return;
        ShowTrash(false);
    }
    private void StopStatusVisuals(bool preserveDeaths = false)
    {
        CancelCorruptInjection();
        GetNode<SystemVitals>("%Vitals").StopDamageFeedback();
        AudioManager.For(this).SetCriticalIntegrity(false);
        // Passing an empty collection to Display clears the player's status icons.
        _systemStatusEffect?.Stop(); AttackAnimations?.Stop(preserveDeaths); _playerStatusIcons?.Display([], _displayPhase);
        foreach (var enemy in _enemies.Values)
        {
            if (enemy.AnimationVisual != null) enemy.AnimationVisual.AnimationActive = false;
            enemy.StopImpactRecoil();
            enemy.StatusEffect.Stop(); enemy.StatusIcons.Display([], _displayPhase);
        }
        foreach (var view in GetNode<HBoxContainer>("%Programs").GetChildren(false).OfType<ProgramView>()) view.StatusEffect.Stop();
    }
    private void ShowTrash(bool selecting)
    {
        TrashOverlay.Clear(); TrashOverlay.SelectionMode = selecting; TrashOverlay.SetCloseText(selecting ? "CANCEL" : "CLOSE");
        TrashOverlay.Text(selecting ? SelectionInstruction(_battle.PendingProgramSelection.Effect) : "TRASH / PROGRAM INSPECTION", 26);
        if (selecting) TrashOverlay.Text(_battle.PendingProgramSelection.Effect == ProgramEffect.ExileProgram ? "Remove one copy for this Combat only. Owned Programs return next Combat." : "Recover one copy for the next Deck draw.", 16);
        var options = selecting ? _battle.GetPendingProgramTargets() : _battle.QueryProgramCopies(ProgramCopyZone.Trash);
        // Identical definitions collapse into one row with a count. Temporary ids are cut at
        // "_tmp_", so "a_tmp_1" and "a_tmp_4" share key "a", while IsTemporary in the key keeps
        // them apart from a permanent "a".
        var groups = options.Select(option => option.Program.Definition).GroupBy(p => new { Id = p.IsTemporary ? p.Id.Split("_tmp_", StringSplitOptions.None)[0] : p.Id, p.Name, p.Rarity, p.PowerCost, p.Description, p.Damage, p.ShieldAmount, p.Effect, p.Targets, p.Duration, p.DamagePerTurn, p.TargetsShieldsOnly, p.Stackable, p.IsTemporary }).ToArray();
        // The overlay still opens with only its headings when nothing is listed.
        if (groups.Length == 0) TrashOverlay.Text("TRASH EMPTY", 18);
        SharedButton first = null;
        foreach (var group in groups)
        {
            var p = group.First(); var row = new HBoxContainer(); row.AddThemeConstantOverride("separation", 20); TrashOverlay.Content.AddChild(row);
            row.AddChild(new TextureRect { TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps, Texture = CombatArtwork.Program(p), CustomMinimumSize = new Vector2(88, 88), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = Control.MouseFilterEnum.Ignore });
            var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; row.AddChild(text);
            // The power field shows "ALL" instead of the numeric cost whenever AllPowerMultiplier
            // is set.
            var title = new Label { Text = $"{p.Name}  ×{group.Count()}    /    POWER {(p.AllPowerMultiplier == null ? p.PowerCost.ToString() : "ALL")}", AutowrapMode = TextServer.AutowrapMode.WordSmart }; title.AddThemeFontSizeOverride("font_size", 19); text.AddChild(title);
            var body = new Label { Text = ProgramText.Summary(p, true) + $"\nTarget: {PlayerText.Target(p.Targets)}", AutowrapMode = TextServer.AutowrapMode.WordSmart, TooltipText = p.Description }; body.AddThemeFontSizeOverride("font_size", 16); text.AddChild(body);
            if (selecting)
            {
                // Within a group, the button is bound to the first option whose definition id
                // equals the representative copy, so pressing it commits exactly that one copy.
                var option = options.First(o => o.Program.Definition.Id == p.Id);
                var button = new SharedButton { Name = "SelectCopy", Text = _battle.PendingProgramSelection.Effect == ProgramEffect.ExileProgram ? "EXILE" : "RECOVER", Kind = _battle.PendingProgramSelection.Effect == ProgramEffect.ExileProgram ? SharedButtonKind.Destructive : SharedButtonKind.Primary, Compact = true };
                // The first button created is kept so it can take keyboard focus once the overlay
                // opens.
                row.AddChild(button); first ??= button; button.Pressed += async () => await CommitProgramSelection(option.Selection);
            }
        }
        // UpdateInput runs after Open so input handling sees the overlay as visible.
        TrashOverlay.Open(); UpdateInput(); first?.GrabFocus();
    }
}
