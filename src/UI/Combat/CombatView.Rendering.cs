/*
 * Builds and refreshes the combat screen's visuals from session content and battle state. Enemy
 * views are created in and removed from the %Enemies formation and tracked in _enemies by id.
 * Vitals and status displays are redrawn from the integrity, power and status fields. RAM program
 * cards are reused, created or freed to match the current hand. RenderStatuses walks _enemies, so
 * an enemy's statuses appear only after AddEnemy has registered it. Every enemy and program view
 * these methods configure is left with interaction disabled, and both RenderStatuses and
 * RenderPrograms call RefreshProgramStatusVisuals.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Audio;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyberHacker.UI.Combat
{
    public partial class CombatView : Control
    {
        /// <summary>
        /// Creates, configures and registers one enemy view from the adversary template named by
        /// template, and returns it so the caller can work with it further.
        /// </summary>
        private EnemyView AddEnemy(int id, string template, int health, int firewall)
        {
            var view = EnemyScene.Instantiate<EnemyView>();
            // The view joins the formation before it is configured, so it is already in the tree
            // when Configure and the animation attachments run.
            GetNode<EnemyFormation>("%Enemies").AddChild(view);
            view.Configure(id, _session.Content.Adversaries[template].Name, health, firewall, template);
            // In the Attach calls below, each as-cast plus ?. means a line does nothing unless
            // AnimationVisual is that visual type. The Rect2 is built by a lambda, so it is
            // computed when the visual asks for it and follows the current layout. For the first
            // group, the height reaches from y=80 to 8 units above the top of StatisticsBounds,
            // measured against the Y of AttackAnimations' global position, and is clamped to
            // 0..305. For example, a top of 500 with AttackAnimations at Y 100 gives
            // 500-100-8-80=312, which is clamped to 305.
            view.SetBossArtwork(_session.Content.Adversaries[template].Type == AdversaryType.Boss);
            (view.AnimationVisual as IdsVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, Mathf.Clamp(view.StatisticsBounds.Position.Y - AttackAnimations.GlobalPosition.Y - 8 - 80, 0, 305)));
            (view.AnimationVisual as EncryptionAlgorithmVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, Mathf.Clamp(view.StatisticsBounds.Position.Y - AttackAnimations.GlobalPosition.Y - 8 - 80, 0, 305)));
            (view.AnimationVisual as RateLimiterVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, Mathf.Clamp(view.StatisticsBounds.Position.Y - AttackAnimations.GlobalPosition.Y - 8 - 80, 0, 305)));
            (view.AnimationVisual as SecurityLoggerVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, Mathf.Clamp(view.StatisticsBounds.Position.Y - AttackAnimations.GlobalPosition.Y - 8 - 80, 0, 305)));
            (view.AnimationVisual as BehavioralAiVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, Mathf.Clamp(view.StatisticsBounds.Position.Y - AttackAnimations.GlobalPosition.Y - 8 - 80, 0, 305)));
            (view.AnimationVisual as NetworkSegmentationVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, Mathf.Clamp(view.StatisticsBounds.Position.Y - AttackAnimations.GlobalPosition.Y - 8 - 80, 0, 305)));
            (view.AnimationVisual as ThreatIntelVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, Mathf.Clamp(view.StatisticsBounds.Position.Y - AttackAnimations.GlobalPosition.Y - 8 - 80, 0, 305)));
            (view.AnimationVisual as RedTeamVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, Mathf.Clamp(view.StatisticsBounds.Position.Y - AttackAnimations.GlobalPosition.Y - 8 - 80, 0, 305)));
            (view.AnimationVisual as ZeroTrustVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, Mathf.Clamp(view.StatisticsBounds.Position.Y - AttackAnimations.GlobalPosition.Y - 8 - 80, 0, 305)));
            (view.AnimationVisual as RecognizerVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, Mathf.Clamp(view.StatisticsBounds.Position.Y - AttackAnimations.GlobalPosition.Y - 8 - 80, 0, 305)));
            (view.AnimationVisual as AiSentinelVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, 305));
            (view.AnimationVisual as SecurityBotVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, 305));
            (view.AnimationVisual as SecurityArchitectVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, 305));
            (view.AnimationVisual as SocVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, 305));
            (view.AnimationVisual as IncidentResponseVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, 305));
            (view.AnimationVisual as LoadBalancerVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, 305));
            (view.AnimationVisual as CaptchaVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, 305));
            (view.AnimationVisual as PortScannerVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, 305));
            (view.AnimationVisual as AntivirusVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, 305));
            (view.AnimationVisual as AclVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 80, 790, 305));
            (view.AnimationVisual as LoginPromptVisual)?.AttachWarning(AttackAnimations, () => new Rect2(240, 110, 790, 275));
            (view.AnimationVisual as IpsVisual)?.AttachStrike(AttackAnimations, () => new Rect2(240, 110, 790, 275));
            (view.AnimationVisual as ActiveFirewallVisual)?.AttachSurge(AttackAnimations, () => new Rect2(240, 110, 790, 275));
            (view.AnimationVisual as HoneyPotVisual)?.AttachBlast(AttackAnimations, () => new Rect2(240, 110, 790, 275));
            (view.AnimationVisual as DaemonHostVisual)?.AttachSurge(AttackAnimations, () => new Rect2(240, 110, 790, 275));
            view.SetPassive(_session.Content.Adversaries[template].Passive, _session.Content.Adversaries[template].Countermeasure); view.Description = _session.Content.Adversaries[template].Description;
            // The formation's minimum size is recalculated after the new child is added, so the
            // layout makes room for it.
            _session.PresentHostile(template); GetNode<EnemyFormation>("%Enemies").UpdateMinimumSize();
            // Clicking the enemy routes its target request to SelectTarget.
            view.TargetRequested += (t) => SelectTarget(t);
            // Registering under id is what lets RemoveEnemy and RenderStatuses find this view
            // later.
            _enemies.Add(id, view); view.SetInteraction(false, false); return view;
        }
        /// <summary>
        /// An unknown id returns at once without touching the layout. A view that is still valid is
        /// detached from its parent immediately and freed only if it is not already queued, so a
        /// second free is never requested.
        /// </summary>
        private void RemoveEnemy(int id) { if (!_enemies.Remove(id, out EnemyView view)) return; if (GodotObject.IsInstanceValid(view)) { view.GetParent()?.RemoveChild(view); if (!view.IsQueuedForDeletion()) view.QueueFree(); } GetNode<EnemyFormation>("%Enemies").UpdateMinimumSize(); }
        /// <summary>
        /// damage is passed only to the vitals display. The smoke and the critical-integrity audio
        /// stay on only while the battle has no outcome, and the audio needs integrity from 1 to 4.
        /// </summary>
        private void RenderVitals(bool damage = false)
        {
            AttackAnimations?.SetCriticalSmoke(_integrity, _maxIntegrity, _battle.Outcome is null);
            GetNode<SystemVitals>("%Vitals").Display(_integrity, _maxIntegrity, _firewall, _power, _maxPower, damage);
            _criticalEdge.Display(_integrity);
            AudioManager.For(this).SetCriticalIntegrity(_integrity > 0 && _integrity < 5 && _battle.Outcome is null);
        }
        private string DescribeStatus(StatusView s) => StatusText.Describe(s, _displayPhase);
        private void RenderStatuses()
        {
            // For each enemy, status energy is derived from its template's attack actions and its
            // current statuses, then masked by what the attack animations already show for it.
            foreach (var pair in _enemies)
            {
                StatusView[] effects = _statuses.Values.Where(s => s.EnemyId == pair.Key).ToArray();
                // Every status is known to the player, so all are presented as they stand.
                pair.Value.SetStatuses(effects, _displayPhase);
                // Only the first Isolated status found is used for the turn count.
                StatusView isolation = effects.FirstOrDefault(status => status.Type == "Isolated");
                // Isolated marks the enemy isolated. Its Turns is shown, or 0 when
                // absent.
                pair.Value.SetIsolated(isolation is not null, isolation?.Turns ?? 0);
                Adversary adversary = _session.Content.Adversaries[pair.Value.TemplateId];
                // The live adversary is matched by instance id and may be missing; missing just
                // skips the core program statuses and makes the damage multiplier 1 below.
                var adversaryState = _battle.State.Adversaries.FirstOrDefault(a => a.InstanceId == pair.Value.InstanceId);
                if (adversaryState is not null) pair.Value.SetCoreProgramStatuses(adversaryState);
                int strengthened = effects.Count(IsActiveStrengthen), weakened = effects.Count(status => status.Type == "Weakened");
                var pendingEnergy = StatusEnergy.None;
                // Each attack's damage is scaled, rounded with Math.Round's default banker's
                // rounding, and doubled by the global boost. For example, Damage 6 with a
                // multiplier of 1.5 gives 9, and 18 with the boost. A null Damage counts as 0, and
                // null Actions loops over nothing.
                foreach (AdversaryAction action in adversary.Actions ?? [])
                    if (action.ActionType == AdversaryActionType.Attack) pendingEnergy |= HitEnergy(Math.Round((action.Damage ?? 0) * (adversaryState?.DamageMultiplier ?? 1)) * (_battle.State.EnemiesAlwaysDamageBoost ? 2 : 1), strengthened, weakened);
                if (effects.Any(status => status.Type == "Paralyzed")) pendingEnergy |= StatusEnergy.Paralysed;
                if (effects.Any(status => status.Type == "Weakened")) pendingEnergy |= StatusEnergy.Weakened;
                if (effects.Any(status => status.Type == "Confuse")) pendingEnergy |= StatusEnergy.Confused;
                // Flags that AttackAnimations already reports as pending for this enemy are
                // cleared here, so the view does not show them a second time.
                pendingEnergy &= ~AttackAnimations.PendingStatusEnergy(pair.Key);
                // Dead or isolated enemies show no status energy at all.
                pair.Value.StatusEffect.Display(pair.Value.Health > 0 && !pair.Value.IsIsolated ? pendingEnergy : StatusEnergy.None);
            }
            StatusView[] player = PlayerStatuses();
            _playerStatusIcons.Display(player, _displayPhase);
            // Overclocked on the player is shown with the Weakened energy style, and Confuse with
            // Confused.
            _systemStatusEffect.Display(
                (player.Any(status => status.Type == "Overclocked") ? StatusEnergy.Weakened : StatusEnergy.None)
                | (player.Any(status => status.Type == "Confuse") ? StatusEnergy.Confused : StatusEnergy.None));
            AttackAnimations.SetConfused(_displayPhase != BattlePhase.Finished && player.Any(status => status.Type == "Confuse"));
            BattleState state = _battle.State;
            // Each of these strings is empty when its condition is off, and the join below drops
            // empty entries, so only active modifiers add lines.
            string overclockedText = player.Any(status => status.Type == "Overclocked") ? "OVERCLOCKED\nNEXT PROGRAM DAMAGE x2" : "";
            // The counter shows a target of 3 until 3 executions are reached, and then shows the
            // surcharge. For example, 2 gives "RATE LIMIT 2 / 3" and 4 gives "RATE LIMIT 4 / +1
            // POWER".
            string rateLimitText = state.RateLimitActive ? $"RATE LIMIT {state.RateLimitExecutions} / {(state.RateLimitExecutions >= 3 ? "+1 POWER" : "3")}" : "";
            string traceText = state.TraceActive ? $"TRACE {state.Trace}/3" : "";
            string segmentedText = state.Segmented ? "SEGMENTED" : "";
            string adrenalineText = state.AdrenalineWeakenAtTurnEnd ? "ADRENALINE\nDAMAGE x2 THIS TURN\nWEAKENED NEXT TURN" : "";
            // This reads the battle's global Confuse effect, which is separate from the player's
            // Confuse status used above.
            string confusedText = state.ActiveGlobalEffects.Any(effect => effect.EffectType == GlobalEffectType.Confuse) ? "CONFUSED" : "";
            string battleStateText = string.Join("\n", new[] { overclockedText, rateLimitText, traceText, segmentedText, adrenalineText, confusedText }.Where(text => text.Length > 0));
            // Order on the label is the Weakened note first, then the battle-state lines, then
            // _resourcesText and _permanentText. "NEXT PLAYER TURN" is added when any Weakened
            // status has PendingPlayerTurn.
            GetNode<RichTextLabel>("%Modifiers").Text = string.Join("\n", new[] { player.Any(status => status.Type == "Weakened") ? "WEAKENED\nPROGRAM DAMAGE x0.5" + (player.Any(status => status.Type == "Weakened" && status.PendingPlayerTurn) ? "\nNEXT PLAYER TURN" : "") : "", battleStateText, _resourcesText, _permanentText }.Where(text => text.Length > 0));
            // The fallback text appears only when the label is empty and the player has no
            // statuses at all.
            if (GetNode<RichTextLabel>("%Modifiers").Text.Length == 0 && player.Length == 0) GetNode<RichTextLabel>("%Modifiers").Text = "No active modifiers";
            RefreshProgramStatusVisuals();
            UpdateTauntHighlight();
            GetNode<RichTextLabel>("%Modifiers").TooltipText = "";
            // Equipped loot is listed only when it exists in the content and IsPermanentLoot
            // accepts it. Activated one-battle loot ids are appended after it.
            SystemModifiersInfo.Details = "SYSTEM MODIFIERS\n" +
                (state.HandSize == 5 ? "" : $"RAM DRAW: {state.HandSize} Programs per turn.\n") +
                (state.SelfDamagePerTurn == 0 ? "" : $"SELF DAMAGE: {state.SelfDamagePerTurn} each player turn.\n") +
                string.Join("\n", _session.State.EquippedLootIds.Where(id => _session.Content.Loot.TryGetValue(id, out var item) && IsPermanentLoot(id)).Concat(_battle.State.ActivatedOneBattleLootIds)
                    .Select(id => _session.Content.Loot[id]).Select(item => item.Name + ": " + CyberHacker.UI.Services.ServiceItemText.LootEffects(item))) + "\n" +
                string.Join("\n", player.Select(DescribeStatus)) +
                (state.RateLimitActive ? "\nRATE LIMIT: first three executions normal; later paid Programs cost +1 Power. Free children count without paying. Resets next player turn; only active sources enable the surcharge." : "") +
                (state.TraceActive ? "\nTRACE\nPROGRAMS +1 TRACE\n3 TRACE -> VULNERABLE" : "") +
                (state.Segmented ? "\nSEGMENTED: single-target Program damage is shared across all active enemies including its source. AoE remains normal. Disabled while all sources are dead/isolated." : "");
            // The loot section always appends a newline, so Trim is needed for this check to match
            // when every section is empty.
            if (SystemModifiersInfo.Details.Trim() == "SYSTEM MODIFIERS") SystemModifiersInfo.Details += "No active modifiers.";
        }
        private void RenderPrograms(IReadOnlyList<RamProgram> ram, int deck, int trash)
        {
            // The inputs are cached in _visibleRam, _visibleDeck and _visibleTrash before any view
            // work is done.
            _visibleRam = ram.ToArray();
            _visibleDeck = deck;
            _visibleTrash = trash;
            HBoxContainer programs = GetNode<HBoxContainer>("%Programs");
            List<ProgramView> views = programs.GetChildren(false).OfType<ProgramView>().ToList();
            int revealIndex = 0;
            // The slot count is the larger of capacity and hand size. Slots past the hand are
            // shown empty, and a hand larger than capacity still gets one view per program.
            for (int i = 0; i < Math.Max(_ramCapacity, ram.Count); i++)
            {
                ProgramView view = i < views.Count ? views[i] : ProgramScene.Instantiate<ProgramView>();
                // Handlers are attached only when a view is created, so reused views are not
                // subscribed twice.
                if (i >= views.Count) { programs.AddChild(view); view.ProgramSelected += SelectProgram; view.ExecuteRequested += ExecuteShortcut; }
                if (i < ram.Count && ram[i] is not null)
                {
                    GameProgram definition = _definitions[ram[i].ProgramId];
                    // This comparison must run before InstanceId is overwritten below, or a
                    // changed occupant would never be detected.
                    bool changedOccupant = view.InstanceId != ram[i].InstanceId;
                    view.Configure(definition, i, _battle.GetProgramInstanceAvailability(ram[i].InstanceId), true);
                    view.DisplayPhishing(_battle.State.NextPhishingPayout, _battle.State.PhishingLocked);
                    view.InstanceId = ram[i].InstanceId;
                    view.SetRetained(ram[i].Retained);
                    // Only slots whose occupant changed play the reveal, staggered by 0.055 for
                    // each of them in turn. For example, the third changed slot starts at 0.11
                    // even if unchanged slots sit between.
                    if (changedOccupant) view.Reveal.Play(revealIndex++ * 0.055, EventSeconds / 0.12);
                }
                else view.ConfigureEmpty(i);
                view.SetInteraction(false, false);
            }
            // Views beyond the slot count are detached and freed, so the row shrinks when capacity
            // and hand size drop.
            foreach (ProgramView view in views.Skip(Math.Max(_ramCapacity, ram.Count))) { programs.RemoveChild(view); view.QueueFree(); }
            LayoutRamSlots();
            RefreshProgramStatusVisuals();
            GetNode<ProgramPileView>("Margin/Layout/RamRow/DeckPile").Display(deck);
            GetNode<ProgramPileView>("Margin/Layout/RamRow/TrashPile").Display(trash);
            // A pending remote stage is reapplied after the slots are rebuilt.
            if (_remoteStageId is not null) StageRemote(_remoteStageId);
        }
        private void LayoutRamSlots()
        {
            var container = GetNode<HBoxContainer>("%Programs");
            // The width fits five slots and four separator gaps into the scroll area's width, with
            // a minimum of 1. For example, a width of 1000 and a separation of 10 give
            // (1000-40)/5=192. Any further slots extend past that width.
            float available = GetNode<ScrollContainer>("%RamScroll").Size.X; float width = Math.Max(1, Mathf.Floor((available - container.GetThemeConstant("separation") * 4) / 5));
            foreach (var view in container.GetChildren(false).OfType<ProgramView>()) { view.SizeFlagsHorizontal = SizeFlags.Fill; view.CustomMinimumSize = new(width, 155); }
        }
    }
}
