/*
 * Draws an enemy portrait whose hover, recoil and shutdown sink come from a set of age timers, and
 * feeds the same ages to an activity shader and an attached energy strike. Start methods set an
 * age to zero, _Process advances every age by speed-scaled delta up to 10, and UpdatePose pushes
 * shader parameters, maps the strike source points into the strike host's space and queues a
 * redraw. A death age of -1 means alive; PlayShutdown sets it to 0 and it counts up to
 * DeathSeconds, finishing the task handed out by PlayDeathAsync.
 */
using Godot;
using System;
using System.Threading.Tasks;

namespace CyberHacker.UI.Combat;

public partial class SecurityArchitectVisual : EnemyAnimationVisual, IEnemyDeathVisual
{
    /// <summary>
    /// Source points are in texture pixels; UpdatePose subtracts the crop origin and rescales them
    /// to the control size.
    /// </summary>
    public Vector2[] SourcePoints { get; } = { new(147, 206), new(419, 111), new(614, 283), new(135, 475), new(470, 565) };
    [Export] public float HoverPixels { get; set; } = 1.8f;
    [Export] public float LightStrength { get; set; } = 1f;
    [Export] public float RecoilPixels { get; set; } = 5f;
    [Export(PropertyHint.Range, "0.25,2,0.05")] public float AnimationSpeed { get; set; } = 1f;
    public float AttackSeconds => 1.8f; public float DeathSeconds => 2.0f;
    Texture2D _texture; Rect2 _crop; ShaderMaterial _lights; SecurityArchitectEnergyStrike _strike;
    /// <summary>
    /// An age of 10 means idle, and _death of -1 means not dying.
    /// </summary>
    Func<Rect2> _bounds; float _signature = 10f, _attack = 10f, _hit = 10f, _death = -1f, _time;
    TaskCompletionSource _shutdown;

    /// <summary>
    /// Seeds the hover clock from the instance id into the range 0 to under 6, so several copies do
    /// not bob in step.
    /// </summary>
    public override void _Ready() { base._Ready(); _time = (GetInstanceId() % 997) / 997f * 6f; }
    public bool ArtworkAvailable => _texture != null; public bool HasDeathArtwork => ArtworkAvailable;
    public bool ShutdownComplete => _death >= DeathSeconds;
    public bool CanProject => _strike is { CanProject: true }; public SecurityArchitectEnergyStrike Strike => _strike;
    public override bool SupportsSignature => ArtworkAvailable;
    public override bool SignatureActive => _signature < 2f && _death < 0f;
    public override bool ReactionActive => _attack < AttackSeconds || _hit < .48f || _death >= 0f;
    /// <summary>
    /// At hit age 0 the recoil gives x = -RecoilPixels (-5 by default) and an extra 0.6 * 5 = 3 px
    /// drop, both decaying exponentially until the 0.48 s window ends.
    /// </summary>
    Vector2 Motion => _death >= 0f ? DeathMotion() : new(_hit < .48f ? -RecoilPixels * Mathf.Exp(-_hit * 9) * Mathf.Cos(_hit * 22) : 0,
        HoverPixels * Mathf.Sin(_time * .75f) + (_hit < .48f ? RecoilPixels * .6f * Mathf.Exp(-_hit * 8) : 0));
    float Angle => _death >= 0f ? DeathAngle() : _hit < .48f ? -0.025f * Mathf.Exp(-_hit * 9) : 0;
    Vector2 Pivot => new(Size.X * .5f, Size.Y * .9f);
    /// <summary>
    /// Sinks by up to 3 px, eased from 0.6 s to DeathSeconds.
    /// </summary>
    Vector2 DeathMotion() => new(0, 3 * Mathf.SmoothStep(.6f, DeathSeconds, _death));
    float DeathAngle() => 0;

    public void Configure(Texture2D texture)
    {
        // A null texture gets a 1x1 crop rather than a zero size, which UpdatePose divides by.
        _texture = texture; _crop = texture is AtlasTexture a ? a.Region : new(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
        _lights = new() { Shader = GD.Load<Shader>("res://Assets/Shaders/SecurityArchitectActivity.gdshader") };
        Material = _lights; MouseFilter = MouseFilterEnum.Ignore; TextureFilter = TextureFilterEnum.LinearWithMipmaps; SetProcess(ArtworkAvailable);
    }
    public void AttachStrike(Control host, Func<Rect2> bounds)
    {
        // Keeps one strike at a time by freeing the previous one before a new one joins the host.
        if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
        _strike = new(); host.AddChild(_strike); _strike.Configure(ArtworkAvailable); _bounds = bounds; UpdatePose();
    }
    protected override void StartSignature() { if (_death < 0) _signature = 0; }
    protected override void StopSignature() => _signature = 10;
    protected override void StartAttack() { if (_death < 0 && ArtworkAvailable) _attack = 0; }
    protected override void StartHit() { if (_death < 0 && ArtworkAvailable) _hit = 0; }
    protected override void ResetReactions() { _attack = _hit = 10; if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop(); UpdatePose(); }
    public void PlayShutdown() { if (_death >= 0) return; StopAnimations(); _death = 0; UpdatePose(); }
    public Task PlayDeathAsync()
    {
        if (!ArtworkAvailable || !IsInsideTree()) return Task.CompletedTask;
        // Repeated calls share one task, and continuations run asynchronously so awaiting code
        // does not resume inside _Process or _ExitTree.
        _shutdown ??= new(TaskCreationOptions.RunContinuationsAsynchronously); PlayShutdown();
        if (ShutdownComplete) _shutdown.TrySetResult();
        return _shutdown.Task;
    }
    public void ResetPreview() { _shutdown?.TrySetResult(); _shutdown = null; _death = -1; StopAnimations(); UpdatePose(); }

    public override void _Process(double delta)
    {
        base._Process(delta);
        // While alive the base CanAnimate gate applies; while dying, only leaving the tree, being
        // hidden or pending deletion pause the countdown.
        if (_death < 0 ? !CanAnimate : !IsInsideTree() || !IsVisibleInTree() || IsQueuedForDeletion()) return;
        float scaled = (float)delta * Mathf.Clamp(AnimationSpeed, .25f, 2f);
        // The hover clock freezes once death starts.
        if (_death >= 0) _death = Mathf.Min(DeathSeconds, _death + scaled); else _time += scaled;
        _signature = Mathf.Min(10, _signature + scaled); _attack = Mathf.Min(10, _attack + scaled); _hit = Mathf.Min(10, _hit + scaled);
        UpdatePose(); if (ShutdownComplete) _shutdown?.TrySetResult();
    }
    public void UpdatePose()
    {
        _lights?.SetShaderParameter("clock", _time); _lights?.SetShaderParameter("signature_age", _signature); _lights?.SetShaderParameter("attack_age", _attack);
        _lights?.SetShaderParameter("hit_age", _hit); _lights?.SetShaderParameter("death_age", _death); _lights?.SetShaderParameter("strength", LightStrength);
        if (_strike != null && GodotObject.IsInstanceValid(_strike) && _bounds != null)
        {
            // Maps this control's local space into the strike parent's local space.
            var toStrikeParent = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
            var points = new Vector2[SourcePoints.Length];
            for (int i = 0; i < points.Length; i++) points[i] = toStrikeParent * ((SourcePoints[i] - _crop.Position) * Size / _crop.Size + Motion);
            // During death the strike receives age 10, so it stays idle.
            _strike.SetPose(_death < 0 ? _attack : 10, points, _bounds());
        }
        QueueRedraw();
    }
    public override void _Draw()
    {
        if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
        // Drawing at -Pivot under a transform placed at Pivot makes Angle rotate around the lower
        // centre; the transform is reset afterwards.
        DrawSetTransform(Pivot + Motion, Angle, null); DrawTextureRect(_texture, new Rect2(-Pivot, Size), false); DrawSetTransform(Vector2.Zero, 0, null);
    }
    /// <summary>
    /// Releases any death awaiter before freeing the strike and disposing the shader material.
    /// </summary>
    public override void _ExitTree() { base._ExitTree(); _shutdown?.TrySetResult(); if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree(); _strike = null; Material = null; _lights?.Dispose(); _lights = null; }
}
