/*
 * Draws the Firewall artwork stretched over the control and drives a shader from a running clock
 * and three age timers for signature, attack and hit. Configure must run first to set the texture,
 * crop and material, and AttachSurge then places a FirewallSurge under a separate host. While
 * processing is on, _Process advances the ages and UpdatePose pushes them, with the tuning values,
 * to the shader and moves the surge. Start methods zero an age, and stop or reset methods park it
 * at 10.
 */
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// The Firewall's active state: its artwork lit by a shader that follows the
/// signature, attack and hit timers, plus an attached surge projection.
/// </summary>
public partial class ActiveFirewallVisual : EnemyAnimationVisual
{
    [Export] public float LightStrength { get; set; } = 1f;
    [Export(PropertyHint.Range, "0,1.5,0.05")] public float IdleIntensity { get; set; } = 1f;
    [Export(PropertyHint.Range, "1,2,0.05")] public float SignatureBoost { get; set; } = 1.25f;
    [Export(PropertyHint.Range, "1,2,0.05")] public float ImpactBoost { get; set; } = 1.3f;
    private Texture2D _texture;
    private Rect2 _crop;
    private ShaderMaterial _lights;
    private FirewallSurge _surge;
    private System.Func<Rect2> _bounds;
    private float _time;
    /// <summary>
    /// Ages start at 10, past every threshold in the Active properties, so no effect plays until a
    /// Start method zeroes one.
    /// </summary>
    private float _signature = 10f;
    private float _attack = 10f;
    private float _hit = 10f;

    public bool ArtworkAvailable => _texture != null;
    public bool CanProject => _surge != null && _surge.CanProject;
    public FirewallSurge Surge => _surge;
    public override bool SupportsSignature => ArtworkAvailable;
    public override bool SignatureActive => _signature < 1.8f;
    /// <summary>
    /// An attack reads as active for about 1.05 seconds after StartAttack, a hit for about 0.42
    /// seconds.
    /// </summary>
    public override bool ReactionActive => _attack < 1.05f || _hit < 0.42f;

    public void Configure(Texture2D texture)
    {
        _texture = texture;
        // The crop is the atlas region or the whole texture, and a null texture gives a 1x1 rect,
        // so the division in UpdatePose never divides by zero.
        _crop = texture is AtlasTexture crop ? crop.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/ActiveFirewallActivity.gdshader") };
        Material = _lights;
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Nearest;
        // Without artwork, per-frame processing stays off.
        SetProcess(ArtworkAvailable);
    }

    public void AttachSurge(Control host, System.Func<Rect2> bounds)
    {
        // A second attach frees the previous surge before creating its replacement.
        if (_surge != null && GodotObject.IsInstanceValid(_surge)) _surge.QueueFree();
        _surge = new FirewallSurge();
        host.AddChild(_surge);
        _surge.Configure(ArtworkAvailable);
        _bounds = bounds;
        UpdatePose();
    }


    protected override void StartSignature()
    {
        _signature = 0f;
    }

    protected override void StopSignature()
    {
        _signature = 10f;
        _lights?.SetShaderParameter("signature_age", 10f);
        QueueRedraw();
    }

    protected override void StartAttack()
    {
        if (!ArtworkAvailable) return;
        _attack = 0f;
    }

    protected override void StartHit()
    {
        if (!ArtworkAvailable) return;
        _hit = 0f;
    }

    protected override void ResetReactions()
    {
        _attack = _hit = 10f;
        _lights?.SetShaderParameter("attack_age", 10f);
        _lights?.SetShaderParameter("hit_age", 10f);
        if (_surge != null && GodotObject.IsInstanceValid(_surge)) _surge.Stop();
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate || !ArtworkAvailable) return;
        var elapsed = (float)delta;
        _time += elapsed;
        // Each age is capped at 10, the same value the stop and reset methods write.
        _attack = Mathf.Min(10f, _attack + elapsed);
        _hit = Mathf.Min(10f, _hit + elapsed);
        _signature = Mathf.Min(10f, _signature + elapsed);
        UpdatePose();
    }

    public void UpdatePose()
    {
        _lights?.SetShaderParameter("clock", _time);
        _lights?.SetShaderParameter("signature_age", _signature);
        _lights?.SetShaderParameter("attack_age", _attack);
        _lights?.SetShaderParameter("hit_age", _hit);
        _lights?.SetShaderParameter("strength", LightStrength);
        _lights?.SetShaderParameter("idle_intensity", IdleIntensity);
        _lights?.SetShaderParameter("signature_boost", SignatureBoost);
        _lights?.SetShaderParameter("impact_boost", ImpactBoost);
        if (_surge != null && GodotObject.IsInstanceValid(_surge) && _bounds != null)
        {
            const float SoftwareImageY = 375f;
            // Maps a fixed source-image point into this control by subtracting the crop origin and
            // scaling by Size over crop size. For example, an 800x600 crop at the origin shown at
            // 400x300 gives (202, 187.5).
            var displayPosition = (new Vector2(404f, SoftwareImageY) - _crop.Position) * Size / _crop.Size;
            // The surge lives under another parent, so the point is carried through canvas
            // transforms into that parent's space.
            var localToSurge = _surge.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
            _surge.SetPose(_attack, localToSurge * displayPosition, _bounds());
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
        DrawTextureRect(_texture, new Rect2(Vector2.Zero, Size), false);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // The surge belongs to another parent and would outlive this node, so it is freed here.
        if (_surge != null && GodotObject.IsInstanceValid(_surge)) _surge.QueueFree();
        _surge = null;
    }
}
