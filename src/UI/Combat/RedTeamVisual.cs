/*
 * Draws an enemy texture with hover, recoil and tilt motion, and drives a lights shader from
 * per-effect age timers. Each timer sits at 10 when idle. The start methods reset it to zero, and
 * _Process advances it by scaled delta, capped at 10. UpdatePose pushes the ages to the shader and
 * projects the source point into the strike's parent space for the attached RedTeamEnergyStrike.
 * It then requests a redraw. Configure must come first, because the start methods do nothing
 * without artwork.
 */
using System;
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>Applies measured animation to Red Team without changing layout.</summary>
public partial class RedTeamVisual : EnemyAnimationVisual
{
	[Export] public float HoverPixels { get; set; } = 1.8f;
	[Export] public float LightStrength { get; set; } = 1.0f;
	[Export] public float RecoilPixels { get; set; } = 5.0f;
	[Export(PropertyHint.Range, "0.25,2,0.05")] public float AnimationSpeed { get; set; } = 1;
	public float AttackSeconds => 1.3f;
	public Vector2[] SourcePoints { get; } = { new(547, 294) };
	/// <summary>
	/// Ages in seconds; each effect counts as active while its age is below its threshold: 2 for
	/// signature, AttackSeconds for attack, and .48 for hit.
	/// </summary>
	float _signature = 10, _attack = 10, _hit = 10;
	Texture2D _texture;
	Rect2 _crop;
	ShaderMaterial _lights;
	RedTeamEnergyStrike _strike;
	Func<Rect2> _bounds;
	float _time;
	/// <summary>
	/// Seeds the clock from the instance id so that separate instances hover out of phase, giving a
	/// value in [0, 6).
	/// </summary>
	public override void _Ready() { base._Ready(); _time = GetInstanceId() % 997ul / 997f * 6; }
	public bool ArtworkAvailable => _texture != null;
	public bool CanProject => _strike is { CanProject: true };
	public RedTeamEnergyStrike Strike => _strike;
	public override bool SupportsSignature => ArtworkAvailable;
	public override bool SignatureActive => _signature < 2;
	public override bool ReactionActive => _attack < AttackSeconds || _hit < .48f;
	/// <summary>
	/// Forms a sine hump over the attack, zero at its start and end; with defaults it peaks at 5 *
	/// .24 = 1.2 pixels at 0.65 seconds.
	/// </summary>
	float BurstRecoil => _attack < AttackSeconds ? RecoilPixels * .24f * Mathf.Sin(Mathf.Clamp(_attack / AttackSeconds, 0, 1) * Mathf.Pi) : 0;
	/// <summary>
	/// A hit overrides the burst: X is a damped oscillation starting at -RecoilPixels, while Y adds
	/// a push starting at 3 pixels that decays on top of the hover.
	/// </summary>
	Vector2 Motion => new(_hit < .48f ? -RecoilPixels * Mathf.Exp(-_hit * 9) * Mathf.Cos(_hit * 22) : -BurstRecoil, HoverPixels * Mathf.Sin(_time * .75f) + (_hit < .48f ? RecoilPixels * .6f * Mathf.Exp(-_hit * 8) : 0));
	float Angle => _hit < .48f ? -.025f * Mathf.Exp(-_hit * 9) : 0;
	/// <summary>
	/// Placing the pivot near the bottom centre makes the tilt swing around the base.
	/// </summary>
	Vector2 Pivot => new(Size.X * .5f, Size.Y * .9f);
	public void Configure(Texture2D texture)
	{
		_texture = texture;
		// The crop rectangle maps SourcePoints from texture pixels; a null texture falls back to a
		// 1x1 size, so later divisions by _crop.Size stay nonzero.
		_crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
		_lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/RedTeamActivity.gdshader") };
		Material = _lights; MouseFilter = MouseFilterEnum.Ignore; TextureFilter = TextureFilterEnum.LinearWithMipmaps;
		SetProcess(ArtworkAvailable);
	}
	public void AttachStrike(Control host, Func<Rect2> bounds)
	{
		// Frees any previous strike before a new one is created.
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
		_strike = new RedTeamEnergyStrike(); host.AddChild(_strike); _strike.Configure(ArtworkAvailable);
		_bounds = bounds; UpdatePose();
	}
	protected override void StartSignature() { if (ArtworkAvailable) _signature = 0; }
	protected override void StopSignature()
	{
		_signature = 10; UpdatePose();
	}
	protected override void StartAttack() { if (ArtworkAvailable) _attack = 0; }
	protected override void StartHit() { if (ArtworkAvailable) _hit = 0; }
	protected override void ResetReactions()
	{
		_attack = _hit = 10;
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop();
		UpdatePose();
	}
	public void ResetPreview()
	{
		StopAnimations(); UpdatePose();
	}
	public override void _Process(double delta)
	{
		base._Process(delta); if (!CanAnimate) return;
		float step = (float)delta * Mathf.Clamp(AnimationSpeed, .25f, 2); _time += step;
		_signature = Mathf.Min(10, _signature + step); _attack = Mathf.Min(10, _attack + step); _hit = Mathf.Min(10, _hit + step);
		UpdatePose();
	}
	public void UpdatePose()
	{
		_lights?.SetShaderParameter("clock", _time); _lights?.SetShaderParameter("signature_age", _signature);
		_lights?.SetShaderParameter("attack_age", _attack); _lights?.SetShaderParameter("hit_age", _hit);
		_lights?.SetShaderParameter("strength", LightStrength);
		if (_strike != null && GodotObject.IsInstanceValid(_strike) && _bounds != null)
		{
			// Converts this control's local coordinates into the local space of the strike's
			// parent.
			var map = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
			var projected = new Vector2[SourcePoints.Length];
			for (var i = 0; i < projected.Length; i++)
				projected[i] = map * (Pivot + Motion + ((SourcePoints[i] - _crop.Position) * Size / _crop.Size - Pivot).Rotated(Angle));
			_strike.SetPose(_attack, projected, _bounds());
		}
		QueueRedraw();
	}
	public override void _Draw()
	{
		if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
		DrawSetTransform(Pivot + Motion, Angle); DrawTextureRect(_texture, new Rect2(-Pivot, Size), false); DrawSetTransform(Vector2.Zero);
		// The spark origin applies Motion but not the rotation.
		var p = (SourcePoints[0] - _crop.Position) * Size / _crop.Size + Motion;
		// Draws five rays during the first quarter second, with alpha rising and falling along a
		// sine.
		if (_attack < .25f) for (var i = 0; i < 5; i++)
		{
			var direction = Vector2.FromAngle(i * 1.256f + _attack * 9); DrawLine(p + direction * 4, p + direction * (7 + Mathf.Sin(_attack * 71 + i) * 2), new Color(1, .75f, .6f, Mathf.Sin(_attack / .25f * Mathf.Pi)));
		}
		if (SignatureActive)
		{
			// fade peaks at age 1, so the four squares close from radius 10 to 3 and then spread
			// out again.
			var fade = Mathf.Sin(_signature / 2 * Mathf.Pi);
			for (var i = 0; i < 4; i++)
			{
				var angle = i * Mathf.Pi / 2 + _signature * 4;
				DrawRect(new Rect2(p + Vector2.FromAngle(angle) * (10 - 7 * fade) - Vector2.One, Vector2.One * 2), new Color(1, .1f, .05f, fade), false);
			}
		}
	}
	public override void _ExitTree()
	{
		base._ExitTree(); if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree(); _strike = null;
		Material = null;
		_lights?.Dispose();
		_lights = null;
	}
}
