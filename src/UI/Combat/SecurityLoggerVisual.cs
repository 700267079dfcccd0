/*
 * Draws the enemy artwork, optionally cropped from an atlas region, with a hover bob, attack and
 * hit recoil, and a lights shader fed with animation ages. Configure must run first: it sets the
 * texture and material, and processing runs only when a texture exists. AttachStrike creates the
 * strike effect under a host control. Each pose update then maps SourcePoints into that host's
 * space and passes them to the strike.
 */
using Godot;
using System;
using Godot.Bridge;

namespace CyberHacker.UI.Combat;

public partial class SecurityLoggerVisual : EnemyAnimationVisual
{
    Texture2D _texture;
    Rect2 _crop;
    ShaderMaterial _lights;
    SecurityLoggerEnergyStrike _strike;
    Func<Rect2> _bounds;
    /// <summary>
    /// Ages in seconds since each reaction started. 10 means idle, because every active check uses
    /// a smaller limit.
    /// </summary>
    float _time, _signature = 10, _attack = 10, _hit = 10;

    [Export] public float HoverPixels { get; set; } = 1.8f;
    [Export] public float LightStrength { get; set; } = 1;
    [Export] public float RecoilPixels { get; set; } = 5;
    [Export(PropertyHint.Range, "0.25,2,0.05")] public float AnimationSpeed { get; set; } = 1;

    /// <summary>
    /// In pixel coordinates of the full source texture, not of the control.
    /// </summary>
    public Vector2[] SourcePoints { get; } = [new(435, 386)];
    public float AttackSeconds => 1.3f;

    public override void _Ready()
    {
        base._Ready();
        // Starts each instance at a different hover phase: the instance id modulo 997, scaled into
        // the range [0, 6).
        _time = GetInstanceId() % 997 / 997f * 6f;
    }

    public void Configure(Texture2D texture)
    {
        _texture = texture;
        // A null texture gives a 1x1 crop, which keeps the division by _crop.Size in UpdatePose
        // finite.
        _crop = texture is AtlasTexture atlas ? atlas.Region : new(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/SecurityLoggerActivity.gdshader") };
        Material = _lights;
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        SetProcess(ArtworkAvailable);
    }

    public bool ArtworkAvailable => _texture != null;
    public bool CanProject => _strike is { CanProject: true };
    public SecurityLoggerEnergyStrike Strike => _strike;
    public void AttachStrike(Control host, Func<Rect2> bounds)
    {
        // Frees any previous strike so repeated attachment leaves only one effect under a host.
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        host.AddChild(_strike = new());
        _strike.Configure(ArtworkAvailable);
        _bounds = bounds;
        UpdatePose();
    }
    public override bool SupportsSignature => ArtworkAvailable;
    public override bool SignatureActive => _signature < 2;
    public override bool ReactionActive => _attack < AttackSeconds || _hit < 0.48f;

    protected override void StartSignature() { if (ArtworkAvailable) _signature = 0; }
    protected override void StopSignature() { _signature = 10; UpdatePose(); }
    protected override void StartAttack() { if (ArtworkAvailable) _attack = 0; }
    protected override void StartHit() { if (ArtworkAvailable) _hit = 0; }
    protected override void ResetReactions() { _attack = _hit = 10; if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.Stop(); UpdatePose(); }
    public void ResetPreview() { StopAnimations(); UpdatePose(); }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate) return;
        float step = (float)delta * Mathf.Clamp(AnimationSpeed, .25f, 2);
        // Ages stop at 10, so idle timers never grow past the idle value.
        _time += step; _signature = MathF.Min(10, _signature + step); _attack = MathF.Min(10, _attack + step); _hit = MathF.Min(10, _hit + step);
        UpdatePose();
    }

    public void UpdatePose()
    {
        _lights?.SetShaderParameter("clock", _time); _lights?.SetShaderParameter("signature_age", _signature); _lights?.SetShaderParameter("attack_age", _attack); _lights?.SetShaderParameter("hit_age", _hit); _lights?.SetShaderParameter("strength", LightStrength);
        if (_strike is not null && GodotObject.IsInstanceValid(_strike) && _bounds is not null)
        {
            Transform2D toStrike = (_strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas());
            var projected = new Vector2[SourcePoints.Length];
            // Applies the same pivot, rotation and motion as _Draw, so the strike stays attached
            // to the moving art. For example, with a crop at (0,0) sized 870x772 and a control
            // sized 435x386, the point (435,386) maps to (217.5,193) before motion and rotation
            // are added.
            for(int i=0;i<projected.Length;i++) projected[i]=toStrike*(Pivot+Motion+((SourcePoints[i]-_crop.Position)*Size/_crop.Size-Pivot).Rotated(Angle));
            _strike.SetPose(_attack, projected, _bounds());
        }
        QueueRedraw();
    }

    /// <summary>
    /// Half-sine bump over the attack. At _attack 0.65 of 1.3 seconds, sin(π/2) is 1, so the recoil
    /// is 5 × 0.24 = 1.2 pixels.
    /// </summary>
    float BurstRecoil => _attack < AttackSeconds ? RecoilPixels * .24f * Mathf.Sin(Mathf.Clamp(_attack / AttackSeconds, 0, 1) * MathF.PI) : 0;
    /// <summary>
    /// During the 0.48-second hit window, a damped oscillation replaces the attack recoil on X, and
    /// a decaying downward push is added to the hover.
    /// </summary>
    Vector2 Motion => new((_hit < .48f ? -RecoilPixels * Mathf.Exp(-_hit * 9) * Mathf.Cos(_hit * 22) : -BurstRecoil), HoverPixels * Mathf.Sin(_time * .75f) + (_hit < .48f ? RecoilPixels * .6f * Mathf.Exp(-_hit * 8) : 0));
    float Angle => _hit < .48f ? -.025f * Mathf.Exp(-_hit * 9) : 0;
    Vector2 Pivot => new(Size.X * .5f, Size.Y * .9f);

    public override void _Draw()
    {
        if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
        // Moves the origin to the bottom-centre pivot, so the hit tilt rotates around that point.
        DrawSetTransform(Pivot + Motion, Angle);
        DrawTextureRect(_texture, new Rect2(-Pivot, Size), false);
        DrawSetTransform(Vector2.Zero);
    }
    public override void _ExitTree()
    {
        base._ExitTree();
        if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = null;
        // Detaches the material before disposing it.
        Material = null;
        _lights?.Dispose();
        _lights = null;
    }
}
