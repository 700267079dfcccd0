/*
 * Draws a sentinel enemy texture with hover, hit recoil and a shutdown sink, and feeds its
 * animation ages to a shader material and to a separate strike node. The signature, attack and hit
 * timers restart at 0 and count up each processed frame until they stop at 10, which means idle.
 * The death timer is -1 while alive, then climbs to DeathSeconds. Configure must run first to set
 * the texture, crop and shader, and AttachStrike then hands strike source points and bounds to
 * UpdatePose on every frame.
 */
using Godot;
using System;
using System.Threading.Tasks;

namespace CyberHacker.UI.Combat;

public partial class AiSentinelVisual : EnemyAnimationVisual, IEnemyDeathVisual
{
	[Export] public float HoverPixels { get; set; } = 1.8f;
	[Export] public float LightStrength { get; set; } = 1f;
	[Export] public float RecoilPixels { get; set; } = 5f;
	[Export(PropertyHint.Range, "0.25,2,0.05")] public float AnimationSpeed { get; set; } = 1f;
	/// <summary>
	/// A timer at 10 means the reaction is idle, and a death value of -1 means the sentinel is
	/// alive.
	/// </summary>
	float _signature = 10, _attack = 10, _hit = 10, _death = -1;
	Texture2D _texture; Rect2 _crop; ShaderMaterial _lights; AiSentinelEnergyStrike _strike;
	Func<Rect2> _bounds; TaskCompletionSource _shutdown;
	float _time;
	public Vector2[] SourcePoints { get; } = [new(510, 176)];
	public float AttackSeconds => 1.8f;
	public float DeathSeconds => 2.4f;
	/// <summary>
	/// Offsets the hover clock per instance: the instance id modulo 997 is scaled into 0..6
	/// seconds, so id 1000 starts at 3/997*6 ≈ 0.018.
	/// </summary>
	public override void _Ready() { base._Ready(); _time = GetInstanceId() % 997 / 997f * 6; }
	public bool ArtworkAvailable => _texture != null;
	public bool HasDeathArtwork => ArtworkAvailable;
	public bool ShutdownComplete => _death >= DeathSeconds;
	public bool CanProject => _strike is { CanProject: true };
	public AiSentinelEnergyStrike Strike => _strike;
	public override bool SupportsSignature => ArtworkAvailable;
	public override bool SignatureActive => _signature < 2 && _death < 0;
	public override bool ReactionActive => _attack < AttackSeconds || _hit < .48f || _death >= 0;
	/// <summary>
	/// A hit adds a damped oscillation: at hit age 0, x is -5 and y gains 3 (0.6 × 5) with the
	/// defaults. After 0.48 s only the hover sine remains.
	/// </summary>
	Vector2 Motion => _death >= 0 ? DeathMotion() : new(_hit < .48f ? -RecoilPixels * Mathf.Exp(-_hit * 9) * Mathf.Cos(_hit * 22) : 0, HoverPixels * Mathf.Sin(_time * .75f) + (_hit < .48f ? RecoilPixels * .6f * Mathf.Exp(-_hit * 8) : 0));
	float Angle => _death >= 0 ? DeathAngle() : (_hit < .48f ? -.025f * Mathf.Exp(-_hit * 9) : 0);
	Vector2 Pivot => new(Size.X * .5f, Size.Y * .9f);
	/// <summary>
	/// The sentinel sinks by up to 3 pixels, easing in between 0.6 s and 2.4 s of death time.
	/// </summary>
	Vector2 DeathMotion() => new Vector2(0, 3 * Mathf.SmoothStep(.6f, DeathSeconds, _death));
	float DeathAngle() => 0;
	public void Configure(Texture2D texture)
	{
		// Uses the atlas region when there is one, otherwise the full texture. A null texture
		// gives a 1×1 rect, so later divisions by the crop size stay finite.
		_texture = texture; _crop = texture is AtlasTexture atlas ? atlas.Region : new Rect2(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
		_lights = new() { Shader = GD.Load<Shader>("res://Assets/Shaders/AiSentinelActivity.gdshader") }; Material = _lights;
		MouseFilter = MouseFilterEnum.Ignore; TextureFilter = TextureFilterEnum.LinearWithMipmaps; SetProcess(ArtworkAvailable);
	}
	public void AttachStrike(Control host, Func<Rect2> bounds)
	{
		// A repeated attach frees the earlier strike so only one stays in the host.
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
		_shutdown ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		// A call made after the shutdown has already finished resolves at once.
		PlayShutdown(); if (ShutdownComplete) _shutdown.TrySetResult();
		return _shutdown.Task;
	}
	public void ResetPreview()
	{
		// Releases any awaiting caller before the task source is dropped, so a later death starts
		// a fresh task.
		_shutdown?.TrySetResult(); _shutdown = null; _death = -1; StopAnimations(); UpdatePose();
	}
	public override void _Process(double delta)
	{
		base._Process(delta);
		// While alive this defers to the base CanAnimate. Once dying, it keeps advancing whenever
		// the node is visible in the tree and not queued for deletion.
		if (_death < 0 ? !CanAnimate : !IsInsideTree() || !IsVisibleInTree() || IsQueuedForDeletion()) return;
		float step = (float)delta * Mathf.Clamp(AnimationSpeed, .25f, 2);
		// The hover clock freezes during death, so only DeathMotion moves the sprite.
		if (_death >= 0) _death = Mathf.Min(DeathSeconds, _death + step); else _time += step;
		_signature = Mathf.Min(10, _signature + step); _attack = Mathf.Min(10, _attack + step); _hit = Mathf.Min(10, _hit + step);
		UpdatePose(); if (ShutdownComplete) _shutdown?.TrySetResult();
	}
	public void UpdatePose()
	{
		_lights?.SetShaderParameter("clock", _time); _lights?.SetShaderParameter("signature_age", _signature);
		_lights?.SetShaderParameter("attack_age", _attack); _lights?.SetShaderParameter("hit_age", _hit);
		_lights?.SetShaderParameter("death_age", _death); _lights?.SetShaderParameter("strength", LightStrength);
		if (_strike != null && GodotObject.IsInstanceValid(_strike) && _bounds != null)
		{
			// Maps from this control's canvas space into the local space of the strike's parent.
			var transform = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse() * GetGlobalTransformWithCanvas();
			var points = new Vector2[SourcePoints.Length];
			// Maps an artwork pixel to control space. With the crop at the origin sized 1024×512
			// and Size 512×256, (510,176) becomes (255,88) before motion is added.
			for (int i = 0; i < points.Length; i++) points[i] = transform * ((SourcePoints[i] - _crop.Position) * Size / _crop.Size + Motion);
			// While dying, an attack age of 10 is passed so the strike shows as idle.
			_strike.SetPose(_death < 0 ? _attack : 10, points, _bounds());
		}
		QueueRedraw();
	}
	public override void _Draw()
	{
		if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
		// Rotates about Pivot, which sits at 90% of the height, then resets the transform so the
		// overlays draw unrotated.
		DrawSetTransform(Pivot + Motion, Angle); DrawTextureRect(_texture, new Rect2(-Pivot, Size), false); DrawSetTransform(Vector2.Zero, 0, null);
		if (SignatureActive)
		{
			var center = (new Vector2(510, 176) - _crop.Position) * Size / _crop.Size + Motion;
			// The pulse rises from 0 to 1 at one second and falls back to 0 at two seconds, which
			// is when SignatureActive ends.
			float pulse = Mathf.Sin(_signature / 2 * Mathf.Pi);
			// Four 0.9-radian arcs spaced a quarter turn apart spin as the signature age grows.
			for (int i = 0; i < 4; i++) DrawArc(center, 14 + 4 * pulse, _signature + i * Mathf.Pi / 2, _signature + i * Mathf.Pi / 2 + .9f, 10, new(.2f, .9f, 1, pulse), 1.5f, true);
		}
		if (SignatureActive)
		{
			var cores = new Vector2[] { new(235, 254), new(619, 313), new(211, 390), new(300, 485), new(385, 492) };
			var brain = (new Vector2(510, 176) - _crop.Position) * Size / _crop.Size + Motion;
			for (int i = 0; i < cores.Length; i++)
			{
				// Lines are staggered: core i starts at i × 0.25 s and reaches the brain 0.35 s
				// later, so the fifth core starts at 1.0 s and arrives by 1.35 s.
				float age = Mathf.Clamp((_signature - i * .25f) / .35f, 0, 1); if (age <= 0) continue;
				var p = (cores[i] - _crop.Position) * Size / _crop.Size + Motion; float a = Mathf.Sin(_signature / 2 * Mathf.Pi) * .65f;
				DrawLine(p, p.Lerp(brain, age), new(.1f, .85f, 1, a), 1, true); DrawRect(new Rect2(p - Vector2.One * 3, Vector2.One * 6), new(.5f, 1, 1, a), false, 1);
			}
		}
	}
	/// <summary>
	/// Completes pending death waiters, frees the strike, and detaches and disposes the shader
	/// material.
	/// </summary>
	public override void _ExitTree() { base._ExitTree(); _shutdown?.TrySetResult(); if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree(); _strike = null; Material = null; _lights?.Dispose(); _lights = null; }
}
