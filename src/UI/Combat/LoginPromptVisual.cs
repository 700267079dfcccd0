/*
 * Draws the artwork offset by a hover-and-recoil motion and feeds elapsed-time values to a
 * lighting shader each frame. Configure must run first: it sets the texture, crop region and
 * shader, and enables processing only when artwork exists. AttachWarning places a projection under
 * a separate host control, and UpdatePose then maps an anchor point from texture pixels into that
 * host's space on every frame. The timers sit at 10 when idle, and each Start method resets its
 * timer to zero.
 */
using System;
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
///  Animates the login prompt artwork through a lighting shader and keeps its
///  login-denial projection aligned with the artwork.
/// </summary>
public partial class LoginPromptVisual : EnemyAnimationVisual
{
    [Export] public float HoverPixels { get; set; } = 2.2f;
    [Export] public float LightStrength { get; set; } = 1f;
    [Export] public float RecoilPixels { get; set; } = 4f;

    private Texture2D _texture;
    private Rect2 _crop;
    private ShaderMaterial _lights;
    private LoginDenialProjection _warning;
    private Func<Rect2> _bounds;
    /// <summary>
    /// A value of 10 means idle; _Process clamps each timer there so it stops growing.
    /// </summary>
    private float _time, _signature = 10f, _attack = 10f, _hit = 10f;

    public bool ArtworkAvailable => _texture != null;
    public LoginDenialProjection Warning => _warning;
    public bool CanProject => _warning is { CanProject: true };
    public override bool SupportsSignature => ArtworkAvailable;
    public override bool SignatureActive => _signature < 2.1f;
    public override bool ReactionActive => _attack < 1.1f || _hit < .38f;
    /// <summary>
    /// While a hit is recent, x recoils by -RecoilPixels·e^(-12t)·cos(24t), which is -4 at t=0, and
    /// y dips by up to 1.2. Otherwise only the two-sine hover applies.
    /// </summary>
    private Vector2 Motion => new(_hit < .38f ? -RecoilPixels * Mathf.Exp(-_hit * 12f) * Mathf.Cos(_hit * 24f) : 0f,
        HoverPixels * Mathf.Sin(_time * .85f) + .5f * Mathf.Sin(_time * 1.73f) + (_hit < .38f ? Mathf.Exp(-_hit * 12f) * 1.2f : 0f));

    public void Configure(Texture2D texture)
    {
        _texture = texture;
        // Without a texture the crop size is (1,1), so the divide in UpdatePose never hits zero.
        _crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/LoginPromptActivity.gdshader") };
        Material = _lights;
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        SetProcess(ArtworkAvailable);
    }

    public void AttachWarning(Control host, Func<Rect2> bounds)
    {
        // The projection lives under the host rather than this node, so the old one must be freed
        // by hand.
        if (_warning != null && GodotObject.IsInstanceValid(_warning)) _warning.QueueFree();
        _warning = new LoginDenialProjection();
        host.AddChild(_warning);
        _warning.Configure(ArtworkAvailable);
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
    protected override void StartAttack() { if (ArtworkAvailable) _attack = 0f; }
    protected override void StartHit() { if (ArtworkAvailable) _hit = 0f; }
    protected override void ResetReactions()
    {
        _attack = _hit = 10f;
        _lights?.SetShaderParameter("attack_age", 10f);
        _lights?.SetShaderParameter("hit_age", 10f);
        if (_warning != null && GodotObject.IsInstanceValid(_warning)) _warning.Stop();
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate || !ArtworkAvailable) return;
        var d = (float)delta;
        _time += d;
        _signature = Mathf.Min(10f, _signature + d);
        _attack = Mathf.Min(10f, _attack + d);
        _hit = Mathf.Min(10f, _hit + d);
        UpdatePose();
    }

    public void UpdatePose()
    {
        _lights?.SetShaderParameter("clock", _time);
        _lights?.SetShaderParameter("signature_age", _signature);
        _lights?.SetShaderParameter("attack_age", _attack);
        _lights?.SetShaderParameter("hit_age", _hit);
        _lights?.SetShaderParameter("strength", LightStrength);
        if (_warning != null && GodotObject.IsInstanceValid(_warning) && _bounds != null)
        {
            var parent = _warning.GetParent<Control>();
            // This maps this control's canvas space into the local space of the projection's
            // parent.
            var transform = parent.GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
            // This scales the texture-pixel anchor from the crop to the control size. With crop
            // (0,0,800,800) and Size 400, it gives (201.5,220.5) plus Motion.
            var point = (new Vector2(403f, 441f) - _crop.Position) * Size / _crop.Size + Motion;
            _warning.SetPose(_attack, transform * point, _bounds());
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_texture == null || Size.X <= 0f || Size.Y <= 0f) return;
        // Resetting the transform after the texture draw keeps later draw calls unshifted.
        DrawSetTransform(Motion, 0f, null);
        DrawTextureRect(_texture, new Rect2(Vector2.Zero, Size), false);
        DrawSetTransform(Vector2.Zero, 0f, null);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // The projection is a child of the host, so it is not freed with this node and must be
        // released here.
        if (_warning != null && GodotObject.IsInstanceValid(_warning)) _warning.QueueFree();
        _warning = null;
    }
}
