/*
 * Plays a list of battle events back on the combat screen one at a time, updating enemy and system
 * views, feedback text, audio and piles, and waiting on animations between events. PlayAsync walks
 * the events in order after resetting per-playback state: the enemy-action flag, collapse
 * bookkeeping and payload target. Every await is followed by an `_alive` check, so playback stops
 * as soon as the view is no longer live. Corrupt-injection batches for enemy id 0 are held and
 * shown together at the next animation boundary or at the end, while other batches play at once.
 * After the loop it waits for attack animations to finish and releases a staged remote program
 * once no remote execution is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyberHacker.Audio;
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using Godot;

namespace CyberHacker.UI.Combat;

public partial class CombatView : Control
{
    /// <summary>
    /// animationIndex advances as each event is observed, so inside the switch animationIndex - 1
    /// is the current event's index and animationIndex is the next one; the helpers that look ahead
    /// in the list rely on this. enemySequence adds anticipation pauses before enemy actions.
    /// </summary>
    async Task PlayAsync(IReadOnlyList<BattleEvent> events, bool enemySequence = false)
    {
        // Becomes true once an executed program, targeted program or enemy action is seen, and
        // resets on a phase change; each audio call receives it.
        bool actionFeedback = false;
        var audioPlayback = new PresentationRegistry.AudioPlayback();
        // Holds indices of integrity-damage events whose meter feedback was already shown together
        // with the firewall hit before them, so that the event does not play the meter effect a
        // second time.
        var presentedMeterDamage = new HashSet<int>();
        // ObserveAttackEvent updates these across events; animatedProgram is later compared with
        // "overcommit" to tune corruption feedback.
        string? animatedProgram = null;
        var animatedOrigin = Vector2.Zero;
        var animatedTargets = new HashSet<int>();
        int animationIndex = 0;
        var animatedCopies = new HashSet<string>();
        // Batches held back until the next animation boundary or the end of playback.
        var backlashBatches = new List<CorruptInjectionBatch>();
        _enemyActionPlaying = false;
        // The banner stays visible when any event in this batch is a free double effect, so that
        // EffectResolution events can update its counter.
        if (_executionBanner != null && !events.Any(e => e.Detail == "DOUBLE EFFECT / FREE")) _executionBanner.Hide();
        _collapseWaited = false;
        _collapsing.Clear();
        _payloadEnemyId = null;
        foreach (var e in events) {
            if (!_alive) return;
            // Held backlash batches are shown before any event that AnimationBoundary flags, so
            // they land before the next animation starts.
            if (AnimationBoundary(e) && backlashBatches.Count > 0) {
                await PresentCorruptBacklash(backlashBatches);
                if (!_alive) return;
            }
            // Consecutive enemy actions are spaced by BetweenEnemyActions, while the first gets
            // only the anticipation delay. The actor falls back to "Hostile process" when the id
            // has no view.
            if (enemySequence && e.Kind == BattleEventKind.EnemyAction) {
                if (_enemyActionPlaying) await DelayAsync(CombatPresentationTiming.BetweenEnemyActions);
                if (!_alive) return;
                _enemyActionPlaying = true;
                var actor = _enemies.GetValueOrDefault(e.EnemyId ?? -1)?.GetNode<Label>("%Title").Text ?? "Hostile process";
                Feedback(actor + " / " + (e.ActionDescription ?? e.ActionType.ToString()) + "…");
                await DelayAsync(CombatPresentationTiming.EnemyAnticipation);
                if (!_alive) return;
            }
            // A phase change closes a run of enemy actions with one more spacing pause.
            if (e.Kind == BattleEventKind.PhaseChanged && _enemyActionPlaying) {
                await DelayAsync(CombatPresentationTiming.BetweenEnemyActions);
                if (!_alive) return;
                _enemyActionPlaying = false;
            }
            if (e.Kind is BattleEventKind.ProgramExecuted or BattleEventKind.ProgramTargeted or BattleEventKind.EnemyAction) actionFeedback = true;
            if (e.Kind == BattleEventKind.PhaseChanged) actionFeedback = false;
            // The launch count is read before ObserveAttackEvent, so a higher count afterwards
            // means this event started an animation. Expansion VFX and coordinated ones are then
            // polled every 0.01 s until they stop travelling.
            int launched = AttackAnimations.LaunchedCount;
            ObserveAttackEvent(events, animationIndex++, ref animatedProgram, ref animatedOrigin, animatedTargets, animatedCopies);
            if (AttackAnimations.LaunchedCount > launched && (ExpansionProgramVfx.Handles(PresentationRegistry.Resolve(VisualPresentation(animatedProgram), false)) ||
                AttackAnimations.CoordinatedTravelling)) {
                // Multi-projectile and chained animations need their launch order intact.
                while (_alive && (AttackAnimations.ExpansionTravelling || AttackAnimations.CoordinatedTravelling)) await DelayAsync(0.01);
                if (!_alive) return;
            }
            // EnemySpawned is excluded here because its case plays the audio itself after AddEnemy
            // creates the view.
            if (e.Kind != BattleEventKind.EnemySpawned) audioPlayback.Play(AudioManager.For(this), animationIndex - 1, e, AudioPresentation(e), actionFeedback);
            // Resolves to the enemy's view when one exists. Otherwise it is the %System node, both
            // for player events and for enemy ids with no view.
            Control target = e.EnemyId is int id && _enemies.TryGetValue(id, out EnemyView? enemy) ? enemy : GetNode<Control>("%System");
            switch (e.Kind)
            {
                case BattleEventKind.HostilePassive:
                    if (target is EnemyView passiveEnemy) passiveEnemy.ShowPassiveFeedback(e.Detail);
                    Feedback(_enemies.GetValueOrDefault(e.EnemyId ?? -1)?.GetNode<Label>("%Title").Text + " / " + e.Detail);
                    await FlashAsync(target, new Color(1.0f, 0.65f, 0.30f));
                    break;
                case BattleEventKind.RemoteTargetRequired:
                    var pending = _battle.PendingRemoteExecution;
                    // Stages the first program of the pending execution's deck snapshot.
                    if (pending != null) StageRemote(pending.DeckSnapshot[0]);
                    _executionBanner?.Hide();
                    Feedback(e.Detail);
                    break;
                case BattleEventKind.RemoteStopped:
                    Feedback(e.Detail);
                    break;
                case BattleEventKind.PayloadDetonated:
                    // Remembered so that a later Damage event on this enemy bursts with the
                    // payload flag. Any ProgramExecuted other than a free double effect clears it.
                    _payloadEnemyId = e.EnemyId;
                    break;
                case BattleEventKind.EffectResolution:
                    if (_executionBanner != null) {
                        // e.After is the resolution count shown against 2.
                        _executionBanner.GetNode<Label>("Name").Text = $"{_definitions[e.ContentId!].Name}  /  DOUBLE EFFECT ×2  /  {e.After}/2";
                        await FlashAsync(_executionBanner, new Color(0.4f, 1f, 1f));
                    }
                    break;
                // The header is laid out at the final value to measure it, then reset to Before
                // while keeping that size as its minimum, so it does not resize while counting up.
                // The callback maps progress to Before + round(extracted × value): Before 40,
                // After 100, value 0.5 gives 70. The speed argument is 0.12 divided by
                // EventSeconds floored at 0.001.
                case BattleEventKind.CreditsStolen:
                    var reward = GetNode<RichTextLabel>("%Reward");
                    int extracted = e.After - e.Before;
                    UpdateRewardHeader(e.After);
                    Vector2 reservedRewardSize = reward.CustomMinimumSize;
                    UpdateRewardHeader(e.Before);
                    reward.CustomMinimumSize = reservedRewardSize;
                    var extraction = new PhishingExtraction { Name = "PhishingExtraction" };
                    AddChild(extraction);
                    extraction.Configure(GetNode<Control>("%EnemyScroll"), reward, value => UpdateRewardHeader(e.Before + (int)Math.Round(extracted * value)), (float)(0.12 / Math.Max(0.001, EventSeconds)));
                    AudioManager.For(this).Play(SoundEffect.StolenCredits);
                    await DelayAsync(0.9f);
                    if (!_alive) return;
                    // Snaps to the exact final amount after the 0.9 s wait, whatever the
                    // extraction reached.
                    UpdateRewardHeader(e.After);
                    break;
                case BattleEventKind.DroneCollapsed:
                    // The start delay grows 0.05 s per drone already collapsing, capped at 0.15 s:
                    // 0 for the first, 0.05 for the second, 0.15 from the fourth on. Count is read
                    // before this id is added. Four 0.08 s flickers alternate alpha 0.35/0.85 and
                    // x scale 1.06/0.94, then a 0.38 s fade follows. The id in _collapsing makes
                    // the matching EnemyKilled wait instead of playing a death.
                    if (_enemies.TryGetValue(e.EnemyId!.Value, out EnemyView? collapsing)) {
                        var rupture = new DigitalRupture { Name = "CollapsePixels" };
                        collapsing.AddChild(rupture);
                        rupture.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
                        rupture.Burst(3);
                        var collapse = collapsing.CreateTween();
                        collapse.TweenInterval(Mathf.Min(0.15, _collapsing.Count * 0.05));
                        _collapsing.Add(e.EnemyId.Value);
                        for (int flicker = 0; flicker < 4; flicker++) {
                            collapse.TweenProperty(collapsing, "modulate:a", flicker % 2 == 0 ? 0.35f : 0.85f, 0.08);
                            collapse.Parallel().TweenProperty(collapsing, "scale:x", flicker % 2 == 0 ? 1.06f : 0.94f, 0.08);
                        }
                        collapse.TweenProperty(collapsing, "modulate:a", 0f, 0.38);
                    }
                    break;
                case BattleEventKind.ProgramExecuted:
                    // A paid remote execution records the selected slot as the staging slot; the
                    // free rerun stages the program, flashes Execute and pauses 0.35 s.
                    if (_definitions[e.ContentId!].Effect == ProgramEffect.RemoteExecute && e.Detail != "REMOTE EXECUTION / FREE") _remoteStageSlot = _selectedSlot;
                    if (e.Detail == "REMOTE EXECUTION / FREE") {
                        StageRemote(e.ContentId!); await FlashAsync(GetNode<Button>("%Execute"), new Color(0.4f, 1.5f, 1.5f)); await DelayAsync(0.35);
                    }
                    if (e.Detail == "DOUBLE EFFECT / FREE") ShowExecutionBanner(_definitions[e.ContentId!], "DOUBLE EFFECT ×2"); else _payloadEnemyId = null;
                    Feedback(e.Detail is "DOUBLE EFFECT / FREE" or "REMOTE EXECUTION / FREE" ? e.Detail + " / " + _definitions[e.ContentId!].Name : $"EXECUTING / {_definitions[e.ContentId!].Name} • Power {e.Before} → {e.After}");
                    // Flashes the program's own card if it is shown, otherwise the whole programs
                    // row.
                    Control programTarget = (Control?)GetNode<HBoxContainer>("%Programs").GetChildren(false).OfType<ProgramView>().FirstOrDefault(v => v.ProgramId == e.ContentId) ?? GetNode<HBoxContainer>("%Programs");
                    await FlashAsync(programTarget, new Color(0.4f, 1.0f, 1.0f));
                    break;
                case BattleEventKind.ProgramTargeted:
                    await FlashAsync(target, new Color(0.4f, 1.0f, 1.0f));
                    break;
                case BattleEventKind.EnemyAction:
                    Feedback(e.ActionDescription ?? e.ActionType.ToString());
                    await FlashAsync(target, new Color(1.0f, 0.50f, 0.25f));
                    break;
                case BattleEventKind.LootUsed:
                    Feedback("USING / " + _session.Content.Loot[e.ContentId!].Name);
                    await FlashAsync(GetNode<GridContainer>("%Loot"), new Color(0.4f, 1.0f, 0.6f));
                    break;
                case BattleEventKind.Damage:
                case BattleEventKind.Healing:
                case BattleEventKind.FirewallChanged:
                    // Lost firewall plays the hit artwork only for enemies whose visual is one of
                    // these types; Damage plays it for any enemy whose value dropped.
                    if (e.Kind == BattleEventKind.FirewallChanged && e.After < e.Before && target is EnemyView shielded && shielded.AnimationVisual is ActiveFirewallVisual or IpsVisual or LoginPromptVisual or AclVisual or AntivirusVisual or PortScannerVisual or CaptchaVisual or LoadBalancerVisual or IncidentResponseVisual or SocVisual or RecognizerVisual or AiSentinelVisual or IdsVisual or EncryptionAlgorithmVisual or RateLimiterVisual or SecurityLoggerVisual or BehavioralAiVisual or NetworkSegmentationVisual or ThreatIntelVisual or RedTeamVisual or ZeroTrustVisual or SecurityBotVisual or SecurityArchitectVisual) shielded.PlayArtworkHit();
                    if (e.Kind == BattleEventKind.Damage) {
                        if (e.After < e.Before && target is EnemyView damagedEnemy) {
                            damagedEnemy.PlayArtworkHit();
                        }
                        // Rupture and floating-feedback nodes are reused per target by name,
                        // created and stretched over the target on first use. Burst gets the
                        // amount lost, so 12 → 7 gives 5.
                        var rupture = target.GetNodeOrNull<DigitalRupture>("DigitalRupture");
                        if (rupture == null) {
                            rupture = new DigitalRupture { Name = "DigitalRupture" };
                            target.AddChild(rupture);
                            rupture.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
                        }
                        rupture.Burst(e.Before - e.After, _payloadEnemyId.HasValue && _payloadEnemyId == e.EnemyId);
                    }
                    if (CombatFeedback.From(e) is { } visual) {
                        var floating = target.GetNodeOrNull<FloatingFeedback>("FloatingFeedback");
                        if (floating == null) {
                            floating = new FloatingFeedback { Name = "FloatingFeedback" };
                            target.AddChild(floating);
                            floating.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
                        }
                        floating.ShowDelta(visual);
                    }
                    // Enemy events replace only the changed stat and keep the other. Events
                    // without an enemy id write the player's firewall or integrity. An enemy id
                    // with no view updates nothing here.
                    if (e.EnemyId is int eid && _enemies.TryGetValue(eid, out EnemyView? tracked)) {
                        tracked.SetVitals(e.Kind == BattleEventKind.FirewallChanged ? tracked.Health : e.After, e.Kind == BattleEventKind.FirewallChanged ? e.After : tracked.Firewall);
                    } else if (e.EnemyId == null) {
                        if (e.Kind == BattleEventKind.FirewallChanged) _firewall = e.After; else _integrity = e.After;
                        RenderVitals(e.After < e.Before);
                        var meter = GetNode<SystemVitals>("%Vitals");
                        // When a deflected hit is followed directly by player integrity damage
                        // that lowers integrity, both play on the meter at once. The firewall
                        // effect shows only if integrity stays above 0, and the integrity effect
                        // follows after 0.12 s. The next index is recorded so that event skips its
                        // own meter feedback.
                        bool deflected = SystemVitals.IsPlayerFirewallDamage(events, animationIndex - 1);
                        if (!presentedMeterDamage.Contains(animationIndex - 1)) {
                            bool presented = false;
                            if (deflected && animationIndex < events.Count) {
                                BattleEvent? system = events[animationIndex];
                                if (system?.Kind == BattleEventKind.Damage && system.EnemyId == null) {
                                    if (system.After < system.Before) {
                                        meter.Display(system.After, _maxIntegrity, _firewall, _power, _maxPower, true);
                                        if (system.After > 0) meter.DamageFeedback(e, true);
                                        meter.DamageFeedback(system, true, 0.12f);
                                        presentedMeterDamage.Add(animationIndex);
                                        presented = true;
                                    }
                                }
                            }
                            if (!presented) meter.DamageFeedback(e, deflected);
                        }
                    }
                    // The "+0;-0;0" format signs the change, for example +3, -3 or 0.
                    string by = e.EnemyId is int involvedId ? _enemies.GetValueOrDefault(involvedId)?.GetNode<Label>("%Title").Text ?? "Hostile process" : "Your system";
                    string field = e.Kind == BattleEventKind.FirewallChanged ? "Firewall" : "Integrity";
                    Feedback($"{by} / {field} {e.Before} → {e.After} ({e.After - e.Before:+0;-0;0})");
                    await FlashAsync(target, e.After > e.Before ? new Color(0.4f, 1.0f, 0.6f) : new Color(1.0f, 0.4f, 0.2f));
                    break;
                case BattleEventKind.StatusApplied:
                case BattleEventKind.StatusChanged:
                case BattleEventKind.StatusRemoved:
                    // Statuses are keyed by Id. Removing the old entry and storing the new one
                    // covers apply, change and remove in one path, including a change that alters
                    // the Id.
                    if (e.StatusBefore != null) _statuses.Remove(e.StatusBefore.Id);
                    if (e.StatusAfter != null) _statuses[e.StatusAfter.Id] = e.StatusAfter;
                    RenderStatuses();
                    Feedback(StatusText.Name(e.Detail) + (e.Kind == BattleEventKind.StatusRemoved ? " / Expired" : " / Active"));
                    await PauseAsync();
                    break;
                case BattleEventKind.ResourcesChanged:
                    // Hand size becomes RAM capacity, and the programs are re-rendered with the
                    // visible counts before power and modifier text are refreshed.
                    _ramCapacity = e.ResourcesAfter!.HandSize;
                    RenderPrograms(_visibleRam, _visibleDeck, _visibleTrash);
                    _power = e.ResourcesAfter.Power; _maxPower = e.ResourcesAfter.MaxPower;
                    _resourcesText = CombatModifierText.Resources(e.ResourcesAfter.HandSize, e.ResourcesAfter.SelfDamagePerTurn);
                    RenderStatuses(); RenderVitals(false);
                    break;
                case BattleEventKind.ProgramsChanged:
                    var programs = e.ProgramsAfter!;
                    // Temporary programs whose id starts with "corrupt_tmp_" count as injected
                    // corruption. The message is suppressed while Overcommit is the animated
                    // program.
                    int corruptInjections = programs.Temporary.Count(p => p.Id.StartsWith("corrupt_tmp_", StringComparison.Ordinal));
                    if (corruptInjections > 0 && animatedProgram != "overcommit") Feedback($"+{corruptInjections} CORRUPT DATA → TRASH / 1 POWER TO REMOVE");
                    var before = e.ProgramsBefore;
                    if (before != null) {
                        // The deck pile pulses when the deck shrinks, or when it grows while the
                        // trash shrinks.
                        if (programs.Deck.Count < before.Deck.Count || programs.Deck.Count > before.Deck.Count && programs.Trash.Count < before.Trash.Count) GetNode<ProgramPileView>("Margin/Layout/RamRow/DeckPile").Pulse();
                        if (programs.Trash.Count != before.Trash.Count) {
                            // Backlash has its own impact moment; Overcommit pulses only after
                            // its exact staged corruption batch has arrived in the trash.
                            if (corruptInjections <= 0 || animatedProgram != "overcommit") GetNode<ProgramPileView>("Margin/Layout/RamRow/TrashPile").Pulse();
                        }
                    }
                    // Temporary programs are registered so later lookups by ContentId find them.
                    foreach (var program in programs.Temporary) _definitions[program.Id] = program;
                    RenderPrograms(programs.Slots, programs.Deck.Count, programs.Trash.Count);
                    // Batches for enemy id 0 are held as backlash; others play now, and playback
                    // stops if the view dies during one.
                    foreach (var batch in CorruptInjectionEvents.Read(events, animationIndex - 1)) {
                        if (!_alive) return;
                        if (batch.EnemyId == 0) backlashBatches.Add(batch); else await PresentCorruptInjection(batch);
                        if (!_alive) return;
                    }
                    break;
                case BattleEventKind.ProgramCopyChanged:
                    GetNode<Label>("%Feedback").Show();
                    // A retained copy reads RETAINED. Otherwise TopDeck reads RECOVERED and any
                    // other destination EXILED.
                    Feedback((e.CopyOutcome!.Retained ? "RETAINED" : e.CopyOutcome.Destination == ProgramMoveDestination.TopDeck ? "RECOVERED" : "EXILED") + " / " + _definitions[e.ContentId!].Name);
                    await PauseAsync();
                    break;
                case BattleEventKind.EnemySpawned:
                    // A missing firewall value spawns with 0. The view fades in from transparent
                    // over FeedbackSeconds.
                    var spawned = AddEnemy(e.EnemyId!.Value, e.ContentId!, e.After, e.FirewallAfter.GetValueOrDefault());
                    spawned.Modulate = new Color(1, 1, 1, 0);
                    spawned.CreateTween().TweenProperty(spawned, "modulate", Colors.White, FeedbackSeconds);
                    audioPlayback.Play(AudioManager.For(this), animationIndex - 1, e, AudioPresentation(e), actionFeedback);
                    Feedback("Hostile process spawned / " + _session.Content.Adversaries[e.ContentId!].Name);
                    await PauseAsync();
                    break;
                case BattleEventKind.EnemyKilled:
                    // The longest collapse tween lasts 0.15 + 4 × 0.08 + 0.38 = 0.85 s, inside the
                    // 0.9 s wait. Only the first collapsed kill in a playback waits; later ones
                    // are removed at once because their tweens started earlier.
                    if (_collapsing.Remove(e.EnemyId!.Value)) {
                        if (!_collapseWaited) { _collapseWaited = true; await DelayAsync(0.90); }
                        if (!_alive) return;
                        RemoveEnemy(e.EnemyId.Value);
                    } else if (_enemies.TryGetValue(e.EnemyId!.Value, out EnemyView? killedEnemy)) {
                        // Interaction is disabled before the death plays. A death artwork is
                        // awaited and then one frame passes. Otherwise CaptureDeath may take the
                        // view, and if it does not, the view fades.
                        killedEnemy.SetInteraction(false, false);
                        if (killedEnemy.AnimationVisual is IEnemyDeathVisual deathVisual && deathVisual.HasDeathArtwork)
                        {
                            await deathVisual.PlayDeathAsync();
                            if (!_alive) return;
                            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                        }
                        else
                        {
                            if (!AttackAnimations.CaptureDeath(killedEnemy)) killedEnemy.FadeForDeath(FeedbackSeconds);
                            await PauseAsync();
                        }
                        if (!_alive) return;
                        RemoveEnemy(e.EnemyId.Value);
                    }
                    break;
                case BattleEventKind.PhaseChanged:
                    // Any Detail other than the PlayerTurn name is treated as the enemy turn;
                    // e.After carries the turn number shown.
                    _displayPhase = e.Detail == nameof(BattlePhase.PlayerTurn) ? BattlePhase.PlayerTurn : BattlePhase.EnemyTurn;
                    RenderStatuses();
                    Feedback(e.Detail == nameof(BattlePhase.PlayerTurn) ? $"PLAYER TURN {e.After} / Select a Program and target" : "HOSTILE PROCESSES EXECUTING");
                    break;
                case BattleEventKind.PlayerTurnSkipped:
                    GetNode<Label>("%Feedback").Show();
                    Feedback("SYSTEM PARALYZED / Turn skipped");
                    await DelayAsync(1.5);
                    // Normal play returns to HostileTurn, which hides this turn-end
                    // diagnostic; otherwise one repeated status can latch it forever.
                    if (_alive) GetNode<Label>("%Feedback").Visible = ShowDebugFeedback;
                    break;
                case BattleEventKind.Victory:
                case BattleEventKind.Defeat:
                case BattleEventKind.JackOut:
                    // End events cancel corruption injection and stop status visuals, passing true
                    // only for victory. On defeat or jack-out with stolen credits, the header
                    // drops to 0 and playback pauses 1 s.
                    CancelCorruptInjection();
                    StopStatusVisuals(e.Kind == BattleEventKind.Victory);
                    Feedback(e.Kind.ToString());
                    if (e.Kind is BattleEventKind.Defeat or BattleEventKind.JackOut && _battle.Outcome.StolenCredits > 0) { Feedback($"STOLEN CREDITS LOST / {_battle.Outcome.StolenCredits} CR"); UpdateRewardHeader(0); await DelayAsync(1.0); }
                    await PauseAsync();
                    break;
            }
        }
        if (!_alive) return;
        // Flushes any remaining backlash, then waits until expansion and coordinated animations
        // are no longer active, not just no longer travelling.
        await PresentCorruptBacklash(backlashBatches);
        while (_alive && (AttackAnimations.ExpansionActive || AttackAnimations.CoordinatedActive)) await DelayAsync(0.01);
        if (!_alive) return;
        // Success quietly returns the remote source. A failed/jacked-out turn stays
        // staged for display until Combat retries or resolves it.
        if (_battle.PendingRemoteExecution == null && _remoteStageId != null)
        {
            // The staged card's tint is reset, the stage id cleared, the slot set to -1, and the
            // programs re-rendered from the visible counts.
            var program = GetNode<HBoxContainer>("%Programs").GetChildren(false).OfType<ProgramView>().FirstOrDefault(v => v.ProgramId == _remoteStageId);
            if (program != null)
            {
                program.Modulate = Colors.White;
            }
            _remoteStageId = null;
            _remoteStageSlot = -1;
            RenderPrograms(_visibleRam, _visibleDeck, _visibleTrash);
        }
    }
}
