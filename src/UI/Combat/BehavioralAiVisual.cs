/*
 * Draws an enemy texture with idle hover, attack and hit recoil, passes timing values to an
 * activity shader, and aims a separately hosted energy strike from a point on the artwork. Call
 * Configure first to set the texture, crop and shader, then call AttachStrike. Three reaction
 * clocks rest at 10, the Start overrides reset them to 0, and _Process advances them. UpdatePose
 * pushes the clocks to the shader and strike every frame.
 */
using Godot;
using System;

namespace CyberHacker.UI.Combat;
public partial class BehavioralAiVisual : EnemyAnimationVisual
{
	[Export] public float HoverPixels { get; set; } = 1.8f; [Export] public float LightStrength { get; set; } = 1.0f; [Export] public float RecoilPixels { get; set; } = 5.0f;
	[Export(PropertyHint.Range,"0.25,2,0.05")] public float AnimationSpeed { get; set; } = 1.0f;
	public float AttackSeconds => 1.30f;
	/// <summary>
	/// Reaction ages are in seconds, and 10 means idle. Each age is capped at 10, well past its
	/// active window.
	/// </summary>
	private Texture2D _texture; private Rect2 _crop; private ShaderMaterial _lights; private BehavioralAiEnergyStrike _strike; private Func<Rect2> _bounds; private float _time, _signature=10,_attack=10,_hit=10;
	public Vector2[] SourcePoints { get; } = { new(450, 292) };
	/// <summary>
	/// Gives each instance a hover phase in [0, 6) based on its id, so several instances don't bob
	/// in step.
	/// </summary>
	public override void _Ready() { base._Ready(); _time = GetInstanceId()%997/997f*6; }
	public bool ArtworkAvailable => _texture != null; public bool CanProject => _strike is { CanProject: true }; public BehavioralAiEnergyStrike Strike => _strike;
	public override bool SupportsSignature => ArtworkAvailable; public override bool SignatureActive => _signature < 2; public override bool ReactionActive => _attack < AttackSeconds || _hit < .48f;
	/// <summary>
	/// With the defaults, this peaks at 5*.24 = 1.2 px to the left when _attack is 0.65 s.
	/// </summary>
	private float BurstRecoil => _attack < AttackSeconds ? RecoilPixels*.24f*Mathf.Sin(Mathf.Clamp(_attack/AttackSeconds,0,1)*Mathf.Pi) : 0;
	/// <summary>
	/// At _hit = 0 with the default RecoilPixels, the offset is (-5, hover + 3), which then dies
	/// away as a damped shake.
	/// </summary>
	private Vector2 Motion => new(_hit < .48f ? -RecoilPixels*Mathf.Exp(-_hit*9)*Mathf.Cos(_hit*22) : -BurstRecoil, HoverPixels*Mathf.Sin(_time*.75f) + (_hit < .48f ? RecoilPixels*.6f*Mathf.Exp(-_hit*8) : 0));
	private float Angle => _hit < .48f ? -.025f*Mathf.Exp(-_hit*9) : 0; private Vector2 Pivot => new(Size.X*.5f, Size.Y*.90f);
	/// <summary>
	/// A null texture gets a 1x1 crop, so the division by _crop.Size in UpdatePose stays finite.
	/// </summary>
	public void Configure(Texture2D texture) { _texture=texture; _crop = texture is AtlasTexture a ? a.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One); _lights = new(){Shader=GD.Load<Shader>("res://Assets/Shaders/BehavioralAiActivity.gdshader")}; Material=_lights; MouseFilter=MouseFilterEnum.Ignore; TextureFilter=TextureFilterEnum.LinearWithMipmaps; SetProcess(ArtworkAvailable); }
	public void AttachStrike(Control host, Func<Rect2> bounds) { if (_strike!=null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree(); _strike=new BehavioralAiEnergyStrike(); host.AddChild(_strike); _strike.Configure(ArtworkAvailable); _bounds=bounds; UpdatePose(); }
	protected override void StartSignature() { if (ArtworkAvailable) _signature=0; } protected override void StopSignature() { _signature=10; UpdatePose(); } protected override void StartAttack() { if (ArtworkAvailable) _attack=0; }
	protected override void StartHit() { if (ArtworkAvailable) _hit=0; } protected override void ResetReactions() { _attack=_hit=10; if (_strike!=null && GodotObject.IsInstanceValid(_strike)) _strike.Stop(); UpdatePose(); } public void ResetPreview() { StopAnimations(); UpdatePose(); }
	public override void _Process(double delta)
	{
		base._Process(delta); if (!CanAnimate) return; float e=(float)delta*Mathf.Clamp(AnimationSpeed,0.25f,2); _time+=e; _signature=Mathf.Min(10,_signature+e); _attack=Mathf.Min(10,_attack+e); _hit=Mathf.Min(10,_hit+e); UpdatePose();
	}
	public void UpdatePose() { _lights?.SetShaderParameter("clock",_time); _lights?.SetShaderParameter("signature_age",_signature); _lights?.SetShaderParameter("attack_age",_attack); _lights?.SetShaderParameter("hit_age",_hit); _lights?.SetShaderParameter("strength",LightStrength);
		// Maps texture pixels the same way _Draw does, then into the strike parent's space. For
		// example, a 900x600 crop and a Size of 300x200 put (450, 292) at (150, 97.3) before
		// pivot, motion and tilt are applied.
		if (_strike != null && GodotObject.IsInstanceValid(_strike) && _bounds != null) { Transform2D transform=_strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse()*GetGlobalTransformWithCanvas(); Vector2[] points=new Vector2[SourcePoints.Length]; for (int i=0;i<points.Length;i++) points[i]=transform*(Pivot+Motion+((SourcePoints[i]-_crop.Position)*Size/_crop.Size-Pivot).Rotated(Angle)); _strike.SetPose(_attack, points, _bounds()); } QueueRedraw(); }
	/// <summary>
	/// Drawing about Pivot, near the bottom edge, makes the hit tilt rotate around the base.
	/// </summary>
	public override void _Draw() { if (_texture == null || Size.X <= 0 || Size.Y <= 0) return; DrawSetTransform(Pivot+Motion,Angle); DrawTextureRect(_texture,new Rect2(-Pivot,Size),false); DrawSetTransform(Vector2.Zero); }
	public override void _ExitTree() { base._ExitTree(); if (_strike!=null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree(); _strike=null; Material=null; _lights?.Dispose(); _lights=null; }
}
