/*
 * Animates an enemy sprite and its energy-strike overlay. Configure supplies the texture, the
 * activity shader and the crop; it should run before AttachStrike, which passes ArtworkAvailable
 * to the strike. Each frame, _Process advances the clock, the radar angle and three age timers
 * (signature, attack, hit), and UpdatePose pushes them to the shader and repositions the strike.
 * Each timer restarts at 0 and is clamped at 10, which means idle. The same timers drive the hover
 * and recoil offset used by _Draw and by the muzzle position.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class PortScannerVisual : EnemyAnimationVisual {
	[Export] public float HoverPixels { get; set; } = 1.8f;
	[Export] public float SweepRadiansPerSecond { get; set; } = 1.1f;
	[Export] public float LightStrength { get; set; } = 1f;
	[Export] public float RecoilPixels { get; set; } = 4f;
	public bool ArtworkAvailable => _texture != null;
	public PortScannerEnergyStrike Strike => _strike;
	public bool CanProject => _strike?.CanProject == true;
	public override bool SupportsSignature => ArtworkAvailable;
	/// <summary>
	/// Ages are in seconds: the signature lasts 1.8 s, an attack 1.3 s and a hit 0.36 s.
	/// </summary>
	public override bool SignatureActive => _signature < 1.8f;
	public override bool ReactionActive => _attack < 1.3f || _hit < 0.36f;
	/// <summary>
	/// At _hit = 0 the offset is (-RecoilPixels, hover + 2), i.e. (-4, hover + 2) with defaults,
	/// then decays as a damped oscillation until 0.36 s.
	/// </summary>
	private Vector2 Motion => new(_hit < 0.36f ? -RecoilPixels * Mathf.Exp(-_hit * 12f) * Mathf.Cos(_hit * 32f) : 0f,
		HoverPixels * Mathf.Sin(_time * 0.8f) + (_hit < 0.36f ? Mathf.Exp(-_hit * 12f) * 2f : 0f));
	private Texture2D _texture;
	private Rect2 _crop;
	private ShaderMaterial _lights;
	private PortScannerEnergyStrike _strike;
	private System.Func<Rect2> _bounds;
	/// <summary>
	/// Timers start at 10 so no effect plays until a Start method resets one to 0.
	/// </summary>
	private float _radarAngle, _time, _signature = 10f, _attack = 10f, _hit = 10f;
	public void Configure(Texture2D texture) {
		_texture = texture;
		// The fallback size of One keeps the later divide by _crop.Size away from zero when there
		// is no texture.
		_crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
		_lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/PortScannerActivity.gdshader") };
		Material = _lights;
		MouseFilter = MouseFilterEnum.Ignore;
		TextureFilter = TextureFilterEnum.LinearWithMipmaps;
		SetProcess(ArtworkAvailable);
	}
	public void AttachStrike(Control host, System.Func<Rect2> bounds) {
		// Only one strike exists at a time; a previous one is freed before replacement.
		if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
		_strike = new PortScannerEnergyStrike();
		host.AddChild(_strike);
		_strike.Configure(ArtworkAvailable);
		_bounds = bounds;
		UpdatePose();
	}
	protected override void StartSignature() => _signature = 0f;
	protected override void StopSignature() { _signature = 10f; _lights?.SetShaderParameter("signature_age", 10f); QueueRedraw(); }
	protected override void StartAttack() { if (ArtworkAvailable) _attack = 0f; }
	protected override void StartHit() { if (ArtworkAvailable) _hit = 0f; }
	protected override void ResetReactions() {
		_attack = _hit = 10f;
		_lights?.SetShaderParameter("attack_age", 10f);
		_lights?.SetShaderParameter("hit_age", 10f);
		if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.Stop();
		QueueRedraw();
	}
	public override void _Process(double delta) {
		base._Process(delta);
		if (!CanAnimate || !ArtworkAvailable) return;
		float elapsed = (float)delta;
		_time += elapsed;
		// Sweep rate is 1.1 rad/s by default, 3.85 during a signature, and 0.165 during hit
		// recoil.
		_radarAngle += elapsed * SweepRadiansPerSecond * (SignatureActive ? 3.5f : 1f) * (_hit < 0.36f ? 0.15f : 1f);
		_signature = Mathf.Min(10f, _signature + elapsed);
		_attack = Mathf.Min(10f, _attack + elapsed);
		_hit = Mathf.Min(10f, _hit + elapsed);
		UpdatePose();
	}
	public void UpdatePose() {
		_lights?.SetShaderParameter("clock", _time);
		_lights?.SetShaderParameter("radar_angle", _radarAngle);
		_lights?.SetShaderParameter("signature_age", _signature);
		_lights?.SetShaderParameter("attack_age", _attack);
		_lights?.SetShaderParameter("hit_age", _hit);
		_lights?.SetShaderParameter("strength", LightStrength);
		if (_strike is not null && GodotObject.IsInstanceValid(_strike) && _bounds is not null) {
			// Maps this control's local space into the coordinate space of the strike's parent.
			Transform2D toOverlay = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
			// The muzzle is fixed in source-texture pixels and scaled from crop size to control
			// size; with a zero crop origin and Size equal to the crop size, it lands at (466,
			// 458) plus Motion.
			Vector2 muzzle = (new Vector2(466f, 458f) - _crop.Position) * Size / _crop.Size + Motion;
			_strike.SetPose(_attack, toOverlay * muzzle, _bounds());
		}
		QueueRedraw();
	}
	public override void _Draw() {
		if (_texture == null || Size.X <= 0f || Size.Y <= 0f) return;
		DrawSetTransform(Motion);
		DrawTextureRect(_texture, new Rect2(Vector2.Zero, Size), false);
		DrawSetTransform(Vector2.Zero);
	}
	public override void _ExitTree() {
		base._ExitTree();
		// The strike is parented to the host rather than to this node, so it must be freed here
		// explicitly.
		if (_strike is not null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
		_strike = null;
	}
}
