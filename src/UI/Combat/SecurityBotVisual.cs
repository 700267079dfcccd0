/*
 * Draws the security bot artwork with hover, recoil and hit offsets, feeds animation ages to a
 * lighting shader, and positions an energy strike effect at the bot's source point. The signature,
 * attack and hit timers count up in seconds from zero when a reaction starts, and are capped at
 * 10, which reads as idle. _Process advances them by the speed-scaled delta and then calls
 * UpdatePose. UpdatePose pushes the shader uniforms, re-aims the strike and queues a redraw.
 * Configure supplies the texture and enables processing. AttachStrike can then host the strike in
 * another control.
 */
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// Visual presentation for Security Bot 7. The artwork is a readability aid only; the enemy's state,
/// intent, health and authored mechanics are unchanged.
/// </summary>
public partial class SecurityBotVisual : EnemyAnimationVisual
{
    [Export] public float HoverPixels { get; set; } = 1.8f;
    [Export] public float LightStrength { get; set; } = 1.0f;
    [Export] public float RecoilPixels { get; set; } = 5.0f;
    [Export(PropertyHint.Range, "0.25,2,0.05")] public float AnimationSpeed { get; set; } = 1.0f;
    public float AttackSeconds => 1.30f;
    /// <summary>
    /// Given in pixel coordinates of the full source image; UpdatePose subtracts the crop origin
    /// and scales them to this control's Size.
    /// </summary>
    public Vector2[] SourcePoints { get; } = [new(508, 365)];

    Texture2D _texture;
    Rect2 _crop;
    ShaderMaterial _lights;
    SecurityBotEnergyStrike _strike;
    System.Func<Rect2> _bounds;
    float _time;

    /// <summary>
    /// Ages in seconds since each reaction began; 10 is the resting value, past every reaction
    /// window.
    /// </summary>
    float _signature = 10.0f;
    float _attack = 10.0f;
    float _hit = 10.0f;

    public override void _Ready()
    {
        base._Ready();
        // Deterministic per-instance clock offset.
        _time = (GetInstanceId() % 997) / 997f * 6.0f;
    }
    public bool ArtworkAvailable => _texture != null;
    public bool CanProject => _strike is { CanProject: true };
    public SecurityBotEnergyStrike Strike => _strike;
    public override bool SupportsSignature => ArtworkAvailable;
    public override bool SignatureActive => _signature < 2.0f;
    public override bool ReactionActive => _attack < AttackSeconds || _hit < 0.48f;
    float BurstRecoil
    {
        get
        {
            float result = 0;
            for (int i = 0; i < 3; i++)
            {
                // Three pulses begin 0.25, 0.48 and 0.71 seconds into an attack and last 0.2
                // seconds each. With RecoilPixels at 5, each pulse starts at 1.75 px and decays
                // with exp(-18·age).
                float age = _attack - 0.25f - i * 0.23f;
                if (age >= 0 && age < 0.20f) result += RecoilPixels * 0.35f * Mathf.Exp(-age * 18);
            }
            return result;
        }
    }
    /// <summary>
    /// A recent hit overrides the burst recoil on X with a damped cosine shake. On Y, the hit adds
    /// a decaying downward dip on top of the hover sine.
    /// </summary>
    Vector2 Motion => new(_hit < 0.48f ? -RecoilPixels * Mathf.Exp(-_hit * 9) * Mathf.Cos(_hit * 22) : -BurstRecoil,
        HoverPixels * Mathf.Sin(_time * 0.75f) + (_hit < 0.48f ? RecoilPixels * 0.6f * Mathf.Exp(-_hit * 8) : 0));
    float Angle => _hit < 0.48f ? -0.025f * Mathf.Exp(-_hit * 9) : 0;
    Vector2 Pivot => new(Size.X * 0.5f, Size.Y * 0.90f);

    public void Configure(Texture2D texture)
    {
        _texture = texture;
        // Without a texture the crop becomes 1×1, which keeps the later division by _crop.Size
        // nonzero.
        _crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/SecurityBotActivity.gdshader") };
        Material = _lights;
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        SetProcess(ArtworkAvailable);
    }

    public void AttachStrike(Control host, System.Func<Rect2> bounds)
    {
        // Any previous strike is freed before its replacement is created.
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = new SecurityBotEnergyStrike();
        host.AddChild(_strike);
        _strike.Configure(ArtworkAvailable);
        _bounds = bounds;
        UpdatePose();
    }

    protected override void StartSignature() { if (ArtworkAvailable) _signature = 0; }
    protected override void StopSignature() { _signature = 10; }
    protected override void StartAttack() { if (ArtworkAvailable) _attack = 0; }
    protected override void StartHit() { if (ArtworkAvailable) _hit = 0; }
    protected override void ResetReactions()
    {
        _attack = _hit = 10;
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop();
        UpdatePose();
    }

    public void ResetPreview() { StopAnimations(); UpdatePose(); }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate) return;
        // This mirrors the exported range; at speed 2, a 0.016 s frame advances every age by
        // 0.032.
        float scaled = (float)delta * Mathf.Clamp(AnimationSpeed, 0.25f, 2.0f);
        _time += scaled;
        // Capping at 10 keeps idle ages bounded instead of growing forever.
        _signature = Mathf.Min(10, _signature + scaled);
        _attack = Mathf.Min(10, _attack + scaled);
        _hit = Mathf.Min(10, _hit + scaled);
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
            // Maps from this control's canvas space into the local space of the strike's parent.
            var local = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
            var points = new Vector2[SourcePoints.Length];
            // With crop (0,0,1024,768) and Size 512×384, the point (508,365) maps to (254,182.5)
            // before Motion is added.
            for (int i = 0; i < points.Length; i++) points[i] = local * ((SourcePoints[i] - _crop.Position) * Size / _crop.Size + Motion);
            _strike.SetPose(_attack, points, _bounds());
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
        // Rotation and offset apply about a pivot at the horizontal centre and 90% of the height.
        DrawSetTransform(Pivot + Motion, Angle);
        DrawTextureRect(_texture, new Rect2(-Pivot, Size), false);
        DrawSetTransform(Vector2.Zero, 0);
        if (SignatureActive)
        {
            // Eyes are the art's authored signature origin within the original crop.
            var eye = (new Vector2(508, 365) - _crop.Position) * Size / _crop.Size + Motion;
            // The pulse rises from 0 to 1 at age 1 and returns to 0 at age 2, where
            // SignatureActive ends.
            float pulse = Mathf.Sin(_signature / 2.0f * Mathf.Pi);
            for (int i = 0; i < 4; i++)
                DrawArc(eye, 14 + 4 * pulse, _signature + i * Mathf.Pi / 2.0f,
                    _signature + i * Mathf.Pi / 2.0f + 0.9f, 10, new Color(1f, 0.35f, 0.03f, pulse), 1.5f, true);
        }
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = null;
        // Shared/static catalog materials must not retain this display's uniforms.
        Material = null;
        _lights?.Dispose();
        _lights = null;
    }
}
