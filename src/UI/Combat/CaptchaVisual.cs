/*
 * Draws a texture stretched to the control's size, offset by hover and recoil motion, and feeds
 * elapsed-time ages to a shader material. Configure must run first: it sets the texture, crop and
 * material, and turns on processing only when a texture exists. Each frame, _Process advances a
 * clock and three ages capped at 10, then UpdatePose pushes them to the shader. When AttachStrike
 * has created a strike, UpdatePose also places it at a fixed artwork point mapped into the host's
 * space. Start methods set an age to 0, while stop and reset set it back to 10.
 */
using System;
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// Captcha artwork with the activity shader, hover and recoil motion, and a
/// projected energy strike. Signature, attack, and hit run on separate timers.
/// </summary>
public partial class CaptchaVisual : EnemyAnimationVisual
{
    private Texture2D? _texture;
    private Rect2 _crop;
    private ShaderMaterial? _lights;
    private CaptchaEnergyStrike? _strike;
    private Func<Rect2>? _bounds;
    private float _time;
    [Export] public float HoverPixels { get; set; } = 2;
    [Export] public int CharacterSeed { get; set; } = 1337;
    [Export] public float LightStrength { get; set; } = 1;
    [Export] public float RecoilPixels { get; set; } = 4;
    private float _signature = 10;
    private float _attack = 10;
    private float _hit = 10;
    public bool ArtworkAvailable => _texture is not null;
    public CaptchaEnergyStrike? Strike => _strike;
    public bool CanProject => _strike is { CanProject: true };
    public override bool SupportsSignature => ArtworkAvailable;
    /// <summary>
    /// Ages rest at 10, so these flags stay false until a Start method zeroes an age.
    /// </summary>
    public override bool SignatureActive => _signature < 1.8f;
    public override bool ReactionActive => _attack < 1.15f || _hit < .36f;
    /// <summary>
    /// Recoil at _hit 0 is -RecoilPixels (-4 px), decaying by exp(-12t); by 0.36 s it is about 0.05
    /// px before it drops to zero. The hover sine repeats every 2π/0.8 ≈ 7.85 s.
    /// </summary>
    private Vector2 Motion => new(_hit < .36f ? -RecoilPixels * Mathf.Exp(-_hit * 12) * Mathf.Cos(_hit * 32) : 0, HoverPixels * Mathf.Sin(_time * .8f));

    public void Configure(Texture2D texture)
    {
        _texture = texture;
        // With a null texture the crop becomes 1×1, so the division by _crop.Size in UpdatePose
        // never divides by zero.
        _crop = texture is AtlasTexture atlas ? atlas.Region : new(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new() { Shader = GD.Load<Shader>("res://Assets/Shaders/CaptchaActivity.gdshader") };
        Material = _lights;
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        SetProcess(ArtworkAvailable);
    }

    public void AttachStrike(Control host, Func<Rect2> bounds)
    {
        // A repeated attach replaces the previous strike instead of leaving it on the host.
        if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = new();
        host.AddChild(_strike);
        _strike.Configure(ArtworkAvailable);
        _strike.Seed = CharacterSeed;
        _bounds = bounds;
        UpdatePose();
    }

    // Shader timing derives from this instant; attack and hit are
    // independent envelopes.
    protected override void StartSignature() { _signature = 0; }
    protected override void StopSignature() { _signature = 10; _lights?.SetShaderParameter("signature_age", 10f); QueueRedraw(); }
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
        // The cap of 10 matches the value that stop and reset write, so idle ages don't grow
        // without bound.
        _signature = Mathf.Min(10, _signature + seconds);
        _attack = Mathf.Min(10, _attack + seconds);
        _hit = Mathf.Min(10, _hit + seconds);
        UpdatePose();
    }

    public void UpdatePose()
    {
        _lights?.SetShaderParameter("clock", _time);
        _lights?.SetShaderParameter("signature_age", _signature);
        _lights?.SetShaderParameter("attack_age", _attack);
        _lights?.SetShaderParameter("hit_age", _hit);
        _lights?.SetShaderParameter("strength", LightStrength);
        if (_strike is not null && GodotObject.IsInstanceValid(_strike) && _bounds is not null)
        {
            // Maps this control's local coordinates into the strike parent's local space, both via
            // canvas transforms.
            var projection = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
            // The fixed source-pixel point is shifted by the crop origin and scaled by Size/crop
            // size. With crop (0,0,1000,800) and Size 500×400, it lands at (246.5,193.5) plus
            // Motion.
            _strike.SetPose(_attack, projection * ((new Vector2(493, 387) - _crop.Position) * Size / _crop.Size + Motion), _bounds.Invoke());
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_texture is null || Size.X <= 0 || Size.Y <= 0) return;
        DrawSetTransform(Motion);
        DrawTextureRect(_texture, new(Vector2.Zero, Size), false);
        DrawSetTransform(Vector2.Zero);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // The strike lives under the host rather than this control, so it must be freed
        // explicitly.
        if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = null;
    }
}
