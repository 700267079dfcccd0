/*
 * Recomputes, on each call, which combat controls the player may use from the current battle and
 * view state. The battle's outcome, phase and pending remote execution combine with the view's
 * busy, inspecting and program-selecting flags into two gates. Those gates then drive buttons,
 * enemies, programs, loot, the trash pile and the selection hint. Clear empties a container node
 * of its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI.Loadout;
using Godot;

namespace CyberHacker.UI.Combat
{
    public partial class CombatView : Control
    {
        private void UpdateInput()
        {
            if (_battle is null) return;

            // Player input is allowed only on the player's turn of an unfinished battle while the
            // view is idle.
            var playerCanAct = !_busy && !Inspecting && !SelectingProgram
                && _battle.Outcome is null
                && _battle.State.Phase == BattlePhase.PlayerTurn;
            // A pending remote execution locks commitments (end turn, jack out, execute, programs,
            // loot, trash) but leaves enemies clickable through playerCanAct, so its target can
            // still be picked.
            var commitmentAvailable = playerCanAct && _battle.PendingRemoteExecution is null;
            // Unlike other controls, the modifiers panel ignores phase and stays usable during
            // enemy turns; its details are hidden whenever it is disabled.
            SystemModifiersInfo.Disabled = _busy || SelectingProgram || _battle.Outcome is not null;
            if (SystemModifiersInfo.Disabled)
            {
                SystemModifiersInfo.HideDetails();
            }
            GetNode<ProgramPileView>("Margin/Layout/RamRow/TrashPile").CanInspect = commitmentAvailable;
            UpdateTauntHighlight();

            GetNode<Button>("%EndTurn").Disabled = !commitmentAvailable;
            GetNode<CombatCommandButton>("%EndTurn").SetGuidance(commitmentAvailable && _battle.ShouldGuideEndTurn);
            GetNode<Button>("%JackOut").Disabled = !commitmentAvailable
                || !_battle.CanJackOut
                || _committed
                || _session.SaveBlocked
                || _defeatPending
                || _victoryPending;
            GetNode<Button>("%Execute").Disabled = !commitmentAvailable
                || _selectedProgram is null
                || !_battle.GetProgramInstanceAvailability(_selectedInstance).CanAttempt;
            // A pending remote execution's first snapshot entry takes precedence over the selected
            // program; the result is null if neither resolves to a definition.
            var targetingProgram = _battle.PendingRemoteExecution is { } remote
                ? _definitions.GetValueOrDefault(remote.DeckSnapshot[0])
                : _selectedProgram is null ? null : _definitions.GetValueOrDefault(_selectedProgram);
            foreach (var enemy in _enemies)
            {
                // Unless the program's Targets is 0, every enemy is targetable; with 0, the enemy
                // must be the visible taunter (if any) and, for shield-only programs, have
                // Firewall above 0.
                var targetable = targetingProgram is not { Targets: 0 }
                    || (VisibleTaunter is null || VisibleTaunter == enemy.Key)
                        && (targetingProgram.TargetsShieldsOnly != true || enemy.Value.Firewall > 0);
                // Enemies at zero health never take input, and the selection mark is suppressed on
                // a non-taunter while a taunter is visible.
                enemy.Value.SetInteraction(
                    playerCanAct && enemy.Value.Health > 0 && targetable,
                    enemy.Key == _battle.SelectedTargetId && (VisibleTaunter is null || VisibleTaunter == enemy.Key));
            }

            foreach (var program in GetNode<HBoxContainer>("%Programs").GetChildren(false).OfType<ProgramView>())
            {
                // Copy selection is reset on every refresh before the selection-mode branch below
                // runs.
                program.SetCopySelection(false, false);
                program.SetInteraction(commitmentAvailable, program.Slot == _selectedSlot);
            }
            foreach (var loot in GetNode<GridContainer>("%Loot").GetChildren(false).OfType<LootSlotView>())
            {
                loot.SetInteraction(commitmentAvailable);
            }
            if (_remoteStageId is not null)
            {
                StageRemote(_remoteStageId);
            }
            // Program selection wins over the remote prompt, which shows its hint without a cancel
            // button.
            if (SelectingProgram)
            {
                UpdateProgramSelectionInput();
            }
            else if (_battle.PendingRemoteExecution is { } remotePrompt)
            {
                _cancelProgramSelection!.Hide();
                _programSelectionHint!.Text = $"REMOTE EXECUTION — SELECT TARGET FOR {_definitions[remotePrompt.DeckSnapshot[0]].Name.ToUpperInvariant()}";
                _programSelectionHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                _programSelectionHint.Show();
            }
            else if (_cancelProgramSelection is not null)
            {
                _cancelProgramSelection.Hide();
                _programSelectionHint!.Hide();
            }
        }
        /// <summary>
        /// Detaches each child at once so the parent is empty immediately, while the node itself is
        /// freed later by QueueFree.
        /// </summary>
        private static void Clear(Node parent)
        {
            foreach (var child in parent.GetChildren(false))
            {
                parent.RemoveChild(child);
                child.QueueFree();
            }
        }
    }
}
