/*
 * Plays the staged reveal of the power-up claim screen. Each stage is a parallel tween, and the
 * method awaits its Finished signal before starting the next, so the stages run strictly in order:
 * rewards overlay and dialog blocker, then the claim panel, then the claim box and machine, then
 * the Continue button. Voice and sound cues are played between stages as each element arrives.
 */
using CyberHacker.Data;
using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyberHacker.UI.Combat;

public partial class CombatView
{
    private async Task ShowPowerupClaimPopup(IReadOnlyList<LootItem> loot)
    {
        var tween = CreateTween();
        // SetParallel makes every property tween added to this tween run at once instead of in
        // sequence.
        tween.SetParallel();
        tween.TweenProperty(this, "RewardsOverlay", 1.0, 0.35);
        tween.TweenProperty(RewardPowerups, "modulate:a", 1.0, 0.35);
        // The blocker starts transparent at 85% scale with its pivot at its centre, so the
        // Back-eased scale grows outward from the middle and overshoots slightly before settling
        // at full size.
        var overlay = _canvas!.GetNode<ColorRect>("LovelaceDialogBlocker");
        overlay.Visible = true;
        overlay.Modulate = new Color(1, 1, 1, 0);
        overlay.Scale = new Vector2(0.85f, 0.85f);
        overlay.PivotOffset = overlay.Size * 0.5f;
        tween.TweenProperty(overlay, "modulate:a", 1.0, 0.3);
        tween.TweenProperty(overlay, "scale", Vector2.One, 0.3).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        // The rewards voice plays only after the first stage has finished; a missing AudioManager
        // skips it.
        await ToSignal(tween, Tween.SignalName.Finished);
        AudioManager.Instance?.Voice(AudioEvent.LovelaceRewards);
        var panel = _canvas!.GetNode<Control>("ClaimBoxPanel");
        var panelTween = CreateTween();
        panelTween.SetParallel();
        panelTween.TweenProperty(panel, "modulate:a", 1.0, 0.35);
        panelTween.TweenProperty(panel, "scale", Vector2.One, 0.35).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        await ToSignal(panelTween, Tween.SignalName.Finished);
        // Unlike the voice call above, this one requires AudioManager.Instance to exist.
        AudioManager.Instance!.Sound(AudioEventClip.ClaimBoxAppears);
        // A 100 ms pause separates the claim panel's arrival from the box appearing.
        await Task.Delay(100);
        var boxTween = CreateTween();
        boxTween.SetParallel();
        boxTween.TweenProperty(ClaimBox, "modulate:a", 1.0, 0.35);
        boxTween.TweenProperty(ClaimBoxMachine, "modulate:a", 1.0, 0.35);
        boxTween.TweenProperty(ClaimBox, "scale", Vector2.One, 0.35).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        await ToSignal(boxTween, Tween.SignalName.Finished);
        // The Continue button pops in from 60% scale around its centre and is the last step; the
        // method returns once it is fully shown.
        var continueButton = ResolveActionButton(BtnContinueAfterClaim, "Continue");
        continueButton.Visible = true;
        continueButton.Modulate = new Color(1, 1, 1, 0);
        continueButton.Scale = new Vector2(0.6f, 0.6f);
        continueButton.PivotOffset = continueButton.Size * 0.5f;
        var buttonTween = CreateTween();
        buttonTween.SetParallel();
        buttonTween.TweenProperty(continueButton, "modulate:a", 1.0, 0.3);
        buttonTween.TweenProperty(continueButton, "scale", Vector2.One, 0.3).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        await ToSignal(buttonTween, Tween.SignalName.Finished);
    }
}
