/*
 * Draws a cropped enemy texture through a shader material and moves it with hover, hit recoil and
 * attack burst offsets. Each processed frame advances a per-instance clock and three reaction
 * ages. Ages are capped at 10, which counts as idle. UpdatePose then passes these values to the
 * shader, maps the source points into the strike host's space and queues a redraw. Configure sets
 * the texture, crop and material; AttachStrike creates the strike under a host control and stores
 * a bounds callback.
 */
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>Rate Limiter artwork with hover, hit and attack reactions plus an energy strike projection.</summary>
public partial class RateLimiterVisual : EnemyAnimationVisual
{
    [Export] public float HoverPixels { get; set; } = 1.8f;
    [Export] public float LightStrength { get; set; } = 1f;
    [Export] public float RecoilPixels { get; set; } = 5f;
    [Export(PropertyHint.Range, "0.25,2,0.05")] public float AnimationSpeed { get; set; } = 1f;
    /// <summary>
    /// Given in texture pixel coordinates, the same space as _crop; UpdatePose converts them to
    /// on-screen positions.
    /// </summary>
    public Vector2[] SourcePoints { get; } = { new(435, 443) };
    public float AttackSeconds => 1.30f;

    private Texture2D _texture;
    private Rect2 _crop; private ShaderMaterial _lights;
    private RateLimiterEnergyStrike _strike; private System.Func<Rect2> _bounds;
    /// <summary>
    /// An age of 10 means idle; the Start hooks reset an age to 0 so it counts up from there.
    /// </summary>
    private float _time, _signature = 10, _attack = 10, _hit = 10;
    public override void _Ready()
    {
        base._Ready();
        // Deterministic per-instance clock offset so instances do not pulse in unison.
        _time = (float)(GetInstanceId() % 997UL) / 997f * 6f;
    }

    public bool ArtworkAvailable => _texture != null;
    public bool CanProject => _strike?.CanProject == true;
    public RateLimiterEnergyStrike Strike => _strike;
    public override bool SupportsSignature => ArtworkAvailable;
    public override bool SignatureActive => _signature < 2f;
    public override bool ReactionActive => _attack < AttackSeconds || _hit < .48f;
    /// <summary>
    /// A sine bump over the attack duration: at _attack = 0.65 the sine is 1, giving 5 × 0.24 = 1.2
    /// pixels of backward push.
    /// </summary>
    private float BurstRecoil => _attack >= AttackSeconds ? 0f : RecoilPixels * .24f * Mathf.Sin(Mathf.Clamp(_attack / AttackSeconds, 0f, 1f) * Mathf.Pi);
    /// <summary>
    /// While a hit is under 0.48 seconds old, its damped oscillation replaces the attack burst on X
    /// and adds a decaying downward drop on Y.
    /// </summary>
    private Vector2 Motion => new(_hit < .48f ? -RecoilPixels * Mathf.Exp(-_hit * 9f) * Mathf.Cos(_hit * 22f) : -BurstRecoil, HoverPixels * Mathf.Sin(_time * .75f) + (_hit < .48f ? RecoilPixels * .6f * Mathf.Exp(-_hit * 8f) : 0f));
    private float Angle => _hit < .48f ? -.025f * Mathf.Exp(-_hit * 9f) : 0f;
    private Vector2 Pivot => new(Size.X * .5f, Size.Y * .9f);

    public void Configure(Texture2D texture)
    {
        _texture = texture;
        // Without an atlas region the crop is the full texture, or 1×1 when the texture is null,
        // so the divide by _crop.Size in UpdatePose never divides by zero.
        _crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/RateLimiterActivity.gdshader") };
        Material = _lights; MouseFilter = MouseFilterEnum.Ignore; TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        // Processing runs only when there is artwork to animate.
        SetProcess(ArtworkAvailable);
    }

    public void AttachStrike(Control host, System.Func<Rect2> bounds)
    {
        // Any earlier strike is freed so repeated calls leave one strike.
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = new RateLimiterEnergyStrike(); host.AddChild(_strike);
        _strike.Configure(ArtworkAvailable); _bounds = bounds; UpdatePose();
    }

    // Reaction hooks only drive visual state.
    protected override void StartSignature() { if (ArtworkAvailable) _signature = 0f; }
    protected override void StopSignature() { _signature = 10f; UpdatePose(); }
    protected override void StartAttack() { if (ArtworkAvailable) _attack = 0f; }
    protected override void StartHit() { if (ArtworkAvailable) _hit = 0f; }
    protected override void ResetReactions() { _attack = _hit = 10f; if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop(); UpdatePose(); }
    public void ResetPreview()
    {
        StopAnimations();
        UpdatePose();
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate) return;
        // The speed is clamped here as well because the range hint only limits editor input.
        var step = (float)delta * Mathf.Clamp(AnimationSpeed, .25f, 2f);
        _time += step;
        _signature = Mathf.Min(10f, _signature + step);
        _attack = Mathf.Min(10f, _attack + step);
        _hit = Mathf.Min(10f, _hit + step);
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
            // Maps from this control's canvas space into the strike parent's local space.
            var transform = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
            var points = new Vector2[SourcePoints.Length];
            // Scales the texture point into control size, rotates it about the pivot and adds
            // Pivot + Motion, matching _Draw, so strikes track the drawn art.
            for (int i = 0; i < points.Length; i++) points[i] = transform * (Pivot + Motion + ((SourcePoints[i] - _crop.Position) * Size / _crop.Size - Pivot).Rotated(Angle));
            _strike.SetPose(_attack, points, _bounds());
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
        // The same pivot, motion and angle as the strike source mapping.
        DrawSetTransform(Pivot + Motion, Angle);
        DrawTextureRect(_texture, new Rect2(-Pivot, Size), false);
        DrawSetTransform(Vector2.Zero, 0f);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = null;
        // The material is detached before it is disposed.
        Material = null;
        _lights?.Dispose();
        _lights = null;
    }
}
