/*
 * Draws an enemy texture through a glow shader and can drive a separate energy-strike node
 * parented under another control. Configure must run first to set the texture, crop and shader,
 * and AttachStrike supplies the strike host and bounds callback. Signature, attack and hit each
 * keep an age in seconds that a start call resets to zero. _Process advances these ages and
 * UpdatePose sends them to the shader and positions the strike.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class IpsVisual : EnemyAnimationVisual
{
	[Export] public float LightStrength { get; set; } = 1f;
	[Export] public float RecoilPixels { get; set; } = 4f;
	Texture2D _texture;
	Rect2 _crop;
	ShaderMaterial _lights;
	IpsEnergyStrike _strike;
	System.Func<Rect2> _bounds;
	float _time;
	/// <summary>
	/// Ten is the idle cap set by every reset and by the _Process clamp, and it keeps all active
	/// thresholds false.
	/// </summary>
	float _signature = 10f, _attack = 10f, _hit = 10f;

	public bool ArtworkAvailable => _texture != null;
	public IpsEnergyStrike Strike => _strike;
	public bool CanProject => _strike != null && _strike.CanProject;
	public override bool SupportsSignature => ArtworkAvailable;
	public override bool SignatureActive => _signature < 1.45f;
	public override bool ReactionActive => _attack < .85f || _hit < .36f;
	/// <summary>
	/// At _hit 0 the offset is -RecoilPixels (-4 px by default), then it decays by exp(-12t) while
	/// oscillating, and it is zero from 0.36 s, the same cutoff ReactionActive uses.
	/// </summary>
	Vector2 Motion => _hit >= .36f ? Vector2.Zero : new(-RecoilPixels * Mathf.Exp(-_hit * 12f) * Mathf.Cos(_hit * 32f), 0f);

	public void Configure(Texture2D texture)
	{
		_texture = texture;
		// A null texture yields a one-pixel crop, which avoids a zero divisor in UpdatePose.
		_crop = texture is AtlasTexture a ? a.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
		_lights = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/IpsActivity.gdshader") };
		Material = _lights;
		MouseFilter = MouseFilterEnum.Ignore;
		TextureFilter = TextureFilterEnum.LinearWithMipmaps;
		// Without artwork processing stays off, so the ages never advance.
		SetProcess(ArtworkAvailable);
	}

	public void AttachStrike(Control host, System.Func<Rect2> bounds)
	{
		// The old strike is freed before a new one replaces it.
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
		_strike = new IpsEnergyStrike();
		host.AddChild(_strike);
		_strike.Configure(ArtworkAvailable);
		_bounds = bounds;
		UpdatePose();
	}

	protected override void StartSignature() => _signature = 0f;
	protected override void StopSignature()
	{
		_signature = 10f;
		_lights?.SetShaderParameter("signature_age", _signature);
		QueueRedraw();
	}

	protected override void StartAttack()
	{
		if (ArtworkAvailable) _attack = 0f;
	}
	protected override void StartHit()
	{
		if (ArtworkAvailable) _hit = 0f;
	}
	protected override void ResetReactions()
	{
		_attack = _hit = 10f;
		_lights?.SetShaderParameter("attack_age", _attack);
		_lights?.SetShaderParameter("hit_age", _hit);
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop();
		QueueRedraw();
	}

	public override void _Process(double delta)
	{
		base._Process(delta); if (!CanAnimate || !ArtworkAvailable) return;
		float d = (float)delta;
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
		if (_strike != null && GodotObject.IsInstanceValid(_strike) && _bounds != null)
		{
			// The strike is under the host, not this control, so points are converted into the
			// host's local space.
			Transform2D local = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse()
				* GetGlobalTransformWithCanvas();
			// Maps a texture-pixel point through the crop into control size, e.g. crop
			// (0,0,868,756) and Size (434,378) give (217,189).
			Vector2 emitter = (new Vector2(434, 378) - _crop.Position) * Size / _crop.Size + Motion;
			_strike.SetPose(_attack, local * emitter, _bounds());
		}
		QueueRedraw();
	}

	public override void _Draw()
	{
		if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
		DrawSetTransform(Motion);
		DrawTextureRect(_texture, new Rect2(Vector2.Zero, Size), false);
		DrawSetTransform(Vector2.Zero);
	}

	public override void _ExitTree()
	{
		base._ExitTree();
		// This is freed explicitly because it is a child of the host, not of this node.
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
		_strike = null;
	}
}
