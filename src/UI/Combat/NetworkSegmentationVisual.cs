/*
 * Draws an enemy sprite inside a Godot control, moves it with hover and recoil offsets, and drives
 * a light shader from four time values. Configure must run first: it loads the shader material and
 * turns on per-frame processing only when a texture is present. Each frame, _Process advances the
 * idle clock and the signature, attack and hit ages, scaled by AnimationSpeed. UpdatePose then
 * sends these values to the shader, maps the strike source points into the strike host's
 * coordinates, and queues a redraw. The Start methods reset an age to zero, and a value of 10
 * means that effect is idle.
 */
using System;
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// Network-segmentation enemy visual. A shader drives its lights from the idle
/// clock and the signature, attack and hit ages; attack and hit add recoil.
/// </summary>
public partial class NetworkSegmentationVisual : EnemyAnimationVisual
{
    [Export] public float HoverPixels { get; set; } = 1.8f;
    [Export] public float LightStrength { get; set; } = 1.0f;
    [Export] public float RecoilPixels { get; set; } = 5.0f;
    [Export(PropertyHint.Range, "0.25,2,0.05")] public float AnimationSpeed { get; set; } = 1.0f;

    // Strike source point, in source-art pixels.
    public Vector2[] SourcePoints { get; } = [new(397, 354)];

    private Texture2D _texture;
    private Rect2 _crop;
    private ShaderMaterial _lights;
    private NetworkSegmentationEnergyStrike _strike;
    private Func<Rect2> _bounds;
    private float _time;
    /// <summary>
    /// An age of 10 is above every threshold checked below (2, 1.3 and 0.48), so each effect starts
    /// inactive.
    /// </summary>
    private float _signature = 10f, _attack = 10f, _hit = 10f;
    public float AttackSeconds => 1.3f;

    // Idle starts at a per-instance phase so several segmentation enemies do not
    // move in lockstep.
    public override void _Ready()
    {
        base._Ready();
        // The idle phase falls in [0, 6); for an instance id of 1000 it is 3 / 997 * 6, about
        // 0.018.
        _time = (GetInstanceId() % 997) / 997f * 6f;
    }

    public bool ArtworkAvailable => _texture != null;
    public bool CanProject => _strike is { CanProject: true };
    public NetworkSegmentationEnergyStrike Strike => _strike;

    public override bool SupportsSignature => ArtworkAvailable;
    public override bool SignatureActive => _signature < 2f;
    public override bool ReactionActive => _attack < AttackSeconds || _hit < 0.48f;
    /// <summary>
    /// A half sine over the attack; with the defaults it peaks at 5 * 0.24 = 1.2 px at 0.65 s and
    /// returns to zero when the attack ends.
    /// </summary>
    private float BurstRecoil => _attack < AttackSeconds ? RecoilPixels * 0.24f * Mathf.Sin(Mathf.Clamp(_attack / AttackSeconds, 0f, 1f) * Mathf.Pi) : 0f;
    /// <summary>
    /// While a hit is active its damped shake replaces the attack recoil on X. At _hit = 0, X is -5
    /// and Y is 3 plus the hover offset.
    /// </summary>
    private Vector2 Motion => new(_hit < 0.48f ? -RecoilPixels * Mathf.Exp(-_hit * 9f) * Mathf.Cos(_hit * 22f) : -BurstRecoil,
        HoverPixels * Mathf.Sin(_time * 0.75f) + (_hit < 0.48f ? RecoilPixels * 0.6f * Mathf.Exp(-_hit * 8f) : 0f));
    private float Angle => _hit < 0.48f ? -0.025f * Mathf.Exp(-_hit * 9f) : 0f;
    /// <summary>
    /// The pivot sits at the horizontal centre and 90% of the way down, so the tilt swings around a
    /// point near the base.
    /// </summary>
    private Vector2 Pivot => new(Size.X * 0.5f, Size.Y * 0.9f);

    public void Configure(Texture2D texture)
    {
        _texture = texture;
        // Without a texture the crop is 1x1, so the later division by _crop.Size never divides by
        // zero.
        _crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/NetworkSegmentationActivity.gdshader") };
        Material = _lights;
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Linear;
        SetProcess(ArtworkAvailable);
    }

    // Creates the strike projector as a child of the given host control; its pose
    // is kept in the host's coordinates.
    public void AttachStrike(Control host, Func<Rect2> bounds)
    {
        // Frees any earlier projector so that repeated calls leave only one strike under a host.
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = new NetworkSegmentationEnergyStrike();
        host.AddChild(_strike);
        _strike.Configure(ArtworkAvailable);
        _bounds = bounds; UpdatePose();
    }

    protected override void StartSignature() { if (ArtworkAvailable) _signature = 0; }
    protected override void StopSignature() { _signature = 10f; UpdatePose(); }
    protected override void StartAttack() { if (ArtworkAvailable) _attack = 0; }
    protected override void StartHit() { if (ArtworkAvailable) _hit = 0; }
    protected override void ResetReactions()
    {
        _attack = _hit = 10f;
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop();
        UpdatePose();
    }

    public void ResetPreview() { StopAnimations(); UpdatePose(); }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate) return;
        float rate = (float)delta * Mathf.Clamp(AnimationSpeed, 0.25f, 2f);
        _time += rate;
        // Capping each age at 10 keeps it in the idle state without letting it grow without bound.
        _signature = Mathf.Min(10, _signature + rate);
        _attack = Mathf.Min(10, _attack + rate);
        _hit = Mathf.Min(10, _hit + rate);
        UpdatePose();
    }

    public void UpdatePose()
    {
        _lights?.SetShaderParameter("clock", _time);
        _lights?.SetShaderParameter("signature_age", _signature);
        _lights?.SetShaderParameter("attack_age", _attack);
        _lights?.SetShaderParameter("hit_age", _hit);
        _lights?.SetShaderParameter("strength", LightStrength);
        if (_strike != null && GodotObject.IsInstanceValid(_strike) && _bounds != null)
        {
            // Converts this control's local space into the local space of the strike's parent
            // through their canvas transforms.
            var toStrikeParent = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
            var origin = Pivot + Motion; var points = new Vector2[SourcePoints.Length];
            // Scales each point's offset from the crop origin by Size / _crop.Size. For example,
            // with a 794x708 crop at the origin and a 200x180 control, (397, 354) maps to (100,
            // 90). The point is then rotated about the pivot and shifted by Motion.
            for (int i = 0; i < points.Length; i++) points[i] = toStrikeParent * (origin + (SourcePoints[i] - _crop.Position) * Size / _crop.Size - Pivot).Rotated(Angle);
            _strike.SetPose(_attack, points, _bounds());
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
        // Drawing in a frame centred on the pivot keeps the texture rectangle aligned with the
        // pose computed in UpdatePose.
        DrawSetTransform(Pivot + Motion, Angle);
        DrawTextureRect(_texture, new Rect2(-Pivot, Size), false);
        DrawSetTransform(Vector2.Zero, 0);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = null;
        // This visual owns its draw material.
        Material = null;
        // The shader material is released here, after it has been detached from the control.
        _lights?.Dispose();
        _lights = null;
    }
}
