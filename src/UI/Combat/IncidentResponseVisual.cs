/*
 * Draws an enemy texture that bobs up and down and recoils after a hit, and sends the time since
 * each signature, attack, hit and repair effect began to a shader material. Configure must run
 * first to set the texture, crop region and shader. AttachStrike then puts a strike control under
 * a separate host. Each frame, _Process advances a speed-scaled clock and the effect ages, then
 * UpdatePose pushes them to the shader, maps two artwork points into the host's space for the
 * strike, and requests a redraw that draws the texture offset by the current motion.
 */
using System;
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>Enemy artwork control animated with shader lighting, hover and recoil motion, and an attached energy strike.</summary>
public partial class IncidentResponseVisual : EnemyAnimationVisual
{
    [Export] public float AnimationSpeed { get; set; } = 1f;
    [Export] public float HoverPixels { get; set; } = 2f;
    [Export] public float LightStrength { get; set; } = 1f;
    [Export] public float RecoilPixels { get; set; } = 4f;

    Texture2D _texture;
    Rect2 _crop;
    ShaderMaterial? _lights;
    IncidentResponseEnergyStrike? _strike;
    Func<Rect2>? _bounds;
    float _time;
    /// <summary>
    /// Each value is the seconds since that effect started. 10 is the idle value, past every active
    /// window (1.8, 1.2, .36, 1.1), and _Process caps the ages there.
    /// </summary>
    float _signature = 10f, _attack = 10f, _hit = 10f, _repair = 10f;

    public bool ArtworkAvailable => _texture is not null;
    public IncidentResponseEnergyStrike? Strike => _strike;
    public bool CanProject => _strike?.CanProject == true;
    public override bool SupportsSignature => ArtworkAvailable;
    public override bool SignatureActive => _signature < 1.8f;
    public override bool ReactionActive => _attack < 1.2f || _hit < .36f || _repair < 1.1f;

    /// <summary>
    /// The hit recoil lasts .36 seconds: a damped wobble on x plus a decaying drop on y, added to
    /// the constant hover sine. At _hit = 0 with defaults, x is -4 and y gains 2.4.
    /// </summary>
    Vector2 Motion => new(_hit < .36f
            ? -RecoilPixels * Mathf.Exp(-_hit * 12f) * Mathf.Cos(_hit * 32f)
            : 0f, HoverPixels * Mathf.Sin(_time * 0.85f) + (_hit < .36f
                ? RecoilPixels * .6f * Mathf.Exp(-_hit * 10f)
                : 0f));

    /// <summary>Configure Incident Response visual.</summary>
    public void Configure(Texture2D texture)
    {
        _texture = texture;
        // An atlas texture crops to its region. Any other texture uses its full size, and a null
        // texture gives a 1x1 crop.
        _crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/IncidentResponseActivity.gdshader") };
        Material = _lights;
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        // Processing runs only when there is artwork.
        SetProcess(ArtworkAvailable);
    }

    /// <summary>Attach strike.</summary>
    public void AttachStrike(Godot.Control host, Func<Rect2> bounds)
    {
        // Frees any earlier strike so each visual drives one strike.
        if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = new IncidentResponseEnergyStrike(); host.AddChild(_strike);
        _strike.Configure(ArtworkAvailable); _bounds = bounds; UpdatePose();
    }

    public bool RepairActive => _repair < 1.1f;
    public void PlayRepair(Vector2[] targets)
    {
        if (!CanAnimate || !ArtworkAvailable || targets.Length == 0) return;
        // Targets reach the strike before UpdatePose, so the first pose already uses them.
        StopAnimations(); _repair = 0f; _strike?.SetRepairTargets(targets); UpdatePose();
    }

    protected override void StartSignature() => _signature = 0f;
    /// <summary>
    /// _Process returns early when animation is off, so the shader is reset directly here.
    /// </summary>
    protected override void StopSignature() { _signature = 10f; _lights?.SetShaderParameter("signature_age", 10f); QueueRedraw(); }
    protected override void StartAttack() { if (ArtworkAvailable) _attack = 0f; }
    protected override void StartHit() { if (ArtworkAvailable) _hit = 0f; }
    protected override void ResetReactions()
    {
        _attack = _hit = _repair = 10f;
        _lights?.SetShaderParameter("repair_age", 10f); _lights?.SetShaderParameter("attack_age", 10f); _lights?.SetShaderParameter("hit_age", 10f);
        if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.Stop();
        QueueRedraw();
    }

    /// <summary>Process.</summary>
    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate || !ArtworkAvailable) return;
        // Speed is clamped to .25–3. For example, delta .016 at speed 5 gives a step of .048.
        float step = (float)delta * Mathf.Clamp(AnimationSpeed, .25f, 3f);
        _time += step; _signature = Mathf.Min(10f, _signature + step); _attack = Mathf.Min(10f, _attack + step);
        _hit = Mathf.Min(10f, _hit + step); _repair = Mathf.Min(10f, _repair + step);
        UpdatePose();
    }

    /// <summary>Update pose.</summary>
    public void UpdatePose()
    {
        _lights?.SetShaderParameter("clock", _time); _lights?.SetShaderParameter("signature_age", _signature);
        _lights?.SetShaderParameter("attack_age", _attack); _lights?.SetShaderParameter("hit_age", _hit);
        _lights?.SetShaderParameter("strength", LightStrength); _lights?.SetShaderParameter("repair_age", _repair);
        if (_strike is not null && GodotObject.IsInstanceValid(_strike) && _bounds is not null)
        {
            // Maps this control's canvas space into the local space of the strike's parent.
            var local = _strike.GetParent<Godot.Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
            Vector2[] source = { new(465, 280), new(609, 633) }; var mapped = new Vector2[2];
            // Source points are texture pixels. Subtracting the crop origin and scaling by
            // Size/crop size gives control coordinates, and Motion keeps the strike on the moving
            // art. With a 1000x1000 crop at the origin and Size 500x500, (465,280) becomes
            // (232.5,140).
            for (int index = 0; index < 2; index++) mapped[index] = local * ((source[index] - _crop.Position) * Size / _crop.Size + Motion);
            _strike.SetPose(_attack, _repair, mapped, _bounds.Invoke());
        }
        QueueRedraw();
    }

    /// <summary>Draw.</summary>
    public override void _Draw()
    {
        if (_texture is null || Size.X <= 0 || Size.Y <= 0) return;
        DrawSetTransform(Motion);
        DrawTextureRect(_texture, new Rect2(Vector2.Zero, Size), false);
        // Resets the transform so later drawing is not offset.
        DrawSetTransform(Vector2.Zero);
    }

    /// <summary>Exit tree.</summary>
    public override void _ExitTree() { base._ExitTree(); if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree(); _strike = null; }
}
