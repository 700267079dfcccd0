/*
 * Sends the chosen deck-reveal option, tagged with the pending request's id, to the battle after
 * closing the trash overlay, then reshows the reveal if the view survives and another is pending.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI.Services;
using Godot;
using System;
using System.Linq;

namespace CyberHacker.UI.Combat;

public partial class CombatView : Control
{
    private async void OnDeckReveal(DeckRevealOption option, PendingDeckReveal pending)
    {
        TrashOverlay.Hide();
        TrashOverlay.SelectionMode = false;
        await RunAsync(() => _battle.SelectDeckReveal(pending.RequestId, option.Index));
        if (_alive && _battle.PendingDeckReveal is not null) ShowDeckReveal();
    }
}
