/*
 * Animates experience rewards after a battle. Both entry points fade in the rewards overlay, play
 * the rewards voice and pause 100 ms, then count the header from the old total to the new one with
 * a progress tween. PlayRewardEvent covers one event and goes straight to a final program preview
 * when the event's content builds a random outcome. PlayRewardEvents sums a run of events, then
 * shows a choice or a final preview for each one that carries content. Both clear the
 * event-playing and program-selecting flags before waiting for Continue.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyberHacker.UI.Combat;

public partial class CombatView
{
    private async Task PlayRewardEvent(BattleEvent e)
    {
        // Only gains count; an event where After is at or below Before returns before any
        // animation.
        int extracted = Math.Max(0, e.After - e.Before);
        if (extracted == 0) return;

        var reward = _canvas!.GetNode<RichTextLabel>("RewardsPanel/RewardsCenter/RewardsColumn/RewardExpText");
        // The label's size is reserved at the start, from its minimum size if one is set or else
        // its current size, and applied again on every tick so changing digits do not resize it.
        Vector2 reservedRewardSize = reward.CustomMinimumSize.X > 0f ? reward.CustomMinimumSize : reward.Size;
        var tween = CreateTween();
        tween.SetParallel();
        tween.TweenProperty(this, "RewardsOverlay", 1.0, 0.35);
        AudioManager.Instance?.Voice(AudioEvent.LovelaceRewards);
        tween.TweenProperty(RewardPowerups, "modulate:a", 1.0, 0.35);
        await RunRewardUntil(tween);
        await RunReward(() => Task.Delay(100));

        var instance = (ProgramView)_canvas.GetNode<Control>("RewardInstance").GetNode("Box").GetMeta(BoxInstanceKey);
        // A random outcome built from the content skips the counting and the Continue wait and
        // goes straight to the final preview.
        if (e.ContentId is { } id && BuildBy(id, "random") is { } outcomeReward)
        {
            _isPlayingEvents = false;
            _selectingProgram = false;
            await ShowProgramFinalPreview(instance, outcomeReward, new Vector2((Size.X - REWARD_OVERLAP_X) * 0.5f, Size.Y * 0.5f));
            return;
        }
        Vector2 targetPoint = new((Size.X - REWARD_OVERLAP_X) * 0.5f, Size.Y * 0.5f);
        Vector2 collapseDuration = RewardTelegraph(UiEffectKind.ProgramExtract, instance, 1.55f, targetPoint);
        var runner = CreateTween();
        // The header shows Before + round(gain * progress): Before 10, After 40 at progress 0.5
        // shows 25. The duration follows the telegraph's X value, never below 0.1 s.
        runner.TweenMethod(Callable.From<float>(progress =>
        {
            // The callback does nothing once the view is no longer alive.
            if (!_alive) return;
            UpdateRewardHeader(e.Before + (int)Godot.Mathf.Round(extracted * progress));
            reward.CustomMinimumSize = reservedRewardSize;
        }), 0f, 1f, Math.Max(0.1f, (float)collapseDuration.X));
        PlayReward(UiEffectKind.ProgramExtract, instance, collapseDuration, targetPoint);
        await RunRewardUntilFinished(runner);

        // The exact After value is set at the end in case rounding left the count short.
        UpdateRewardHeader(e.After);
        _isPlayingEvents = false;
        _selectingProgram = false;
        await WaitRewardContinue();
    }

    private async Task PlayRewardEvents(List<BattleEvent> events, int first, int count)
    {
        // The count needs at least one event: the first event's Before and the last event's After
        // are read directly.
        int total = 0;
        for (int i = 0; i < count; i++) total += Math.Max(0, events[first + i].After - events[first + i].Before);
        var reward = _canvas!.GetNode<RichTextLabel>("RewardsPanel/RewardsCenter/RewardsColumn/RewardExpText");
        Vector2 reservedRewardSize = reward.CustomMinimumSize.X > 0f ? reward.CustomMinimumSize : reward.Size;
        var tween = CreateTween();
        tween.SetParallel();
        tween.TweenProperty(this, "RewardsOverlay", 1.0, 0.35);
        AudioManager.Instance?.Voice(AudioEvent.LovelaceRewards);
        tween.TweenProperty(RewardPowerups, "modulate:a", 1.0, 0.35);
        await RunRewardUntil(tween);
        await RunReward(() => Task.Delay(100));

        var runner = CreateTween();
        runner.TweenMethod(Callable.From<float>(progress =>
        {
            // The count runs for a fixed 1.55 s from the first event's Before, adding the sum of
            // all gains in the run.
            if (_alive) UpdateRewardHeader(events[first].Before + (int)Godot.Mathf.Round(total * progress));
        }), 0f, 1f, 1.55f);
        await RunRewardUntilFinished(runner);
        // Only events that name content get a program step, taken in their original order.
        var newEvents = events.Skip(first).Take(count).Where(e => e.ContentId is not null).ToList();
        foreach (var e in newEvents)
        {
            var instance = _playerProgramViews[(int)e.ContentId!.Value];
            // More than one choice, together with a catalog program, leads to the choice screen;
            // every other content event gets a final preview.
            if (e.Choices?.Count > 1 && GameCatalog.Program((int)e.ContentId.Value) is { } p)
            {
                await PlayLovelaceMessage("Cyber Hacker detected unexpected programs in your RAM.\n\nYou can manage your Cyber Interface in your next Intervention while hacking.");
                _selectingProgram = true;
                await ShowProgramChoices(instance, e.Choices, p, () => _battle.CollapseProgram(CurrentActionId, (int)e.ContentId!.Value));
            }
            else { _isPlayingEvents = false; _selectingProgram = false; await ShowProgramFinalPreview(instance, (int)e.ContentId!.Value, new Vector2((Size.X - REWARD_OVERLAP_X) * 0.5f, Size.Y * 0.5f)); }
        }
        UpdateRewardHeader(events[first + count - 1].After);
        _isPlayingEvents = false;
        _selectingProgram = false;
        await WaitRewardContinue();
    }
}
