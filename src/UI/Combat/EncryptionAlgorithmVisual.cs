/*
 * Draws an enemy texture with a shader light effect, a hover and recoil motion and a spinning
 * marker, and aims a separate energy-strike node from emitter points on the artwork. Four timers
 * (clock, signature, attack, hit) advance in _Process, and UpdatePose pushes them into the shader
 * and the strike, then queues a redraw. Configure supplies the texture and shader. AttachStrike
 * creates the strike under a host control and stores a bounds callback that every later pose
 * update reads.
 */
using System;
using Godot;

namespace CyberHacker.UI.Combat;

public partial class EncryptionAlgorithmVisual : EnemyAnimationVisual
{
	[Export] public float HoverPixels { get; set; } = 1.8f;
	[Export] public float LightStrength { get; set; } = 1f;
	[Export] public float RecoilPixels { get; set; } = 5f;
	[Export(PropertyHint.Range, "0.25,2,0.05")] public float AnimationSpeed { get; set; } = 1f;
	private Texture2D _texture;
	private Rect2 _crop;
	private ShaderMaterial _lights;
	private EncryptionAlgorithmEnergyStrike _strike;
	private float _time;
	/// <summary>
	/// Ages start at 10, past every active window (2 s signature, AttackSeconds, .48 s hit), so
	/// nothing plays until a Start method resets one to 0.
	/// </summary>
	private float _signature = 10f;
	private float _attack = 10f;
	private float _hit = 10f;
	// Emitter points in source texture coordinates.
	public Vector2[] SourcePoints { get; } = [new(474f, 380f)];
	private Func<Rect2> _bounds;
	public float AttackSeconds => 1.3f;

	public override void _Ready()
	{
		base._Ready();
		// Desynchronize the looping light effects instead of pulsing every enemy in unison.
		_time = (GetInstanceId() % 997ul) / 997f * 6f;
	}

	public bool ArtworkAvailable => _texture is not null;
	public bool CanProject => _strike is { CanProject: true };
	public EncryptionAlgorithmEnergyStrike Strike => _strike;
	public override bool SupportsSignature => ArtworkAvailable;
	public override bool SignatureActive => _signature < 2f;
	public override bool ReactionActive => _attack < AttackSeconds || _hit < .48f;
	private float BurstRecoil => _attack >= AttackSeconds ? 0f
		: RecoilPixels * .24f * Mathf.Sin(Mathf.Clamp(_attack / AttackSeconds, 0f, 1f) * Mathf.Pi);
	/// <summary>
	/// For the first .48 s of a hit, x is a damped oscillation starting at -RecoilPixels and y adds
	/// a decaying push. Otherwise x follows the attack recoil, and y always carries the hover sine.
	/// </summary>
	private Vector2 Motion => new(_hit < .48f ? -RecoilPixels * Mathf.Exp(-_hit * 9f) * Mathf.Cos(_hit * 22f) : -BurstRecoil,
		HoverPixels * Mathf.Sin(_time * .75f) + (_hit < .48f ? RecoilPixels * .6f * Mathf.Exp(-_hit * 8f) : 0f));
	private float Angle => _hit < .48f ? -.025f * Mathf.Exp(-_hit * 9f) : 0f;
	private Vector2 Pivot => new(Size.X * .5f, Size.Y * .9f);

	public void Configure(Texture2D texture)
	{
		_texture = texture;
		// Non-atlas textures crop to their full size. A null texture yields a 1x1 rect, so later
		// divisions by _crop.Size are not by zero.
		_crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
		_lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/EncryptionAlgorithmActivity.gdshader") };
		Material = _lights;
		MouseFilter = MouseFilterEnum.Ignore;
		TextureFilter = TextureFilterEnum.LinearWithMipmaps;
		SetProcess(ArtworkAvailable);
	}

	public void AttachStrike(Control host, Func<Rect2> bounds)
	{
		// Frees any earlier strike so repeated calls leave only one.
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
		_strike = new EncryptionAlgorithmEnergyStrike();
		host.AddChild(_strike);
		_strike.Configure(ArtworkAvailable);
		_bounds = bounds;
		UpdatePose();
	}

	protected override void StartSignature() { if (ArtworkAvailable) _signature = 0f; }
	protected override void StopSignature() { _signature = 10f; UpdatePose(); }
	protected override void StartAttack() { if (ArtworkAvailable) _attack = 0f; }
	protected override void StartHit() { if (ArtworkAvailable) _hit = 0f; }

	protected override void ResetReactions()
	{
		_attack = _hit = 10f;
		if (_strike is { } strike && GodotObject.IsInstanceValid(strike)) strike.Stop();
		UpdatePose();
	}

	public void ResetPreview()
	{
		StopAnimations();
		UpdatePose();
	}

	public override void _Process(double delta)
	{
		base._Process(delta);
		if (!CanAnimate) return;
		// Clamped to the same .25–2 range as the export hint.
		float step = (float)delta * Mathf.Clamp(AnimationSpeed, .25f, 2f);
		_time += step;
		// Ages stop at 10, the idle value, instead of growing without bound.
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
		if (_strike is { } strike && GodotObject.IsInstanceValid(strike) && _bounds != null)
		{
			var parent = strike.GetParent<Control>();
			// Maps this control's local space into the space of the strike's parent.
			var toHost = parent.GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
			var source = new Vector2[SourcePoints.Length];
			// Keep the emitter points pinned to the artwork as it changes size, lunges, or returns.
			for (int i = 0; i < source.Length; i++)
				source[i] = toHost * (Pivot + Motion + ((SourcePoints[i] - _crop.Position) * Size / _crop.Size - Pivot).Rotated(Angle));
			strike.SetPose(_attack, source, _bounds());
		}
		QueueRedraw();
	}

	public override void _Draw()
	{
		if (_texture == null || Size.X <= 0f || Size.Y <= 0f) return;
		DrawSetTransform(Pivot + Motion, Angle);
		DrawTextureRect(_texture, new Rect2(-Pivot, Size), false);
		DrawSetTransform(Vector2.Zero, 0f);
		if (!SignatureActive) return;
		// The marker follows Motion but not the rotation.
		var primary = (SourcePoints[0] - _crop.Position) * Size / _crop.Size + Motion;
		// The pulse rises from 0 to 1 at one second and falls back to 0 at two; it drives both
		// alpha and the orbit radius, which shrinks from 8 to 5 px.
		float pulse = Mathf.Sin(_signature / 2f * Mathf.Pi);
		for (int i = 0; i < 4; i++)
		{
			float angle = i * Mathf.Pi / 2f + _signature * 3f;
			DrawSetTransform(primary + Vector2.FromAngle(angle) * (8f - 3f * pulse), angle);
			DrawRect(new Rect2(-2, -2, 4, 4), new Color(1f, .8f, .15f, pulse), false, 1f);
		}
		DrawSetTransform(Vector2.Zero, 0f);
	}

	public override void _ExitTree()
	{
		base._ExitTree();
		// The strike lives under another host, so freeing this node would not free the strike.
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
		_strike = null;
		Material = null;
		_lights?.Dispose();
		_lights = null;
	}
}
