/*
 * Draws an animated enemy sprite whose pose, sensor glow and search cone are computed each frame
 * from three progress values and an idle clock. Attack, hit and scan each run a tween that writes
 * its own float field, and _Draw combines those fields into one transform for the texture plus
 * glow overlays. Configure must supply a texture first: without one, processing is disabled and
 * every Start method returns early. A scan is refused while an attack or hit is still playing.
 */
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>Animated watchdog enemy visual with a glowing sensor diode and a sweeping search cone.</summary>
public partial class WatchdogVisual : EnemyAnimationVisual {
    [Export] public float BodyMotionPixels { get; set; } = 3f;
    [Export] public float IdleSpeed { get; set; } = 0.75f;
    [Export] public float SearchLengthPixels { get; set; } = 38f;
    [Export] public float SearchWidthPixels { get; set; } = 30f;
    [Export] public float LungePixels { get; set; } = 8f;
    [Export] public float GlowStrength { get; set; } = 1f;
    [Export] public float AttackSeconds { get; set; } = 0.8f;
    [Export] public float HitSeconds { get; set; } = 0.52f;
    [Export] public float HitRecoilPixels { get; set; } = 8f;
    [Export] public float ScanSeconds { get; set; } = 2.8f;

    private Texture2D? _texture;
    /// <summary>
    /// Sensor position as a fraction of the texture rectangle, multiplied by Size when drawing.
    /// </summary>
    private Vector2 _sensor;
    private float _time;
    /// <summary>
    /// _attack runs 0 to 1 and rests at 1, while _hit runs 1 to 0 and rests at 0, so idle means
    /// both are at rest.
    /// </summary>
    private float _attack = 1, _hit;
    /// <summary>
    /// Rests at 1 like _attack, and any value below 1 means a scan is playing.
    /// </summary>
    private float _scan = 1;
    private Tween? _attackTween, _hitTween, _scanTween;

    public bool ArtworkAvailable => _texture != null;
    public override bool ReactionActive => _attack < 1f || _hit > 0f;
    public override bool SupportsSignature => ArtworkAvailable;
    public override bool SignatureActive => _scan < 1f;

    public override void _Ready() {
        base._Ready();
        MouseFilter = MouseFilterEnum.Ignore;
        FocusMode = FocusModeEnum.None; TextureFilter = TextureFilterEnum.Nearest;
    }

    public void Configure(Texture2D? texture) {
        StopAnimations(); _texture = texture;
        // The fixed point is scaled from an 800-unit reference onto the atlas, then made relative
        // to the region. For example, an 800x800 atlas with region (400,300) of size 200x200 gives
        // (0.4, 0.295).
        if (texture is AtlasTexture a)
            _sensor = (new Vector2(480, 359) / 800f * a.Atlas!.GetSize() - a.Region.Position) / a.Region.Size;
        else
            _sensor = new Vector2(0.6f, 0.45f);
        if (texture == null) GD.PushWarning("Watchdog animation artwork unavailable; retaining static fallback.");
        // Without artwork the idle clock stays frozen because _Process is never called.
        SetProcess(texture != null); QueueRedraw();
    }

    protected override void StartAttack() {
        if (!ArtworkAvailable || !IsInsideTree() || IsQueuedForDeletion()) return;
        // The old tween is killed first so two tweens never write _attack at once, and progress
        // restarts at 0.
        _attackTween?.Kill(); _attack = 0; _attackTween = CreateTween();
        // The duration is clamped to at least 0.1 s, so a zero or negative export still produces a
        // finite tween.
        _attackTween.TweenMethod(Callable.From<float>(v => _attack = v), 0f, 1f, Mathf.Max(0.1f, AttackSeconds));
    }

    protected override void StartHit() {
        if (!ArtworkAvailable || !IsInsideTree() || IsQueuedForDeletion()) return;
        _hitTween?.Kill(); _hit = 1f; _hitTween = CreateTween();
        _hitTween.TweenMethod(Callable.From<float>(v => _hit = v), 1f, 0f, Mathf.Max(0.1f, HitSeconds));
    }

    protected override void StartSignature() {
        if (!ArtworkAvailable || !IsInsideTree() || IsQueuedForDeletion() || _attack < 1f || _hit > 0f) return;
        _scanTween?.Kill(); _scan = 0; _scanTween = CreateTween();
        _scanTween.TweenMethod(Callable.From<float>(v => _scan = v), 0f, 1f, Mathf.Max(0.1f, ScanSeconds));
    }

    protected override void ResetReactions() {
        _attackTween?.Kill(); _hitTween?.Kill();
        // Restoring the resting values makes ReactionActive false and returns _Draw to the idle
        // pose.
        _attackTween = _hitTween = null; _attack = 1; _hit = 0; QueueRedraw();
    }

    public void PlayScan() => PlaySignature();

    protected override void StopSignature() {
        _scanTween?.Kill(); _scanTween = null; _scan = 1; QueueRedraw();
    }

    public override void _Process(double delta) {
        base._Process(delta);
        if (!CanAnimate) return;
        // The clock pauses during a scan or hit, so bob and pulse resume from the same phase
        // afterwards.
        if (!SignatureActive && _hit <= 0f) _time += (float)delta;
        QueueRedraw();
    }

    /// <summary>
    /// Maps scan progress to a sweep of -1..1. It eases to -1 by 0.12, holds until 0.20, sweeps to
    /// +1 by 0.50, holds until 0.58, sweeps back to -1 by 0.88, then eases to 0 at t=1.
    /// </summary>
    private static float SearchDirection(float t) {
        if (t < 0.12f) return -Mathf.SmoothStep(0, 1, t / 0.12f);
        if (t < 0.20f) return -1f;
        if (t < 0.50f) return Mathf.Lerp(-1, 1, Mathf.SmoothStep(0, 1, (t - .20f) / .30f));
        if (t < 0.58f) return 1f;
        if (t < 0.88f) return Mathf.Lerp(1, -1, Mathf.SmoothStep(0, 1, (t - .58f) / .30f));
        return -1f + Mathf.SmoothStep(0, 1, (t - .88f) / .12f);
    }

    private static float HitPose(float remaining) {
        // remaining is _hit falling from 1, so age rises. The pose reaches 1 by age 0.15, holds
        // until 0.38, then eases back to 0. For example, _hit 0.7 gives age 0.3 and pose 1.
        float age = 1f - remaining;
        if (age < 0.15f) return Mathf.SmoothStep(0, 1, age / 0.15f);
        if (age < 0.38f) return 1f;
        return 1f - Mathf.SmoothStep(0, 1, (age - 0.38f) / 0.62f);
    }

    public override void _Draw() {
        if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
        // Attack phases: windup until 0.3, a half-sine lunge peaking near 0.41, then a recovery
        // from 0.52 that is damped by (1 - _attack).
        float a = _attack < .3f ? Mathf.SmoothStep(0, 1, _attack / .3f) : 0f;
        float lunge = _attack is >= .3f and < .52f ? Mathf.Sin((_attack - .3f) / .22f * Mathf.Pi) : 0f;
        float recover = _attack is >= .52f and < 1f ? Mathf.Sin((_attack - .52f) / .48f * Mathf.Pi) * (1f - _attack) : 0f;
        // hitPhase acts only in the final 12% of a hit, and flinch only in the first 12%.
        float hitPhase = _hit > 0f && _hit < .12f ? Mathf.Sin((.12f - _hit) / .12f * Mathf.Pi) * .45f : 0f;
        float hitStrength = HitPose(_hit);
        float flinch = _hit > .88f ? Mathf.Sin((1f - _hit) / .12f * Mathf.Pi) * .7f : 0f;
        bool idle = _attack >= 1f && _hit <= 0f;
        float bob = idle ? BodyMotionPixels * Mathf.Sin(_time * IdleSpeed) : 1.4f * Mathf.Sin(_time * .85f);
        float breathe = idle ? .65f * (.5f + .5f * Mathf.Sin(_time * IdleSpeed * .8f)) : .56f * Mathf.Sin(_time * 1.17f);
        // The pivot sits at 85% of the height, and the texture is drawn at -center so rotation and
        // squash turn about it.
        Vector2 center = new Vector2(Size.X * .5f, Size.Y * .85f);
        Vector2 offset = new Vector2(
            bob - a * 2f + lunge * LungePixels - recover * 4f - HitRecoilPixels * .55f * hitStrength - flinch + hitPhase,
            breathe + a * 1.5f + lunge * LungePixels * .35f + HitRecoilPixels * .4f * hitStrength + flinch * .4f - hitPhase * .4f);
        float rotation = (idle ? .035f * Mathf.Sin(_time * IdleSpeed) : .02f * Mathf.Sin(_time * .8f)) + .025f * lunge - .035f * hitStrength;
        DrawSetTransform(center + offset, rotation, new Vector2(1f, 1f - .035f * a));
        DrawTextureRect(_texture, new Rect2(-center, Size), false);

        Vector2 diode = _sensor * Size - center;
        float lungeFlash = _attack is >= .3f and < .4f ? 1f - (_attack - .3f) / .1f : 0f;
        // Hit glow is 1 while _hit is above 0.86, 0.25 down to 0.65, then at most 0.195 as it
        // fades.
        float hit = _hit > .65f ? (_hit > .86f ? 1f : .25f) : _hit * .3f;
        // scanGlow peaks at 1 as the sweep crosses the middle and is 0 once |scanDir| reaches 0.3.
        float scanDir = SignatureActive ? SearchDirection(_scan) : 0f, scanGlow = SignatureActive ? Mathf.Pow(Mathf.Clamp(1f - Mathf.Abs(scanDir) / .30f, 0, 1), 2f) : 0f;
        float pulse = .5f + .5f * Mathf.Sin(_time * Mathf.Tau / 2.8f);
        float strength = GlowStrength * (.1f + (idle ? .6f : .45f) * pulse + .7f * a + 1.3f * lungeFlash + .9f * hit + .8f * scanGlow);
        // Eight rings, each with alpha capped at 0.2, are drawn largest first (radius 7.1 down to
        // 2.2) so they stack brighter toward the centre.
        for (int i = 8; i >= 1; i--) DrawCircle(diode, 1.5f + i * .7f, new Color(1f, .025f, .005f, Mathf.Clamp(strength * .085f, 0f, .2f)));
        if (SignatureActive) {
            // The length is capped so the cone stops 5 px above the bottom edge.
            float length = Mathf.Min(SearchLengthPixels, Size.Y * (1f - _sensor.Y) - 5f);
            // The cone points down and swings up to ±0.72 rad, and side is the unit perpendicular
            // used for its half-width.
            Vector2 cone = new Vector2(0, length).Rotated(-scanDir * .72f), side = cone.Normalized().Orthogonal();
            // The cone fades in over the first 8% of the scan and out over the last 8%.
            float scanState = Mathf.Min(1f, Mathf.Min(_scan / .08f, (1f - _scan) / .08f));
            for (int i = 0; i < 5; i++) {
                // Each of the five triangles is 14% narrower and more opaque, building a brighter
                // core.
                float width = SearchWidthPixels * .5f * (1f - i * .14f), opacity = (.07f + i * .027f) * scanState * GlowStrength * (.75f + .25f * scanGlow);
                DrawColoredPolygon(new[] { diode, diode + cone - side * width, diode + cone + side * width }, new Color(1f, .04f + i * .04f, .01f, opacity));
            }
        }
        DrawCircle(diode, 1.3f, new Color(1f, .65f, .25f, Mathf.Clamp(GlowStrength * Mathf.Max(lungeFlash, Mathf.Max(hit, scanGlow)), 0, 1)));
        // Resets the transform so later drawing is not offset or rotated.
        DrawSetTransform(Vector2.Zero);
    }
}
