/*
 * Draws one enemy texture with a hover, recoil and tilt pose, feeds animation ages to an activity
 * shader, and maps a source point into the coordinates of a separate strike node so the strike
 * lines up with the drawn artwork. Configure must run first to set the texture, the crop and the
 * material. AttachStrike then places the strike under a host and supplies its bounds. Each frame,
 * _Process advances the ages and UpdatePose pushes them to the shader and the strike before
 * redrawing.
 */
namespace CyberHacker.UI.Combat;

using Godot;
using System;

public partial class IdsVisual : EnemyAnimationVisual
{
	/// <summary>
	/// Given in the texture's source pixel space, so for an atlas texture these are atlas
	/// coordinates.
	/// </summary>
	public Vector2[] SourcePoints { get; } = { new(464, 400) };

	[Export] public float HoverPixels { get; set; } = 1.8f;
	[Export] public float LightStrength { get; set; } = 1f;
	[Export] public float RecoilPixels { get; set; } = 5f;
	[Export(PropertyHint.Range, "0.25,2,0.05")] public float AnimationSpeed { get; set; } = 1f;
	public float AttackSeconds => 1.3f;

	private Texture2D _texture;
	private Rect2 _crop;
	private ShaderMaterial _lights;
	private IdsEnergyStrike _strike;
	private Func<Rect2> _bounds;
	/// <summary>
	/// Ages count up from 0 when an effect starts and cap at 10, which reads as idle against the 2,
	/// AttackSeconds and .48 cut-offs.
	/// </summary>
	private float _time, _signature = 10f, _attack = 10f, _hit = 10f;

	public override void _Ready()
	{
		base._Ready();
		// Spreads the hover phase over [0, 6) per instance, so several visuals do not bob in step.
		_time = GetInstanceId() % 997UL / 997f * 6f;
	}

	public void Configure(Texture2D texture)
	{
		_texture = texture;
		// A null texture gets a 1x1 crop, which keeps the divide by _crop.Size in UpdatePose
		// finite.
		_crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
		_lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/IdsActivity.gdshader") };
		Material = _lights;
		MouseFilter = MouseFilterEnum.Ignore;
		TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps;
		SetProcess(ArtworkAvailable);
	}

	public bool ArtworkAvailable => _texture != null;
	public bool CanProject => _strike != null && _strike.CanProject;
	public IdsEnergyStrike Strike => _strike;
	public override bool SupportsSignature => ArtworkAvailable;
	public override bool SignatureActive => _signature < 2f;
	public override bool ReactionActive => _attack < AttackSeconds || _hit < .48f;
	/// <summary>
	/// Half-sine over the attack: with defaults it peaks at 5*.24 = 1.2 px, 0.65 s into the 1.3 s
	/// attack.
	/// </summary>
	private float BurstRecoil => _attack < AttackSeconds
		? RecoilPixels * .24f * Mathf.Sin(Mathf.Clamp(_attack / AttackSeconds, 0, 1) * Mathf.Pi)
		: 0;
	// Hit recoil is backward (−x); hover offset is sine-driven invariantly.
	private Vector2 Motion => new(_hit < .48f ? -RecoilPixels * Mathf.Exp(-_hit * 9) * Mathf.Cos(_hit * 22) : -BurstRecoil,
		HoverPixels * Mathf.Sin(_time * .75f) + (_hit < .48f ? RecoilPixels * .6f * Mathf.Exp(-_hit * 8) : 0));
	private float Angle => _hit < .48f ? -.025f * Mathf.Exp(-_hit * 9) : 0;
	private Vector2 Pivot => new(Size.X * .5f, Size.Y * .9f);

	public void AttachStrike(Control host, Func<Rect2> bounds)
	{
		// Only one strike exists at a time, so the old one is freed before it is replaced.
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
		_strike = new();
		host.AddChild(_strike);
		_strike.Configure(ArtworkAvailable);
		_bounds = bounds;
		UpdatePose();
	}

	protected override void StartSignature()
	{
		if (ArtworkAvailable) _signature = 0;
	}

	protected override void StopSignature()
	{
		_signature = 10f;
		UpdatePose();
	}

	protected override void StartAttack()
	{
		if (ArtworkAvailable) _attack = 0;
	}

	protected override void StartHit()
	{
		if (ArtworkAvailable) _hit = 0;
	}

	protected override void ResetReactions()
	{
		_attack = _hit = 10f;
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop();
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
		// Repeats the export range, so values set from code cannot go outside 0.25–2.
		float scaled = (float)delta * Mathf.Clamp(AnimationSpeed, .25f, 2f);
		_time += scaled;
		_signature = Mathf.Min(10f, _signature + scaled);
		_attack = Mathf.Min(10f, _attack + scaled);
		_hit = Mathf.Min(10f, _hit + scaled);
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
			var host = _strike.GetParent<Control>();
			// Converts this control's local space into the host's local space through their canvas
			// transforms.
			var hostFromLocal = host.GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
			var mapped = new Vector2[SourcePoints.Length];
			for (int i = 0; i < mapped.Length; i++)
				mapped[i] = hostFromLocal * (Pivot + Motion + ((SourcePoints[i] - _crop.Position) * Size / _crop.Size - Pivot).Rotated(Angle));
			_strike.SetPose(_attack, mapped, _bounds());
		}
		QueueRedraw();
	}

	public override void _Draw()
	{
		if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
		// Draws around Pivot so that Angle tilts the art about its lower middle. The transform is
		// reset afterwards.
		DrawSetTransform(Pivot + Motion, Angle);
		DrawTextureRect(_texture, new Rect2(-Pivot, Size), false);
		DrawSetTransform(Vector2.Zero, 0);
	}

	public override void _ExitTree()
	{
		base._ExitTree();
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
		_strike = null;
		// The material is detached before the shader material is disposed.
		Material = null;
		_lights?.Dispose();
		_lights = null;
	}
}
