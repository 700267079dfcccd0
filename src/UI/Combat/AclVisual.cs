/*
 * Draws an enemy texture with a hover and hit-recoil offset, and feeds a lighting shader the time
 * elapsed since signature, attack and hit events. It also poses a separate strike node that lives
 * under another control. Configure sets the texture, crop and shader, and AttachStrike creates the
 * strike and stores a bounds callback. Each frame, _Process advances the clock and ages, then
 * UpdatePose pushes them to the shader and projects fixed texture points into the strike's space.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class AclVisual : EnemyAnimationVisual
{
	[Export] public float HoverPixels { get; set; } = 1.6f;
	[Export] public float LightStrength { get; set; } = 1f;
	[Export] public float RecoilPixels { get; set; } = 4f;
	private Texture2D _texture;
	private Rect2 _crop;
	private ShaderMaterial _lights;
	private AclEnergyStrike _strike;
	private System.Func<Rect2> _bounds;
	private float _time;
	/// <summary>
	/// Seconds since each event; 10 means idle, and _Process caps them there.
	/// </summary>
	private float _signature = 10f, _attack = 10f, _hit = 10f;
	public bool ArtworkAvailable => _texture != null;
	public AclEnergyStrike Strike => _strike;
	public bool CanProject => _strike?.CanProject == true;
	public override bool SupportsSignature => ArtworkAvailable;
	public override bool SignatureActive => _signature < 1.8f;
	public override bool ReactionActive => _attack < 1.1f || _hit < 0.36f;
	/// <summary>
	/// The x offset is a decaying cosine: at _hit 0 it is -RecoilPixels (-4 by default),
	/// oscillating and shrinking until _hit reaches 0.36, when it becomes 0. The y offset is a slow
	/// sine hover.
	/// </summary>
	private Vector2 Motion => new(_hit < 0.36f ? -RecoilPixels * Mathf.Exp(-_hit * 12f) * Mathf.Cos(_hit * 32f) : 0f,
		HoverPixels * Mathf.Sin(_time * 0.8f));
	public void Configure(Texture2D texture)
	{
		_texture = texture;
		// Plain textures use their full size as the crop, and a null texture gets a 1x1 crop, so
		// the later division by _crop.Size is not by zero.
		_crop = texture is AtlasTexture atlas ? atlas.Region
			: new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
		_lights = new ShaderMaterial {Shader = GD.Load<Shader>("res://Assets/Shaders/AclActivity.gdshader")};
		Material = _lights;
		MouseFilter = MouseFilterEnum.Ignore;
		TextureFilter = TextureFilterEnum.LinearWithMipmaps;
		// Without artwork, processing stays off and the ages keep their reset values.
		SetProcess(ArtworkAvailable);
	}

	public void AttachStrike(Control host, System.Func<Rect2> bounds)
	{
		// Frees any earlier strike so that only one stays attached.
		if (_strike != null && GodotObject.IsInstanceValid(_strike))
			_strike.QueueFree();
		_strike = new AclEnergyStrike();
		host.AddChild(_strike);
		_strike.Configure(ArtworkAvailable);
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
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop();
		QueueRedraw();
	}
	public override void _Process(double delta)
	{
		base._Process(delta);
		if (!CanAnimate || !ArtworkAvailable) return;
		float dt = (float)delta;
		_time += dt;
		_signature = Mathf.Min(10f, _signature + dt);
		_attack = Mathf.Min(10f, _attack + dt);
		_hit = Mathf.Min(10f, _hit + dt);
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
			// Maps this control's local space into the strike parent's space, so the projected
			// points line up with the strike.
			var transform = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse()
				* GetGlobalTransformWithCanvas();
			Vector2[] source = [new(396f, 400f), new(147f, 240f), new(646f, 238f), new(109f, 494f), new(692f, 500f)];
			var projected = new Vector2[5];
			for (int index = 0; index < 5; index++)
				projected[index] = transform * ((source[index] - _crop.Position) * Size / _crop.Size + Motion);
			_strike.SetPose(_attack, projected, _bounds());
		}
		QueueRedraw();
	}
	public override void _Draw()
	{
		if (_texture == null || Size.X <= 0f || Size.Y <= 0f) return;
		// Shifts the drawing by Motion, then the transform is reset afterward.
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
