/*
 * Draws one enemy texture with a slow vertical bob and a hit recoil, passes animation clocks to a
 * shader material, and places a separate strike effect over the artwork. Configure must run first:
 * it sets the texture, crop and shader and enables processing. AttachStrike adds the strike under
 * a caller-given host. Each frame, _Process ages the clocks and calls UpdatePose, which pushes
 * shader parameters and the strike pose. _Draw then paints the texture offset by the same motion.
 */
using System;
using Godot;

namespace CyberHacker.UI.Combat;

public partial class LoadBalancerVisual : EnemyAnimationVisual
{
    [Export] public float HoverPixels { get; set; } = 2;
    [Export] public float FlowSpeed { get; set; } = 0.22f;
    [Export] public float LightStrength { get; set; } = 1f;
    [Export] public float RecoilPixels { get; set; } = 4;
    private Texture2D? _texture;
    private Rect2 _crop;
    private ShaderMaterial? _lights;
    private LoadBalancerEnergyStrike? _strike;
    private Func<Rect2>? _bounds;
    /// <summary>
    /// Ages in seconds since each effect began. Ten is the idle value and the ceiling, so it stays
    /// past every activity threshold.
    /// </summary>
    private float _flow, _time, _signature = 10, _attack = 10, _hit = 10;
    public override void _Ready()
    {
        base._Ready();
        // Gives each instance its own starting phase. For example, id 2000 gives 2000 % 997 = 6,
        // so the flow starts near 0.006.
        _flow = (GetInstanceId() % 997) / 997f;
    }
    public bool ArtworkAvailable => _texture is not null;
    public LoadBalancerEnergyStrike? Strike => _strike;
    public bool CanProject => _strike is { CanProject: true };

    public override bool SupportsSignature => ArtworkAvailable;

    public override bool SignatureActive => _signature < 2.1f;

    public override bool ReactionActive => _attack < 1.1f || _hit < .36f;
    /// <summary>
    /// The recoil is a damped cosine over the first .36 s. At _hit = 0 it equals -RecoilPixels, and
    /// Exp(-12·_hit) shrinks it toward zero.
    /// </summary>
    private Vector2 Motion => new(_hit < .36f ? -RecoilPixels * Mathf.Exp(-_hit * 12) * Mathf.Cos(_hit * 32) : 0, HoverPixels * Mathf.Sin(_time * .8f));
    public void Configure(Texture2D texture)
    {
        _texture = texture;
        // Atlas textures crop to their region. A null texture falls back to size one, so a later
        // divide by _crop.Size never divides by zero.
        _crop = texture is AtlasTexture atlas ? atlas.Region : new(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new()
        {
            Shader = GD.Load<Shader>("res://Assets/Shaders/LoadBalancerActivity.gdshader"),
        };
        Material = _lights;
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        SetProcess(ArtworkAvailable);
    }

    public void AttachStrike(Control host, Func<Rect2> bounds)
    {
        // Frees any earlier strike, so repeated calls leave only one.
        if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = new();
        host.AddChild(_strike);
        _strike.Configure(ArtworkAvailable);
        _bounds = bounds;
        UpdatePose();
    }
    protected override void StartSignature() => _signature = 0;
    protected override void StopSignature()
    {
        _signature = 10;
        _lights?.SetShaderParameter("signature_age", 10f);
        QueueRedraw();
    }
    protected override void StartAttack() { if (ArtworkAvailable) _attack = 0; }
    protected override void StartHit() { if (ArtworkAvailable) _hit = 0; }
    protected override void ResetReactions()
    {
        _attack = _hit = 10;
        _lights?.SetShaderParameter("attack_age", 10f);
        _lights?.SetShaderParameter("hit_age", 10f);
        if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.Stop();
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate || !ArtworkAvailable) return;
        var seconds = (float)delta;
        _time += seconds;
        // Flow runs three times faster during the first 1.7 s of a signature.
        _flow += seconds * FlowSpeed * (_signature < 1.7f ? 3 : 1);
        _signature = Mathf.Min(10, _signature + seconds);
        _attack = Mathf.Min(10, _attack + seconds);
        _hit = Mathf.Min(10, _hit + seconds);
        UpdatePose();
    }
    public void UpdatePose()
    {
        _lights?.SetShaderParameter("clock", _time);
        _lights?.SetShaderParameter("flow", _flow);
        _lights?.SetShaderParameter("signature_age", _signature);
        _lights?.SetShaderParameter("attack_age", _attack);
        _lights?.SetShaderParameter("hit_age", _hit);
        _lights?.SetShaderParameter("strength", LightStrength);
        if (_strike is not null && GodotObject.IsInstanceValid(_strike) && _bounds is not null)
        {
            var parent = _strike.GetParent<Control>();
            // Maps points from this control's canvas space into the strike parent's local space.
            var toStrikeParent = parent.GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
            const float threatenX = 470, threatenY = 400;
            // Moves the fixed artwork point (470, 400) into control space: subtract the crop
            // origin, scale by Size / crop size, then add Motion so the strike follows the bob and
            // recoil.
            _strike.SetPose(_attack, toStrikeParent * ((new Vector2(threatenX, threatenY) - _crop.Position) * Size / _crop.Size + Motion), _bounds());
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_texture is null || Size.X <= 0 || Size.Y <= 0)
            return;
        // Shifts only the texture draw, then resets the transform.
        DrawSetTransform(Motion);
        DrawTextureRect(_texture, new(Vector2.Zero, Size), false);
        DrawSetTransform(Vector2.Zero);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // The strike is a child of the host, not of this node, so it must be freed here.
        if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = null;
    }
}
