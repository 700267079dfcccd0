/*
 * Base class for a short-lived enemy visual that plays attack, hit and optional signature
 * reactions, while subclasses supply the actual motion through the abstract and virtual hooks.
 * PlayCue routes every cue. Idle returns the visual to neutral, Death is refused, and Signature
 * starts only when nothing else is playing. Attack and hit cancel any signature, restart the
 * countdown and, under LatestEventWins, clear earlier reactions first. Each frame, _Process counts
 * down a random interval and fires a signature when it runs out. The generator exists only between
 * _Ready and _ExitTree, so scheduling does nothing outside that window.
 */
using System.Numerics;
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// Transient enemy attack/hit/signature animation.
/// The lifecycle is timer-free so combat stays deterministic when acceleration changes.
/// </summary>
public abstract partial class EnemyAnimationVisual : Control
{
    [Export]
    public bool AutomaticSignatures { get; set; } = true;

    [Export]
    public float SignatureMinSeconds { get; set; } = 5f;

    [Export]
    public float SignatureMaxSeconds { get; set; } = 12f;

    [Export]
    public float InitialJitterSeconds { get; set; } = 3f;

    private bool _active = true;
    public bool AnimationActive
    {
        get { return _active; }
        set
        {
            // Turning this off stops everything at once; turning it back on starts nothing until
            // the next cue or countdown.
            _active = value;
            if (!value)
                StopAnimations();
        }
    }

    private RandomNumberGenerator _rng;
    private float _remaining;
    private bool _wasSignature;
    public abstract bool ReactionActive { get; }
    public virtual bool SupportsSignature => false;
    public virtual bool SignatureActive => false;
    protected virtual EnemyReactionPolicy ReactionPolicy => EnemyReactionPolicy.LatestEventWins;

    public override void _Ready()
    {
        _rng = new RandomNumberGenerator();
        _rng.Randomize();
        Schedule(true);
    }

    /// <summary>Reseeds the signature schedule with a fixed seed.</summary>
    public void SeedSignatures(ulong seed)
    {
        if (_rng == null)
            return;
        _rng.Seed = seed;
        Schedule(true);
    }

    private void Schedule(bool initial = false)
    {
        if (_rng == null)
            return;
        float lo = Mathf.Max(0.01f, SignatureMinSeconds);
        float hi = Mathf.Max(lo, SignatureMaxSeconds);
        // Example with the defaults: the first interval is 5–12 seconds plus 0–3 seconds of
        // jitter, so 5–15 seconds in total. If the maximum is below the minimum, hi equals lo and
        // the interval is fixed.
        _remaining = _rng.RandfRange(lo, hi) + (initial ? _rng.RandfRange(0f, Mathf.Max(0f, InitialJitterSeconds)) : 0f);
    }

    protected bool CanAnimate => AnimationActive && IsInsideTree() && IsVisibleInTree() && !IsQueuedForDeletion();

    public bool PlayCue(EnemyAnimationCue cue)
    {
        // Death is never handled here and reports false.
        if (cue == EnemyAnimationCue.Death)
            return false;
        if (cue == EnemyAnimationCue.Idle)
        {
            StopAnimations();
            return true;
        }
        if (!CanAnimate)
            return false;
        if (cue == EnemyAnimationCue.Signature)
        {
            if (!SupportsSignature || ReactionActive || SignatureActive)
                return false;
            StartSignature();
            // Records whether the subclass really started a signature, so _Process can reschedule
            // once it ends by itself.
            _wasSignature = SignatureActive;
            return SignatureActive;
        }

        // A reaction overrides any signature and restarts the countdown, so a signature cannot
        // fire right after an attack or hit.
        StopSignature();
        _wasSignature = false;
        Schedule();
        if (ReactionPolicy == EnemyReactionPolicy.LatestEventWins)
            ResetReactions();
        if (cue == EnemyAnimationCue.Attack) StartAttack();
        else StartHit();
        return true;
    }

    /// <summary>Compatibility shim for existing callers; new code should use PlayCue.</summary>
    public void PlayAttack() => PlayCue(EnemyAnimationCue.Attack);
    /// <summary>Compatibility shim for existing callers; new code should use PlayCue.</summary>
    public void PlayHit() => PlayCue(EnemyAnimationCue.Hit);
    /// <summary>Compatibility shim for existing callers; new code should use PlayCue.</summary>
    public void PlaySignature() => PlayCue(EnemyAnimationCue.Signature);

    /// <summary>Immediately return the visual to its authored neutral pose.</summary>
    public void StopAnimations()
    {
        StopSignature();
        ResetReactions();
        _wasSignature = false;
        Schedule();
        QueueRedraw();
    }

    protected abstract void StartAttack();
    protected abstract void StartHit();
    protected abstract void ResetReactions();
    protected virtual void StartSignature() {}
    protected virtual void StopSignature() {}

    public override void _Process(double delta)
    {
        if (!CanAnimate)
        {
            // While the visual cannot animate, the countdown is frozen rather than reset.
            if (SignatureActive) StopSignature();
            _wasSignature = false;
            return;
        }
        if (_wasSignature && !SignatureActive)
        {
            _wasSignature = false;
            Schedule();
        }
        if (!AutomaticSignatures || !SupportsSignature || ReactionActive || SignatureActive)
            return;
        _remaining -= (float)delta;
        if (_remaining <= 0f)
            PlaySignature();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationVisibilityChanged && !IsVisibleInTree())
            StopAnimations();
    }

    public override void _ExitTree()
    {
        StopAnimations();
        // Nulling the generator turns any later Schedule or SeedSignatures call into a no-op.
        _rng?.Dispose();
        _rng = null;
    }
}
