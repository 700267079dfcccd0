/*
 * Draws one texture that hovers, recoils when hit and feeds a light shader whose clock and age
 * uniforms follow signature, attack and hit timers. Configure must run first to set the texture,
 * crop and shader; AttachStrike then places a strike layer inside a host control. Each frame
 * _Process advances the timers, capped at 10 seconds, and UpdatePose pushes them to the shader and
 * moves the strike to an anchor mapped from artwork pixels into the host's space. An age of 10
 * means idle.
 */
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>Full-body pixel artwork with controlled idle, attack, and receive-hit poses.</summary>
public partial class SocVisual : EnemyAnimationVisual
{
    [Export] public float HoverPixels { get; set; } = 1.5f;
    [Export] public float LightStrength { get; set; } = 1f;
    [Export] public float RecoilPixels { get; set; } = 4f;

    private Texture2D _texture;
    private Rect2 _crop;
    private ShaderMaterial _lights;
    private SocEnergyStrike _strike;
    private System.Func<Rect2> _bounds;
    private float _time;
    /// <summary>
    /// Ages in seconds since each effect began; 10 is the resting value, past every active window
    /// (1.8, 1.15 and 0.36).
    /// </summary>
    private float _signature = 10f;
    private float _attack = 10f;
    private float _hit = 10f;

    public override void _Ready()
    {
        base._Ready();
        // Seeds the clock from the instance id so several instances hover out of step; the id
        // modulo 997 gives a phase from 0 to about 4.2 seconds.
        _time = (GetInstanceId() % 997UL) / 997f * 4.2f;
    }

    public bool ArtworkAvailable => _texture != null;
    public SocEnergyStrike Strike => _strike;
    public bool CanProject => _strike?.CanProject == true;
    public override bool SupportsSignature => ArtworkAvailable;
    public override bool SignatureActive => _signature < 1.8f;
    public override bool ReactionActive => _attack < 1.15f || _hit < 0.36f;

    /// <summary>
    /// During the first 0.36 s of a hit, a damped sideways shake and a decaying downward push are
    /// added to the hover; at _hit 0 with defaults the offset is (-4, 2 + 1.5·sin).
    /// </summary>
    private Vector2 Motion => new(_hit < .36f ? -RecoilPixels * Mathf.Exp(-_hit * 12f) * Mathf.Cos(_hit * 32f) : 0f,
        HoverPixels * Mathf.Sin(_time * .6f) + (_hit < .36f ? RecoilPixels * .5f * Mathf.Exp(-_hit * 10f) : 0f));

    /// <summary>Prepares the artwork crop and the shader for living lights.</summary>
    public void Configure(Texture2D texture)
    {
        _texture = texture;
        // An atlas texture is cropped to its region; otherwise the whole texture is used, or a 1x1
        // size when there is none, so the later division by _crop.Size never divides by zero.
        _crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/SocActivity.gdshader") };
        Material = _lights;
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        SetProcess(ArtworkAvailable);
    }

    /// <summary>Adds the projection layer to the host control.</summary>
    public void AttachStrike(Control host, System.Func<Rect2> bounds)
    {
        // A repeat attach frees the earlier strike, so the host holds only one.
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = new SocEnergyStrike();
        host.AddChild(_strike);
        _strike.Configure(ArtworkAvailable);
        _bounds = bounds;
        UpdatePose();
    }

    protected override void StartSignature() => _signature = 0f;

    protected override void StopSignature()
    {
        _signature = 10f;
        _lights?.SetShaderParameter("signature_age", 10f);
        QueueRedraw();
    }

    /// <summary>
    /// Without artwork the attack and hit timers stay at rest.
    /// </summary>
    protected override void StartAttack() { if (ArtworkAvailable) _attack = 0f; }
    protected override void StartHit() { if (ArtworkAvailable) _hit = 0f; }

    protected override void ResetReactions()
    {
        // Timers and shader ages are reset directly, because _Process may not be running to push
        // them.
        _attack = _hit = 10f;
        _lights?.SetShaderParameter("attack_age", 10f);
        _lights?.SetShaderParameter("hit_age", 10f);
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop();
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate || !ArtworkAvailable) return;
        var elapsed = (float)delta;
        _time += elapsed;
        _signature = Mathf.Min(10f, _signature + elapsed);
        _attack = Mathf.Min(10f, _attack + elapsed);
        _hit = Mathf.Min(10f, _hit + elapsed);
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
            // Maps this control's canvas space into the local space of the strike's parent.
            var toStrikeParent = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
            // The anchor is a fixed artwork pixel, shifted by the crop origin, scaled from crop
            // size to Size, plus Motion; a crop of (0,0,830,888) drawn at 415x444 puts it at
            // (207.5, 222).
            _strike.SetPose(_attack, toStrikeParent * ((new Vector2(415f, 444f) - _crop.Position) * Size / _crop.Size + Motion), _bounds());
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
        // Shifts only the texture by Motion, then restores the transform for any later drawing.
        DrawSetTransform(Motion);
        DrawTextureRect(_texture, new Rect2(Vector2.Zero, Size), false);
        DrawSetTransform(Vector2.Zero);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // The strike is a child of the host, not of this node, so it must be freed here.
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = null;
    }
}
