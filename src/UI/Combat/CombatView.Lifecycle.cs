/*
 * Keeps the player's table and the opponent's cover in step with the window size and the current
 * battle. A resize schedules ApplyTableLayout, which scales the table panel to its texture's
 * aspect ratio and places the deck, trash and program scroll at fixed fractions of that panel.
 * SyncCurrentServerCoverAsync loads the battle server's cover image without blocking.
 * RefreshVisualState sets each enemy's status markers and dimming from the player's effects and
 * that adversary's own effects.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CyberHacker.UI.Combat;

public partial class CombatView
{
    /// <summary>
    /// The layout runs deferred, at idle time, so it reads panel sizes after the resize has been
    /// applied rather than mid-frame.
    /// </summary>
    private void OnResized() => CallDeferred(nameof(ApplyTableLayout));

    private void ApplyTableLayout()
    {
        if (!IsInstanceValid(_playerTablePanel) || !_playerTablePanel.IsInsideTree() || !IsInstanceValid(_playerProgramsTable) || !IsInstanceValid(_playerScroll)) return;
        // Height follows the texture's aspect ratio: a 1000 px wide panel with a 2000x600 texture
        // gets a minimum height of 1000 * 600 / 2000 = 300.
        _playerTablePanel.CustomMinimumSize = new Vector2(0f, _playerTablePanel.Size.X * _playerProgramsTable.Texture.GetHeight() / _playerProgramsTable.Texture.GetWidth());
        _playerProgramsTable.Size = _playerTablePanel.Size;

        // Deck and trash mirror each other: the deck starts at 4.9% of the width and the trash
        // ends at 86.1% + 9% = 95.1%, leaving 4.9% on each side; both sit 10 px above 30% of the
        // height.
        _deckPanel.Position = new Vector2(_playerTablePanel.Size.X * 0.049f, _playerTablePanel.Size.Y * 0.30f - 10f);
        _deckPanel.Size = new Vector2(_playerTablePanel.Size.X * 0.090f, _playerTablePanel.Size.Y * 0.49f);
        _trashPanel.Position = new Vector2(_playerTablePanel.Size.X * 0.861f, _playerTablePanel.Size.Y * 0.30f - 10f);
        _trashPanel.Size = new Vector2(_playerTablePanel.Size.X * 0.090f, _playerTablePanel.Size.Y * 0.49f);

        _playerScroll.Position = new Vector2(_playerTablePanel.Size.X * 0.158f, _playerTablePanel.Size.Y * 0.160f);
        _playerScroll.Size = new Vector2(_playerTablePanel.Size.X * 0.684f, _playerTablePanel.Size.Y * 0.700f);
    }

    private async Task SyncCurrentServerCoverAsync()
    {
        if (!IsInstanceValid(_opponentCover)) return;
        Server? server = GameCatalog.Servers().FirstOrDefault(s => s.Id == _battle.State.ServerId);
        string? path = server?.CoverImage;
        // The old cover is cleared first so it does not linger while the new one loads, and the
        // node is checked again after the await because it may have been freed meanwhile.
        _opponentCover.Texture = null;
        if (!await AssetManager.Instance!.EnsureNavigationAssetAsync(path) || !IsInstanceValid(_opponentCover)) return;
        _opponentCover.Texture = AssetManager.Instance.LoadNavigationTexture(path);
    }

    private void RefreshVisualState()
    {
        foreach (var pair in _enemyViews)
        {
            // Player effects count for this enemy when they target it by id, or when they have no
            // target and a Player or Server scope (&& binds tighter than ||); the matching
            // adversary's own effects are added, or none if no adversary has this key.
            StatusView[] effects = _battle.Player.Effects.Where(s => s.EnemyId == pair.Key || s.EnemyId is null && s.Scope is PlayerOrServer.Player or PlayerOrServer.Server).Concat(_battle.Adversaries.FirstOrDefault(a => a.InstanceId == pair.Key)?.Effects ?? []).ToArray();
            pair.Value.Micro.Visible = effects.Any(e => e.Type == "Vulnerable");
            pair.Value.Isolated.Visible = effects.Any(s => s.Type == "Isolated");
            pair.Value.Weakened.Visible = effects.Any(s => s.Type == "Weakened");
            pair.Value.Paralyzed.Visible = effects.Any(s => s.Type == "Paralyzed");
            pair.Value.Locked.Visible = effects.Any(s => s.Type == "Locked");
            pair.Value.Confuse.Visible = effects.Any(s => s.Type == "Confuse");
            // Enemies at zero or negative health are tinted grey; all others are reset to white.
            pair.Value.Root.Modulate = pair.Value.Health <= 0 ? new Color(0.35f, 0.35f, 0.35f) : Colors.White;
        }
    }
}
