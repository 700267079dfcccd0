/*
 * Draws one enemy texture with a hover, recoil and tilt pose, and drives a shader material with
 * animation timers. The `_signature`, `_attack` and `_hit` timers are set to 0 when started, count
 * up each frame and stop at 10, which the code treats as idle. `Configure` sets the texture and
 * material. `AttachStrike` places a `ZeroTrustEnergyStrike` under a host control. Each frame,
 * `UpdatePose` passes the timers to the shader, maps `SourcePoints` into the strike's space using
 * the same pose as `_Draw`, and queues a redraw.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class ZeroTrustVisual : EnemyAnimationVisual
{
    private Texture2D _texture;
    private Rect2 _crop;
    private ShaderMaterial _lights;
    private ZeroTrustEnergyStrike _strike;
    private System.Func<Rect2> _bounds;
    [Export] public float HoverPixels { get; set; } = 1.8f;
    [Export] public float LightStrength { get; set; } = 1.0f;
    [Export] public float RecoilPixels { get; set; } = 5.0f;
    [Export(PropertyHint.Range, "0.25,2,0.05")]
    public float AnimationSpeed { get; set; } = 1.0f;
    public float AttackSeconds => 1.3f;
    private float _signature = 10f, _attack = 10f, _hit = 10f, _time;
    /// <summary>
    /// Starts `_time` at an offset between 0 and 6 taken from the instance id, so separate
    /// instances begin at different hover phases.
    /// </summary>
    public override void _Ready() { base._Ready(); _time = GetInstanceId() % 997 / 997f * 6f; }
    public bool ArtworkAvailable => _texture != null;
    public bool CanProject => _strike is { CanProject: true };
    public ZeroTrustEnergyStrike Strike => _strike;
    public override bool SupportsSignature => ArtworkAvailable;
    public override bool SignatureActive => _signature < 2f;
    public override bool ReactionActive => _attack < AttackSeconds || _hit < 0.48f;
    public Vector2[] SourcePoints { get; } = { new(404, 431) };

    /// <summary>
    /// Gives a sine bump over the attack. With `RecoilPixels` 5, at `_attack` 0.65 (half of 1.3) it
    /// is 5·0.24·sin(π/2) = 1.2 px, and it is 0 at both ends.
    /// </summary>
    private float BurstRecoil => _attack < AttackSeconds
        ? RecoilPixels * 0.24f * Mathf.Sin(Mathf.Clamp(_attack / AttackSeconds, 0, 1) * Mathf.Pi) : 0;
    /// <summary>
    /// During the first 0.48 s of a hit, X is a damped cosine starting at -RecoilPixels and Y adds
    /// a decaying drop starting at 0.6·RecoilPixels (3 px by default). Otherwise X follows the
    /// attack recoil. The hover sine is always added to Y.
    /// </summary>
    private Vector2 Motion => new(_hit < 0.48f
        ? -RecoilPixels * Mathf.Exp(-_hit * 9) * Mathf.Cos(_hit * 22) : -BurstRecoil,
        HoverPixels * Mathf.Sin(_time * 0.75f)
        + (_hit < 0.48f ? RecoilPixels * 0.6f * Mathf.Exp(-_hit * 8) : 0));
    private float Angle => _hit < 0.48f ? -0.025f * Mathf.Exp(-_hit * 9) : 0;
    private Vector2 Pivot => new Vector2(Size.X * 0.5f, Size.Y * 0.9f);

    public void Configure(Texture2D texture)
    {
        // An atlas texture is cropped to its region. A null texture gets a 1×1 crop, so dividing
        // by `_crop.Size` later stays defined.
        _texture = texture; _crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new(){Shader=GD.Load<Shader>("res://Assets/Shaders/ZeroTrustActivity.gdshader")};
        Material = _lights; MouseFilter = MouseFilterEnum.Ignore; TextureFilter = TextureFilterEnum.LinearWithMipmaps; SetProcess(ArtworkAvailable);
    }
    public void AttachStrike(Control host, System.Func<Rect2> bounds)
    {
        // Frees any earlier strike before creating its replacement.
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        host.AddChild(_strike = new ZeroTrustEnergyStrike()); _strike.Configure(ArtworkAvailable);
        _bounds = bounds; UpdatePose();
    }
    protected override void StartSignature() { if (ArtworkAvailable) _signature = 0; }
    protected override void StopSignature() { _signature = 10f; UpdatePose(); }
    protected override void StartAttack() { if (ArtworkAvailable) _attack = 0; }
    protected override void StartHit() { if (ArtworkAvailable) _hit = 0; }
    /// <summary>
    /// Setting the timers to 10 puts them past every active threshold, so both reactions end at
    /// once.
    /// </summary>
    protected override void ResetReactions() { _attack = _hit = 10f; if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop(); UpdatePose(); }
    public void ResetPreview() { StopAnimations(); UpdatePose(); }
    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate) return;
        // Clamps the speed to 0.25–2 here as well, whatever value was assigned.
        float dt = (float)delta * Mathf.Clamp(AnimationSpeed, 0.25f, 2);
        _time += dt;
        _signature = Mathf.Min(10f, _signature + dt);
        _attack = Mathf.Min(10f, _attack + dt); _hit = Mathf.Min(10f, _hit + dt);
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
            // The strike lives under the host, not under this control, so points must be moved
            // from this control's canvas space into the strike parent's local space.
            Transform2D toStrikeLocal = ((Control)_strike.GetParent()).GetGlobalTransformWithCanvas().AffineInverse()
                * GetGlobalTransformWithCanvas();
            Vector2[] local = new Vector2[SourcePoints.Length];
            for (int i = 0; i < local.Length; i++)
                local[i] = toStrikeLocal * (Pivot + Motion + ((SourcePoints[i] - _crop.Position) * Size / _crop.Size - Pivot).Rotated(Angle));
            _strike.SetPose(_attack, local, _bounds());
        }
        QueueRedraw();
    }
    public override void _Draw()
    { if (_texture == null || Size.X <= 0 || Size.Y <= 0) return; DrawSetTransform(Pivot + Motion, Angle); DrawTextureRect(_texture, new Rect2(-Pivot, Size), false); DrawSetTransform(Vector2.Zero); }
    public override void _ExitTree()
    {
        base._ExitTree();
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = null;
        // Removes the material from this control before disposing it.
        Material = null;
        _lights?.Dispose(); _lights = null;
    }
}
