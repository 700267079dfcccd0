using CyberHacker.Data;
using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyberHacker.UI.Combat;

public partial class CombatView
{
    /// <summary>
    /// Each stage awaits the previous: overlay fade, blocker pop, voice, claim panel, sound, a
    /// 100ms pause, box, then the Continue button.
    /// </summary>
    private async Task ShowPowerupClaimPopup(IReadOnlyList<LootItem> loot)
    {
        var tween = CreateTween();
        // Parallel mode makes every property step on this tween run at the same time.
        tween.SetParallel();
        tween.TweenProperty(this, "RewardsOverlay", 1.0, 0.35);
        tween.TweenProperty(RewardPowerups, "modulate:a", 1.0, 0.35);
        var overlay = _canvas!.GetNode<ColorRect>("LovelaceDialogBlocker");
        overlay.Visible = true;
        // Starts transparent at 85% scale. The pivot is centred so the pop grows from the middle.
        overlay.Modulate = new Color(1, 1, 1, 0);
        overlay.Scale = new Vector2(0.85f, 0.85f);
        overlay.PivotOffset = overlay.Size * 0.5f;
        tween.TweenProperty(overlay, "modulate:a", 1.0, 0.3);
        tween.TweenProperty(overlay, "scale", Vector2.One, 0.3).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        await ToSignal(tween, Tween.SignalName.Finished);
        // The voice starts only after the overlay is fully shown.
        AudioManager.Instance?.Voice(AudioEvent.LovelaceRewards);
        var panel = _canvas!.GetNode<Control>("ClaimBoxPanel");
        var tween1 = CreateTween();
        tween1.SetParallel();
        tween1.TweenProperty(panel, "modulate:a", 1.0, 0.35);
        tween1.TweenProperty(panel, "scale", Vector2.One, 0.35).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        await ToSignal(tween1, Tween.SignalName.Finished);
        AudioManager.Instance!.Sound(AudioEventClip.ClaimBoxAppears);
        await Task.Delay(100);
        var tween2 = CreateTween();
        tween2.SetParallel();
        tween2.TweenProperty(ClaimBox, "modulate:a", 1.0, 0.35);
        tween2.TweenProperty(ClaimBoxMachine, "modulate:a", 1.0, 0.35);
        tween2.TweenProperty(ClaimBox, "scale", Vector2.One, 0.35).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        await ToSignal(tween2, Tween.SignalName.Finished);
        var r = ResolveActionButton(BtnContinueAfterClaim, "Continue");
        r.Visible = true;
        r.Modulate = new Color(1, 1, 1, 0);
        r.Scale = new Vector2(0.6f, 0.6f);
        // The pivot is set after Size is known so the scale-in stays centred.
        r.PivotOffset = r.Size * 0.5f;
        var tween3 = CreateTween();
        tween3.SetParallel();
        tween3.TweenProperty(r, "modulate:a", 1.0, 0.3);
        tween3.TweenProperty(r, "scale", Vector2.One, 0.3).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        await ToSignal(tween3, Tween.SignalName.Finished);
    }
}
