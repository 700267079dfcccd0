/*
 * Builds the combat view's attack animation layer and reads ordered battle event lists to stage
 * hits. SetupAttackAnimations must run once the session is set, since the other helpers read
 * AttackAnimations. Each attack's events run from one boundary event (program run, loot, enemy
 * action, phase change or effect resolution) up to the next. The helpers pick the card an attack
 * starts from, tell a direct program hit from a payload one, send replica art to wherever a new
 * temporary copy lands, and report which losses the victim took.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyberHacker.UI.Combat;

public partial class CombatView : Control
{
    private int _visibleDeck;
    private int _visibleTrash;
    private GameSession _session = null!;
    private BattleCoordinator _battle = null!;
    private string? _selectedProgram;
    private int _selectedInstance;
    private int _integrity;
    private int _maxIntegrity;
    private int _firewall;
    private int _power;
    private int _maxPower;
    private bool _alive;
    private bool _busy;
    private bool _committed;
    private bool _defeatPending;
    private bool _victoryPending;
    private bool _modifierInfoOpen;
    private CriticalIntegrityEdge _criticalEdge = null!;
    private BattlePhase _displayPhase;
    private CorruptDataInjection _corruptInjection = null!;
    private string? _remoteStageId;
    private HBoxContainer? _executionBanner;
    private bool _collapseWaited;
    private bool _enemyActionPlaying;
    private int? _payloadEnemyId;
    private SharedButton _cancelProgramSelection = null!;
    private Label _programSelectionHint = null!;
    private StatusRibbon _playerStatusIcons = null!;
    private StatusFrameEffect _systemStatusEffect = null!;

    /// <summary>
    /// Stays null until SetupAttackAnimations runs.
    /// </summary>
    public CombatAnimationLayer AttackAnimations { get; private set; } = null!;
    private void SetupAttackAnimations()
    {
        // Reads _session, so the session must already be assigned when setup is called.
        PresentationRegistry.Validate(_session.Content);
        AttackAnimations = new() { Name = "AttackAnimations" };
        AddChild(AttackAnimations);
        AttackAnimations.Configure(GetNode<ScrollContainer>("%RamScroll"));
        // Impacts that change status visuals make the view redraw its status icons.
        AttackAnimations.StatusVisualsChanged += RefreshImpactStatusVisuals;
    }
    private void RefreshImpactStatusVisuals()
    {
        // Skips the redraw once the player is dead, the view is out of the tree or the battle is
        // finished.
        if (_alive && IsInsideTree() && _displayPhase != BattlePhase.Finished) RenderStatuses();
    }
    private Vector2 CaptureProgramOrigin(BattleEvent execution)
    {
        // Freeze the source visual while compaction can still replace the row shortly afterward.
        var cards = GetNode<HBoxContainer>("%Programs").GetChildren(false).OfType<ProgramView>().ToArray();
        // A remote free execution starts from the remote stage slot, any other run from the
        // selected slot.
        var slot = execution.Detail == "REMOTE EXECUTION / FREE" ? _remoteStageSlot : _selectedSlot;
        // If no card holds that slot anymore, the first filled card showing the same program is
        // used instead.
        var card = cards.FirstOrDefault(v => v.Slot == slot) ?? cards.FirstOrDefault(v => !v.IsEmpty && v.ProgramId == execution.ContentId);
        // With no card found, the animation starts from the RAM anchor.
        return card is null ? AttackAnimations.RamAnchor : AttackAnimations.VisualAnchor(card.GetNode<Control>("%Artwork"));
    }
    private static bool AnimationBoundary(BattleEvent e) => e.Kind is BattleEventKind.ProgramExecuted or BattleEventKind.LootUsed or BattleEventKind.EnemyAction or BattleEventKind.PhaseChanged or BattleEventKind.EffectResolution;
    /// <summary>
    /// An anchor counts only if its control is visible and its point lies inside the animation
    /// layer's rectangle.
    /// </summary>
    private bool VisibleAnimationAnchor(Control? control) => control is not null && control.IsVisibleInTree() && new Rect2(Vector2.Zero, AttackAnimations.Size).HasPoint(AttackAnimations.VisualAnchor(control));
    private CombatPresentation? VisualPresentation(string? id)
    {
        var definition = id is null ? null : _definitions.GetValueOrDefault(id);
        // With no presentation of its own, the definition named by RunLevelSourceId supplies one.
        return definition?.Presentation ?? (definition?.RunLevelSourceId is { } source && _definitions.GetValueOrDefault(source) is { } exact ? exact.Presentation : null);
    }
    private static bool DirectVisualHit(IReadOnlyList<BattleEvent> events, int index, string program)
    {
        var e = events[index];
        // An explicit damage source decides: payload damage is never a direct hit.
        if (e.DamageSource is { } source) return !source.Payload && source.ProgramId == program;
        // Otherwise walks back to the previous boundary. The nearest ProgramTargeted decides if it
        // names this enemy and program. A PayloadDetonated found first makes the hit indirect.
        for (var i = index - 1; i >= 0 && !AnimationBoundary(events[i]); i--)
        {
            if (events[i].Kind == BattleEventKind.PayloadDetonated) return false;
            if (events[i].Kind == BattleEventKind.ProgramTargeted) return events[i].EnemyId == e.EnemyId && events[i].ContentId == program;
        }
        return false;
    }
    private void AttachResolvedReplica(IReadOnlyList<BattleEvent> events, int index, string? program, Vector2 origin, HashSet<string> copies)
    {
        // Rewinds to the boundary that opens this attack, or to index 0.
        var start = index; for (; start > 0 && !AnimationBoundary(events[start]); start--) { }
        for (var i = start; i < events.Count; i++)
        {
            var e = events[i];
            // The opening boundary is kept, and the scan stops at the next one.
            if (i > start && AnimationBoundary(e)) break;
            if (e.Kind != BattleEventKind.ProgramsChanged || e.ProgramsAfter is not { } after || e.ProgramsBefore is not { } before) continue;
            // The copy is the first temporary program whose id was not in the earlier temporary
            // list.
            var copy = after.Temporary.FirstOrDefault(p => !before.Temporary.Any(old => old.Id == p.Id));
            // An id already in copies is skipped, so each copy gets one replica.
            if (copy is null || !copies.Add(copy.Id)) continue;
            Control? target = null;
            // The target is the trash pile, the deck pile or the matching RAM card, checked in
            // that order.
            if (after.Trash.Contains(copy.Id)) target = GetNodeOrNull<Control>("Margin/Layout/RamRow/TrashPile");
            else if (after.Deck.Contains(copy.Id)) target = GetNodeOrNull<Control>("Margin/Layout/RamRow/DeckPile");
            else if (after.Ram.Contains(copy.Id)) target = GetNode<HBoxContainer>("%Programs").GetChildren(false).OfType<ProgramView>().FirstOrDefault(v => v.ProgramId == copy.Id);
            var def = program is null ? null : _definitions.GetValueOrDefault(program);
            // A missing or hidden target makes the replica attach at the origin. A program without
            // artwork attaches nothing.
            if (def is not null && CombatArtwork.Program(def) is { } artwork) AttackAnimations.AttachReplica(artwork, target is null || !target.IsVisibleInTree() ? origin : AttackAnimations.VisualAnchor(target));
            // Only the first new copy in the attack is handled.
            return;
        }
    }
    public static (bool FirewallLoss, bool IntegrityLoss) AnimationLosses(IReadOnlyList<BattleEvent> events, int start, int? victim)
    {   // Replay every ordered event in the attack's own boundary before showing its settled state; do not stop at the first redundant loss event.
        var firewall = false; var integrity = false;
        for (var i = start; i < events.Count; i++)
        {
            var e = events[i]; if (i > start && AnimationBoundary(e)) break;
            // Only drops count. For this victim, FirewallChanged going from 5 to 2 marks a
            // firewall loss, while Damage going from 10 to 10 marks nothing.
            if (e.EnemyId == victim && e.After < e.Before) {
                firewall |= e.Kind == BattleEventKind.FirewallChanged;
                integrity |= e.Kind == BattleEventKind.Damage;
            }
        }
        return (firewall, integrity);
    }
}
