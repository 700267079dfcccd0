/*
 * Animates a layered hive-and-bees enemy by drawing procedural motion over five textures. The
 * textures are loaded once and shared by all instances, while each instance keeps its own timers
 * for idle motion, signature, attack and hit. _Process advances the timers and queues redraws, and
 * _Draw turns them into offsets, lights and bee positions. _Draw also places any attached
 * HoneyBlast at the hive mouth. Nothing is drawn until Configure has set a non-empty crop.
 */
using Godot;
using System;
using System.Linq;

namespace CyberHacker.UI.Combat;

/// Composite Honey Pot visual drawn from replaceable PNG layers for the hive and bees.
/// If any layer is missing or has a mismatched size, nothing is drawn and the
/// static original remains.
public partial class HoneyPotVisual : EnemyAnimationVisual
{
    private const string Folder = "res://Assets/Images/Enemies/HoneyPot/";
    private static Texture2D _body;
    /// <summary>
    /// One layer per bee; index i pairs with Centers[i].
    /// </summary>
    private static readonly Texture2D[] Bees = new Texture2D[4];
    /// <summary>
    /// Set on the first _Ready of any instance, so loading and validation are attempted once per
    /// process even if they fail.
    /// </summary>
    private static bool _loaded, _valid;
    /// <summary>
    /// Region of the 800x800 layer space shown by this control; it stays zero-sized, and drawing is
    /// skipped, until Configure runs.
    /// </summary>
    private Rect2 _crop;
    public HoneyBlast Blast
    {
        get => _blast;
    }

    /// <summary>
    /// Replaces any earlier blast, which lives under the host rather than this node; bounds is
    /// evaluated on every draw.
    /// </summary>
    public void AttachBlast(Control host, Func<Rect2> bounds)
    {
        if (GodotObject.IsInstanceValid(_blast))
            _blast.QueueFree();
        _blastHost = host;
        _blastBounds = bounds;
        _blast = new HoneyBlast();
        host.AddChild(_blast);
    }

    /// <summary>
    /// The blast is a child of the host, so leaving this tree would not free it on its own.
    /// </summary>
    public override void _ExitTree()
    {
        base._ExitTree();
        if (GodotObject.IsInstanceValid(_blast))
            _blast.QueueFree();
        _blast = null;
        _blastHost = null;
        _blastBounds = null;
    }

    private HoneyBlast _blast;
    private Control _blastHost;
    private Func<Rect2> _blastBounds;
    /// <summary>
    /// Bee anchor points in layer pixels, one per bee layer.
    /// </summary>
    private static readonly Vector2[] Centers = new[]
    {
        new Vector2(195, 166), new Vector2(334, 117), new Vector2(588, 224), new Vector2(626, 480)
    };
    /// <summary>
    /// Corners of the glass quad that is tinted and used to clip bubbles.
    /// </summary>
    private static readonly Vector2[] Glass = new[]
    {
        new Vector2(264, 375), new Vector2(492, 374), new Vector2(493, 518), new Vector2(276, 519)
    };
    private static readonly Vector2[] Lamps = new[]
    {
        new Vector2(178, 439), new Vector2(320, 594), new Vector2(569, 446),
        new Vector2(148, 578), new Vector2(193, 596), new Vector2(408, 639)
    };
    private float _time;
    /// <summary>
    /// Timers count up from 0 when an effect starts; 10 is the idle value beyond every active
    /// window.
    /// </summary>
    private float _signature = 10f, _attack = 10f, _hit = 10f;
    /// <summary>
    /// Each bee's last drawn offset, copied into _reactionFrom when a reaction starts so the pose
    /// can blend from there.
    /// </summary>
    private readonly Vector2[] _lastBeeShift = new Vector2[4];
    private readonly Vector2[] _reactionFrom = new Vector2[4];
    [Export] public float HiveMotionPixels { get; set; } = 1.8f;
    [Export] public float BeeMotionPixels { get; set; } = 3f;
    [Export] public float SwarmPixels { get; set; } = 7f;
    [Export] public float LightStrength { get; set; } = 1f;
    public bool LayersAvailable => _valid;
    public override bool SupportsSignature => _valid;
    public override bool SignatureActive => _signature < 2.2f;
    public override bool ReactionActive => _attack < 1.1f || _hit < 0.42f;

    public override void _Ready()
    {
        base._Ready();
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        if (_loaded) return;
        _loaded = true;
        _body = Load("hive_body");
        for (var i = 0; i < 4; i++)
            Bees[i] = Load($"bee_{i + 1:00}");
        // A missing layer gives null, which never equals the size, so one absent or wrongly sized
        // layer disables drawing for every instance.
        _valid = _body?.GetSize() == new Vector2(800, 800)
            && Array.TrueForAll(Bees, t => t?.GetSize() == new Vector2(800, 800));
        if (!_valid)
            GD.PushWarning("Honey Pot layers missing or mismatched; retaining static original.");
    }

    private static Texture2D Load(string name) =>
        ResourceLoader.Exists(Folder + name + ".png") ? GD.Load<Texture2D>(Folder + name + ".png") : null;

    public void Configure(Texture2D texture)
    {
        // Atlas textures supply their region; otherwise the whole texture is used.
        _crop = texture is AtlasTexture a ? a.Region : new Rect2(Vector2.Zero, texture.GetSize());
        QueueRedraw();
    }

    protected override void StartSignature() => _signature = 0f;
    protected override void StopSignature() { _signature = 10f; QueueRedraw(); }
    /// <summary>
    /// Must run before the timer resets, since _Draw overwrites _lastBeeShift on the next frame.
    /// </summary>
    private void CaptureReactionStart() => Array.Copy(_lastBeeShift, _reactionFrom, 4);
    protected override void StartAttack() { CaptureReactionStart(); _attack = 0f; }
    protected override void StartHit() { CaptureReactionStart(); _hit = 0f; }

    protected override void ResetReactions() { _attack = _hit = 10f; if (GodotObject.IsInstanceValid(_blast)) _blast.Stop(); QueueRedraw(); }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate || !_valid) return;
        var d = (float)delta;
        _time += d;
        // Clamping at 10 keeps idle timers idle and stops them from growing without bound.
        _signature = Mathf.Min(10f, _signature + d);
        _attack = Mathf.Min(10f, _attack + d);
        _hit = Mathf.Min(10f, _hit + d);
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!_valid || _crop.Size.X <= 0 || _crop.Size.Y <= 0) return;
        // Point maps layer pixels to offsets from the control's centre. Example: crop (200,200) to
        // (600,600) in a 200x200 control gives ratio 0.5, so (400,400) maps to (100,100) -
        // (100,100) = (0,0).
        var ratio = Size / _crop.Size;
        var pivot = Size / 2f;
        Vector2 Point(Vector2 p) => (p - _crop.Position) * ratio - pivot;
        // sig rises from 0 to 1 at 1.1 s and falls back to 0 at 2.2 s.
        var sig = SignatureActive ? Mathf.Pow(Mathf.Sin(_signature / 2.2f * Mathf.Pi), 2f) : 0f;
        // ph eases from 0 to 1 over 0.35 s; tense follows it, then falls linearly to 0 at 1.1 s;
        // flash starts at 1 at 0.35 s and fades quadratically to 0 by 0.46 s.
        var ph = _attack < 0.35f ? Mathf.Sin(_attack / 0.35f * Mathf.Pi / 2f) : 0f;
        var tense = _attack < 0.35f ? ph : _attack < 1.1f ? 1f - (_attack - .35f) / .75f : 0f;
        var flash = _attack >= .35f && _attack < .46f ? Mathf.Pow(1f - (_attack - .35f) / .11f, 2f) : 0f;
        // Rises over the first 0.045 s, then decays as (1 - t/0.42)^1.5.
        var hit = _hit < .42f ? Mathf.Sin(Mathf.Min(1f, _hit / .045f) * Mathf.Pi / 2f) * Mathf.Pow(1f - _hit / .42f, 1.5f) : 0f;
        var rattle = _hit >= .2f && _hit < .42f ? Mathf.Sin((_hit - .2f) * 30f) * (1f - (_hit - .2f) / .22f) * .5f : 0f;
        var bodyPos = pivot + new Vector2(-5f * hit + rattle, HiveMotionPixels * Mathf.Sin(_time * .9f) + 2.5f * hit);
        var bodyAngle = .006f * Mathf.Sin(_time * .55f) - .045f * hit;
        if (GodotObject.IsInstanceValid(_blast) && GodotObject.IsInstanceValid(_blastHost))
        {
            // The mouth goes from this control's canvas space into the host's local space, so the
            // blast lines up even though it has a different parent.
            var mouth = bodyPos + Point(new Vector2(414, 640)).Rotated(bodyAngle);
            var mouthInHost = _blastHost.GetGlobalTransformWithCanvas().AffineInverse()
                * (GetGlobalTransformWithCanvas() * mouth);
            _blast.SetPose(_attack, mouthInHost, _blastBounds());
        }
        // The full 800x800 layer is scaled so that the crop region exactly fills the control.
        var bodyRect = new Rect2(-_crop.Position * ratio - pivot, new Vector2(800, 800) * ratio);
        DrawSetTransform(bodyPos, bodyAngle);
        DrawTextureRect(_body, bodyRect, false);
        var pts = new Vector2[Glass.Length];
        for (var i = 0; i < pts.Length; i++) pts[i] = Point(Glass[i]);
        var internalGlow = .5f + .5f * Mathf.Sin(_time * Mathf.Tau / 3.6f);
        // Gaussian pulse that peaks when the signature timer reaches 1.1 s.
        var windup = SignatureActive ? Mathf.Exp(-Mathf.Pow((_signature - 1.1f)/.16f, 2f)) : 0f;
        var light = LightStrength * (.035f + .07f * internalGlow + .13f * ph + .25f * windup + .5f * flash);
        DrawColoredPolygon(pts, new Color(1f, .55f, .015f, Mathf.Clamp(light, 0f, .7f)));
        if (windup > 0f || flash > 0f)
            DrawColoredPolygon(pts, new Color(1f, .95f, .55f, Mathf.Clamp((windup * .32f + flash * .65f) * LightStrength, 0f, .8f)));
        for (var i = 0; i < 5; i++)
        {
            // Each bubble rises at 17 + 3i layer pixels per second and wraps within a 117-pixel
            // band.
            var source = new Vector2(292 + i * 38, 508 - ((_time * (17 + i * 3) + i * 29) % 117));
            var p = Point(source);
            var r = .65f + (i % 2) * .25f;
            var inside = true;
            // A bubble is drawn only when eight points on its rim all fall inside the glass quad.
            for (var j = 0; j < 8; j++) inside &= Geometry2D.IsPointInPolygon(p + Vector2.FromAngle(j * Mathf.Tau / 8f) * r, pts);
            if (inside) DrawCircle(p, r, new Color(1f, .82f, .25f, .2f * LightStrength));
        }
        for (var i = 0; i < Lamps.Length; i++)
        {
            var a = (.16f + .14f * Mathf.Sin(_time * (1.1f + i * .13f) + i * 1.7f)
                + ph * .45f + flash * .8f) * (1f - hit * (.4f + .6f * Mathf.Abs(Mathf.Sin(_hit * 90f + i))));
            DrawCircle(Point(Lamps[i]), 1.5f, new Color(1f, .65f, .06f, Mathf.Clamp(a * LightStrength, 0f, 1f)));
        }
        var opening = Point(new Vector2(399, 434));
        for (var i = 0; i < 4; i++)
        {
            var anchor = Point(Centers[i]);
            var orbitScale = .3f + .7f * Mathf.Pow(Mathf.Sin(_time * .35f + i * 1.2f), 2f);
            var orbit = new Vector2(Mathf.Sin(_time * (.8f + i * .11f) + i * 2.1f),
                                    Mathf.Sin(_time * (1.15f + i * .07f) + i * 1.3f)) * BeeMotionPixels * orbitScale;
            // Offset that moves this bee to a spot beside the hive opening.
            var pocket = opening + new Vector2(i < 2 ? -9 : 9, i == 0 ? 5 : -2) - anchor;
            var swarm = new Vector2(Mathf.Sin(_signature * 7 + i * 1.7f), Mathf.Cos(_signature * 6 + i * 2.3f)) * SwarmPixels;
            // At sig 0 the bee orbits and at sig 1 it sits at the pocket; swarm jitter peaks
            // midway, with weight 0.75 at sig 0.5.
            var shift = orbit * (1f - sig) + pocket * sig + swarm * sig * (1f - sig) * 3f;
            shift += new Vector2(i < 2 ? -7 : 7, -4) * tense;
            shift += new Vector2(i % 2 == 0 ? -5 : 3, i % 2 == 0 ? 2 : -4) * hit;
            var reactionBlend = Mathf.Min(_attack, _hit);
            // For the first 0.1 s of an attack or hit, the bee eases from its captured pose so it
            // does not jump.
            if (reactionBlend < .1f) shift = _reactionFrom[i].Lerp(shift, Mathf.SmoothStep(0f, 1f, reactionBlend / .1f));
            _lastBeeShift[i] = shift;
            var pos = bodyPos + anchor.Rotated(bodyAngle) + shift;
            var angle = bodyAngle + .07f * Mathf.Sin(_time * (1.3f + i * .13f) + i) + (i % 2 == 0 ? -.15f : .11f) * hit;
            DrawSetTransform(pos, angle);
            // Offsetting the rect by -anchor keeps the bee aligned with the body while it rotates
            // about its own anchor.
            DrawTextureRect(Bees[i], new Rect2(bodyRect.Position - anchor, bodyRect.Size), false);
        }
        // Resets the transform so later drawing on this canvas item starts untransformed.
        DrawSetTransform(Vector2.Zero);
    }
}
