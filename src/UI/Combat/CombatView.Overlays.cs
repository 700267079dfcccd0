/*
 * Lays out and fills the overlays around the combat table. LayoutWorldOverlays sizes the opponent
 * cover and places tokens, adversary cards and global effects as fractions of the cover overlay,
 * switching to a margin-free layout when defending, then places the corner icons. The modifier
 * panels list effects from WorldEffects or the player's statuses and can be re-parented under an
 * active tooltip instance. WorldEffects and TurnEffects split pending and non-pending Weakened
 * effects between them. OnTrashCard forwards a trash selection through the overlay's stored
 * callback.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyberHacker.UI.Combat;

public partial class CombatView
{
    private void LayoutWorldOverlays()
    {
        // Any freed node aborts the whole layout, so a partial layout is never applied.
        if (!IsInstanceValid(_opponentCover) || !IsInstanceValid(_opponentCoverFrame) || !IsInstanceValid(_opponentCoverOverlay) || !IsInstanceValid(_opponentTokens) || !IsInstanceValid(_adversaryCards) || !IsInstanceValid(_globalEffects)) return;
        bool defending = _battle.State.Mode == CombatMode.DefendEnemyServer;
        // The cover keeps a 464:810 width ratio to the overlay height with 20 x 28 px minimums: an
        // overlay 810 px tall gives a 464 x 457.65 cover.
        _opponentCover.Size = _opponentCoverFrame.Size = new Vector2(Mathf.Max(20f, _opponentCoverOverlay.Size.Y * (464f / 810f)), Mathf.Max(28f, _opponentCoverOverlay.Size.Y * 0.565f));
        // When defending all four margins are zero so the cover fills the overlay; otherwise each
        // margin is a fraction of the overlay height, e.g. 55.5% on the left.
        _opponentCoverOverlay.AddThemeConstantOverride("margin_left", defending ? 0 : Mathf.RoundToInt(_opponentCoverOverlay.Size.Y * 0.555f));
        _opponentCoverOverlay.AddThemeConstantOverride("margin_top", defending ? 0 : Mathf.RoundToInt(_opponentCoverOverlay.Size.Y * 0.268f));
        _opponentCoverOverlay.AddThemeConstantOverride("margin_bottom", defending ? 0 : Mathf.RoundToInt(_opponentCoverOverlay.Size.Y * 0.368f));
        _opponentCoverOverlay.AddThemeConstantOverride("margin_right", defending ? 0 : Mathf.RoundToInt(_opponentCoverOverlay.Size.Y * 0.037f));
        _opponentTokens.Position = new Vector2(_opponentCoverOverlay.Size.X * 0.571f, _opponentCoverOverlay.Size.Y * 0.328f);
        _opponentTokens.Size = new Vector2(_opponentCoverOverlay.Size.X * 0.429f, _opponentCoverOverlay.Size.Y * 0.263f);
        _adversaryCards.Position = new Vector2(_opponentCoverOverlay.Size.X * 0.042f, _opponentCoverOverlay.Size.Y * 0.303f);
        _adversaryCards.Size = new Vector2(_opponentCoverOverlay.Size.X * 0.500f, _opponentCoverOverlay.Size.Y * 0.538f);
        _opponentCover.Visible = defending;
        // Only the vertical position changes: top of the overlay when defending, else 24% of the
        // cover frame's height down.
        _globalEffects.Position = new Vector2(_globalEffects.Position.X, defending ? 0f : _opponentCoverFrame.Size.Y * 0.24f);
        _globalEffects.Size = new Vector2(_opponentCoverOverlay.Size.X * 0.39f, _opponentCoverOverlay.Size.Y * 0.19f);
        LayoutCornerIcons();
    }

    private void LayoutCornerIcons()
    {
        // Each corner icon sits 24 px left of and 4 px above the control it belongs to.
        if (!IsInstanceValid(_playerStatusIcons) || !IsInstanceValid(_systemStatusEffect) || !IsInstanceValid(_systemModifiersInfo)) return;
        _playerStatusIcons.Position = new Vector2(_playerEffects.Position.X - 24f, _playerEffects.Position.Y - 4f);
        _systemStatusEffect.Position = new Vector2(_systemModifiersInfo.Position.X - 24f, _systemModifiersInfo.Position.Y - 4f);
    }

    private void HideLootPreview()
    {
        if (IsInstanceValid(_lootTooltip)) _lootTooltip.Visible = false;
        _lootTooltipCard = null;
        // The generation counter is advanced only once it has left zero; the tooltip and its card
        // are cleared in every case.
        if (_lootTooltipGeneration > 0) _lootTooltipGeneration++;
    }

    private void LayoutBattleOverlays()
    {
        if (IsInstanceValid(_lovelaceOverlay) && Size.X > 0f)
        {
            // The overlay height follows the Lovelace texture's aspect ratio at the view's width,
            // and is skipped while the view has no width yet.
            _lovelaceOverlay.CustomMinimumSize = new Vector2(0f, Size.X * _lovelaceAsset.Texture.GetHeight() / _lovelaceAsset.Texture.GetWidth());
            _lovelaceOverlay.Size = _lovelaceOverlay.CustomMinimumSize;
        }
    }

    private void ToggleSystemModifierInfo()
    {
        _modifierInfoOpen = !_modifierInfoOpen;
        if (IsInstanceValid(_systemModifierInfo)) _systemModifierInfo.Visible = _modifierInfoOpen;
        // The hint text describes what the next click will do, so it flips along with the open
        // state.
        HintPanel.SetInfo(this, _systemModifiersInfo, _modifierInfoOpen ? "Click to close effect details." : "Click to view active effect details.");
    }

    private void ShowSystemModifierInfo() => ShowModifierInfo(_systemModifierInfo, _systemModifiersInfo, WorldEffects());

    private void ShowPlayerModifierInfo() => ShowModifierInfo(_playerModifierInfo, _playerStatusIcons, PlayerText.StatusEffects(_battle.Player.Effects));

    /// <summary>
    /// An empty list writes "No active effects"; otherwise each effect becomes one line of icon
    /// plus status text. Either null control aborts before any text is set.
    /// </summary>
    private static void ShowModifierInfo(RichTextLabel? panel, Control? anchor, IReadOnlyList<StatusView> effects)
    {
        if (panel is null || anchor is null) return;
        if (effects.Count == 0)
            panel.Text = "No active effects";
        else
            panel.Text = string.Join("\n", effects.Select(e => $"{EffectIcon(e)} {PlayerText.Status(e)}"));

        // The panel is moved under the tooltip's visual instance only when a tooltip instance is
        // active, and the tooltip's position is mapped through the inverse of that instance's
        // global transform into its local space.
        if (CurrentInstance is null || !IsInstanceValid(CurrentInstanceTooltip)) return;
        Vector2 rawPosition = CurrentInstanceTooltip.Position;
        CurrentInstanceTooltip.VisualInstance.AddChild(panel);
        panel.Position = CurrentInstanceTooltip.VisualInstance.GlobalTransform.AffineInverse() * rawPosition;
        panel.ResetSize();
    }

    private static void HideModifierInfoAfterDelay(Control panel, float seconds)
    {
        // A one-shot scene-tree timer is used; the callback checks the panel again because it may
        // have been freed or removed from the tree before the timeout.
        SceneTreeTimer timer = panel.GetTree().CreateTimer(seconds);
        timer.Timeout += () =>
        {
            if (IsInstanceValid(panel) && panel.IsInsideTree()) panel.Visible = false;
        };
    }

    private StatusView[] WorldEffects()
    {
        // Takes adversary effects plus global effects, keeps Strengthen, Overclocked, Weakened not
        // waiting for the player's turn, and DamageSpread scoped to the server, then caps the
        // result at the first five.
        return _battle.Adversaries.SelectMany(a => a.Effects).Concat(_battle.GlobalEffects.Select(e => e.ToStatus())).Where(e => e.Type is "Strengthen" or "Overclocked" || (e.Type is "Weakened" && !e.PendingPlayerTurn) || e.Type == "DamageSpread" && e.Scope == PlayerOrServer.Server).Take(5).ToArray();
    }

    /// <summary>
    /// Complements WorldEffects: player effects, global Confuse aimed at the player, and the
    /// adversary Weakened effects still waiting for the player's turn.
    /// </summary>
    private StatusView[] TurnEffects() =>
        _battle.Player.Effects.Concat(_battle.GlobalEffects.Where(e => e.EffectType == GlobalEffectType.Confuse && e.AppliesTo == PlayerOrServer.Player).Select(e => e.ToStatus())).Concat(_battle.Adversaries.SelectMany(a => a.Effects).Where(e => e.Type == "Weakened" && e.PendingPlayerTurn)).ToArray();

    private async void OnTrashCard(int discardIndex, int slot)
    {
        // With no callback set the click is ignored and the overlay stays open; otherwise the
        // callback is read into a local before the overlay is hidden.
        if (TrashOverlay.Callback is not { } select) return;
        TrashOverlay.Hide();
        TrashOverlay.SelectionMode = false;
        await RunAsync(() => select(discardIndex, slot));
    }
}
