/*
 * Draws a cropped portrait through a lighting shader and moves it with a sine hover, a short push
 * during attacks, and a decaying shake and tilt after hits. Signature, attack and hit timers count
 * up in speed-scaled time and rest at 10, and the shader reads them as ages. Configure sets the
 * texture and material. AttachStrike places a strike node under another control. Each UpdatePose
 * maps the strike origins through the same offset and rotation used for drawing, then passes them
 * to the strike with the attack age.
 */
using Godot;
namespace CyberHacker.UI.Combat;
/// <summary>Draws the threat-intel portrait with shader lighting, hover and recoil motion, and drives its energy strike.</summary>
public partial class ThreatIntelVisual : EnemyAnimationVisual
{
	public float AttackSeconds => 1.3f;
	[Export] public float HoverPixels { get; set; } = 1.8f;
	[Export] public float LightStrength { get; set; } = 1.0f;
	[Export] public float RecoilPixels { get; set; } = 5.0f;
	[Export(PropertyHint.Range, "0.25,2,0.05")] public float AnimationSpeed { get; set; } = 1.0f;
	// Strike origin points in source-texture pixels.
	public Vector2[] SourcePoints { get; } = { new(442, 366) };
	Texture2D _texture; Rect2 _crop; ShaderMaterial _lights;
	ThreatIntelEnergyStrike _strike; System.Func<Rect2> _bounds;
	/// <summary>
	/// A timer at 10 means idle. Signature counts as active below 2, attack below AttackSeconds,
	/// and hit below 0.48.
	/// </summary>
	float _time, _signature = 10, _attack = 10, _hit = 10;
	/// <summary>
	/// Starts the clock at (instance id mod 997) / 997 × 6, somewhere in 0–6 s, so instances hover
	/// out of phase.
	/// </summary>
	public override void _Ready() { base._Ready(); _time = (GetInstanceId() % 997UL) / 997f * 6f; }
	public bool ArtworkAvailable => _texture != null;
	public bool CanProject => _strike is { CanProject: true };
	public ThreatIntelEnergyStrike Strike => _strike;
	public override bool SupportsSignature => ArtworkAvailable;
	public override bool SignatureActive => _signature < 2f;
	public override bool ReactionActive => _attack < AttackSeconds || _hit < 0.48f;
	/// <summary>
	/// Half a sine over the attack: the push peaks at 0.24 × RecoilPixels, 1.2 px by default, at
	/// 0.65 s.
	/// </summary>
	float BurstRecoil => _attack < AttackSeconds ? RecoilPixels * 0.24f * Mathf.Sin(Mathf.Clamp(_attack / AttackSeconds, 0, 1) * Mathf.Pi) : 0;
	/// <summary>
	/// After a hit, X swings as a decaying cosine and Y sinks by a fading 0.6 × recoil. At hit age
	/// 0 with defaults, that is X −5 px and Y +3 px.
	/// </summary>
	Vector2 Motion => new((_hit < .48f ? -RecoilPixels * Mathf.Exp(-_hit * 9) * Mathf.Cos(_hit * 22) : -BurstRecoil),
		HoverPixels * Mathf.Sin(_time * .75f) + (_hit < .48f ? RecoilPixels * .6f * Mathf.Exp(-_hit * 8) : 0));
	float Angle => _hit < .48f ? -.025f * Mathf.Exp(-_hit * 9) : 0;
	/// <summary>
	/// Drawing and strike points both rotate about this bottom-centre point.
	/// </summary>
	Vector2 Pivot => new(Size.X * 0.5f, Size.Y * 0.9f);
	public void Configure(Texture2D texture)
	{
		// A null texture gets a 1×1 crop, so the division by crop size in UpdatePose never divides
		// by zero.
		_texture = texture; _crop = texture is AtlasTexture a ? a.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
		_lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/ThreatIntelActivity.gdshader") };
		Material = _lights; MouseFilter = MouseFilterEnum.Ignore; TextureFilter = TextureFilterEnum.LinearWithMipmaps; SetProcess(ArtworkAvailable);
	}
	public void AttachStrike(Control host, System.Func<Rect2> bounds)
	{
		// Frees any previous strike before creating a new one.
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
		_strike = new ThreatIntelEnergyStrike(); host.AddChild(_strike); _strike.Configure(ArtworkAvailable);
		_bounds = bounds; UpdatePose();
	}
	protected override void StartSignature() { if (ArtworkAvailable) _signature = 0; }
	protected override void StopSignature() { _signature = 10; UpdatePose(); }
	protected override void StartAttack() { if (ArtworkAvailable) _attack = 0; }
	protected override void StartHit() { if (ArtworkAvailable) _hit = 0; }
	protected override void ResetReactions() { _attack = _hit = 10; if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop(); UpdatePose(); }
	public void ResetPreview() { StopAnimations(); UpdatePose(); }
	public override void _Process(double delta)
	{
		base._Process(delta); if (!CanAnimate) return;
		float d = (float)delta * Mathf.Clamp(AnimationSpeed, .25f, 2f);
		_time += d; _signature = Mathf.Min(10, _signature + d); _attack = Mathf.Min(10, _attack + d); _hit = Mathf.Min(10, _hit + d);
		UpdatePose();
	}
	public void UpdatePose()
	{
		_lights?.SetShaderParameter("clock", _time); _lights?.SetShaderParameter("signature_age", _signature);
		_lights?.SetShaderParameter("attack_age", _attack); _lights?.SetShaderParameter("hit_age", _hit);
		_lights?.SetShaderParameter("strength", LightStrength);
		if (_strike != null && GodotObject.IsInstanceValid(_strike) && _bounds != null)
		{
			// Maps this control's coordinates into the local space of the strike's parent.
			Transform2D local = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
			Vector2[] points = new Vector2[SourcePoints.Length];
			// Moves the point from source pixels to crop-relative pixels, scales it by Size/crop
			// size, makes it pivot-relative, then rotates and offsets it exactly as _Draw does.
			for (int i = 0; i < points.Length; i++) points[i] = local * (Pivot + Motion + ((SourcePoints[i] - _crop.Position) * Size / _crop.Size - Pivot)
				.Rotated(Angle));
			_strike.SetPose(_attack, points, _bounds());
		}
		QueueRedraw();
	}
	public override void _Draw()
	{
		if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
		// Draws the rect at −Pivot so rotation turns about the pivot. The transform is reset
		// afterwards.
		DrawSetTransform(Pivot + Motion, Angle); DrawTextureRect(_texture, new Rect2(-Pivot, Size), false); DrawSetTransform(Vector2.Zero);
	}
	public override void _ExitTree()
	{
		base._ExitTree(); if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree(); _strike = null;
		// Detaches the material before disposing of it.
		Material = null; _lights?.Dispose(); _lights = null;
	}
}
