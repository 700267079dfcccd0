/*
 * Draws an enemy texture that hovers and recoils, and drives a light shader and a separately
 * parented energy-strike node from a set of age clocks. Each clock (signature, attack, hit,
 * repair) rests at 10, meaning idle; starting a reaction sets its clock to 0. _Process advances
 * every clock by the scaled frame time, capped at 10, and UpdatePose then pushes the clocks to the
 * shader and to the strike. Configure must run before AttachStrike, because the strike is
 * configured from ArtworkAvailable.
 */
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>Static UI-only Antivirus art/geometry with caller-driven reactions.</summary>
public partial class AntivirusVisual : EnemyAnimationVisual
{
    [Export] public float AnimationSpeed { get; set; } = 1f;
    [Export] public float HoverPixels { get; set; } = 2f;
    [Export] public float LightStrength { get; set; } = 1f;
    [Export] public float RecoilPixels { get; set; } = 4f;

    Texture2D _texture;
    Rect2 _crop;
    ShaderMaterial _lights;
    AntivirusEnergyStrike _strike;
    System.Func<Rect2> _bounds;
    /// <summary>
    /// Ages are in scaled seconds; 10 lies past every activity threshold, so it marks a finished
    /// clock.
    /// </summary>
    float _time, _signature = 10, _attack = 10, _hit = 10, _repair = 10;

    public bool ArtworkAvailable => _texture != null;
    public AntivirusEnergyStrike Strike => _strike;
    public bool CanProject => _strike?.CanProject == true;

    public void Configure(Texture2D texture)
    {
        _texture = texture;
        // With no texture the crop is 1×1, so later divisions by _crop.Size never divide by zero.
        _crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/AntivirusActivity.gdshader") };
        Material = _lights;
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        // Without artwork no clock advances, because processing stays off.
        SetProcess(ArtworkAvailable);
    }
    public void AttachStrike(Control host, System.Func<Rect2> bounds)
    {
        // The strike lives under another host, so an earlier strike is freed explicitly instead of
        // with this node.
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = new AntivirusEnergyStrike(); host.AddChild(_strike); _strike.Configure(ArtworkAvailable);
        _bounds = bounds; UpdatePose();
    }
    public bool RepairActive => _repair < 1.1f;
    public void PlayRepair(Vector2[] targets)
    {
        if (!CanAnimate || !ArtworkAvailable || targets.Length == 0) return;
        // Other animations are stopped first, then only the repair clock restarts at 0.
        StopAnimations(); _repair = 0; _strike?.SetRepairTargets(targets); UpdatePose();
    }

    protected override void StartSignature() => _signature = 0f;
    protected override void StopSignature()
    {
        // The shader is updated at once because _Process may not be running to push the new age.
        _signature = 10; _lights?.SetShaderParameter("signature_age", 10f); QueueRedraw();
    }
    protected override void StartAttack() { if (ArtworkAvailable) _attack = 0f; }
    protected override void StartHit() { if (ArtworkAvailable) _hit = 0f; }
    protected override void ResetReactions()
    {
        _attack = _hit = _repair = 10f;
        _lights?.SetShaderParameter("repair_age", 10f);
        _lights?.SetShaderParameter("attack_age", 10f);
        _lights?.SetShaderParameter("hit_age", 10f);
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop();
        QueueRedraw();
    }
    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate || !ArtworkAvailable) return;
        // The speed is clamped to 0.25–3; for example, a 0.016 s frame at speed 5 advances the
        // clocks by 0.016 × 3 = 0.048.
        var step = (float)delta * Mathf.Clamp(AnimationSpeed, .25f, 3f);
        _time += step;
        _signature = Mathf.Min(10, _signature + step); _attack = Mathf.Min(10, _attack + step);
        _hit = Mathf.Min(10, _hit + step); _repair = Mathf.Min(10, _repair + step); UpdatePose();
    }
    /// <summary>
    /// At _hit = 0 the x offset is −RecoilPixels (−4 by default), and it decays as a damped cosine
    /// until 0.36; y is a sum of two sines.
    /// </summary>
    Vector2 Motion => new(_hit < .36f
        ? -RecoilPixels * Mathf.Exp(-_hit * 12f) * Mathf.Cos(_hit * 32f) : 0,
        HoverPixels * Mathf.Sin(_time * .85f) + .4f * Mathf.Sin(_time * 1.7f));
    public override bool SignatureActive => _signature < 1.8f;
    public override bool ReactionActive => _attack < 1.2f || _hit < .36f || _repair < 1.1f;
    public override bool SupportsSignature => ArtworkAvailable;
    public void UpdatePose()
    {
        _lights?.SetShaderParameter("clock", _time);
        _lights?.SetShaderParameter("signature_age", _signature);
        _lights?.SetShaderParameter("attack_age", _attack);
        _lights?.SetShaderParameter("hit_age", _hit);
        _lights?.SetShaderParameter("strength", LightStrength);
        _lights?.SetShaderParameter("repair_age", _repair);
        if (_strike != null && GodotObject.IsInstanceValid(_strike) && _bounds != null)
        {
            var lanterns = new Vector2[] { new(224f, 697f), new(368f, 750f), new(421f, 747f),
                new(577f, 667f), new(454f, 377f) };
            var to = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse()
                * GetGlobalTransformWithCanvas();
            var world = new Vector2[lanterns.Length];
            // Texture pixels map to local space by removing the crop origin and scaling by
            // Size/_crop.Size; for example, crop (0,0,1000,1000) with Size 200 maps (500,500) to
            // (100,100). Motion is then added, and the combined transform converts the result into
            // the strike parent's coordinates.
            for (var i = 0; i < lanterns.Length; i++) world[i] = to
                * ((lanterns[i] - _crop.Position) * Size / _crop.Size + Motion);
            _strike.SetPose(_attack, _repair, world, _bounds());
        }
        QueueRedraw();
    }
    public override void _Draw()
    {
        if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
        // The offset is reset after drawing so later draw calls are not shifted.
        DrawSetTransform(Motion);
        DrawTextureRect(_texture, new Rect2(Vector2.Zero, Size), false);
        DrawSetTransform(Vector2.Zero);
    }
    public override void _ExitTree()
    {
        base._ExitTree();
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = null;
    }
}
