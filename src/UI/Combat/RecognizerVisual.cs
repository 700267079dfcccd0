/*
 * Draws an enemy texture inside a Control with hover, recoil and a death tilt, and feeds timer
 * ages to a shader material. The signature, attack and hit timers restart at 0 when triggered and
 * rest at 10 when idle; the death timer is -1 until shutdown starts, then counts up to
 * DeathSeconds. _Process advances the timers, scaled by AnimationSpeed. UpdatePose then pushes
 * them to the shader, maps SourcePoints into the strike host's space for the
 * RecognizerEnergyStrike, and queues a redraw. PlayDeathAsync's task completes when the death
 * timer reaches DeathSeconds, on tree exit, or on ResetPreview.
 */
using System;
using System.Threading.Tasks;
using Godot;

namespace CyberHacker.UI.Combat;

public partial class RecognizerVisual : EnemyAnimationVisual, IEnemyDeathVisual {
	[Export] public float HoverPixels { get; set; } = 1.8f;
	[Export] public float LightStrength { get; set; } = 1.0f;
	[Export] public float RecoilPixels { get; set; } = 5.0f;
	[Export(PropertyHint.Range, "0.25,2,0.05")]
	public float AnimationSpeed { get; set; } = 1.0f;
	public const float FirstContactSeconds = 1.6f;
	public const float FinalHoldSeconds = 0.45f;
	public float AttackSeconds => 1.8f;
	public float DeathSeconds => 2.05f;
	public Vector2[] SourcePoints { get; } = [new(307, 308), new(630, 365)];
	private Texture2D _texture;
	private Rect2 _crop;
	private ShaderMaterial _lights;
	private RecognizerEnergyStrike _strike;
	private Func<Rect2> _bounds;
	private TaskCompletionSource _shutdown;
	private float _time;
	/// <summary>
	/// The idle value 10 is past every active window (2, 1.8 and 0.48 seconds), so those checks
	/// read false; -1 marks that no death has started.
	/// </summary>
	private float _signature = 10, _attack = 10, _hit = 10, _death = -1;
	/// <summary>
	/// Offsets the hover clock per instance so several visuals don't bob in step; an id of 1000
	/// gives 3/997*6, about 0.018.
	/// </summary>
	public override void _Ready() { base._Ready(); _time = (GetInstanceId() % 997) / 997.0f * 6f; }
	public bool ArtworkAvailable => _texture != null;
	public bool HasDeathArtwork => ArtworkAvailable;
	public bool ShutdownComplete => _death >= DeathSeconds;
	public bool CanProject => _strike is { CanProject: true };
	public RecognizerEnergyStrike Strike => _strike;
	public override bool SupportsSignature => ArtworkAvailable;
	public override bool SignatureActive => _signature < 2 && _death < 0;
	public override bool ReactionActive => _attack < AttackSeconds || _hit < 0.48f || _death >= 0;
	/// <summary>
	/// At _hit = 0 the recoil is x = -5 (leftward) and y = +3 (0.6 * 5, downward); both decay
	/// exponentially and stop after 0.48 seconds.
	/// </summary>
	private Vector2 Motion => _death >= 0 ? DeathMotion() :
		new(_hit < .48f ? -RecoilPixels * Mathf.Exp(-_hit * 9f) * Mathf.Cos(_hit * 22.0f) : 0,
			HoverPixels * Mathf.Sin(_time * .75f) + (_hit < .48f
				? RecoilPixels * .6f * Mathf.Exp(-_hit * 8.0f) : 0));
	private float Angle => _death >= 0 ? DeathAngle() : _hit >= .48f ? 0 : -.025f * Mathf.Exp(-_hit * 9f);
	private Vector2 Pivot => new(Size.X * .5f, Size.Y * .9f);
	private Vector2 DeathMotion() {
		// SmoothStep from 1 to 1.6 means no movement in the first second, then an eased slide to
		// (-3, 9), held until DeathSeconds.
		var a = Mathf.SmoothStep(1, FirstContactSeconds, Mathf.Min(_death, FirstContactSeconds));
		return new(-3f * a, 9f * a);
	}
	private float DeathAngle() => -.12f * Mathf.SmoothStep(1, FirstContactSeconds, Mathf.Min(_death,
		FirstContactSeconds));
	public void Configure(Texture2D texture) {
		_texture = texture;
		// Without a texture the crop falls back to 1x1, so the later divisions by _crop.Size in
		// UpdatePose and _Draw have a nonzero divisor.
		_crop = texture is AtlasTexture atlas ? atlas.Region : new(Vector2.Zero, texture?.GetSize() ?? Vector2.One);
		_lights = new() { Shader = GD.Load<Shader>("res://Assets/Shaders/RecognizerActivity.gdshader") };
		Material = _lights;
		MouseFilter = MouseFilterEnum.Ignore;
		TextureFilter = TextureFilterEnum.LinearWithMipmaps;
		SetProcess(ArtworkAvailable);
	}
	public void AttachStrike(Control host, Func<Rect2> bounds) {
		// Frees any earlier strike before a new one is added to the host.
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
		host.AddChild(_strike = new());
		_strike.Configure(ArtworkAvailable);
		_bounds = bounds;
		UpdatePose();
	}
	protected override void StartSignature() { if (_death < 0) _signature = 0; }
	protected override void StopSignature() => _signature = 10;
	protected override void StartAttack() { if (_death < 0 && ArtworkAvailable) _attack = 0; }
	protected override void StartHit() { if (_death < 0 && ArtworkAvailable) _hit = 0; }
	protected override void ResetReactions() {
		_attack = _hit = 10;
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.Stop();
		UpdatePose();
	}
	public void PlayShutdown() {
		if (_death >= 0) return;
		StopAnimations();
		_death = 0;
		UpdatePose();
	}
	public Task PlayDeathAsync() {
		if (!ArtworkAvailable || !IsInsideTree()) return Task.CompletedTask;
		// Asynchronous continuations keep awaiting code from running inline inside _Process or
		// _ExitTree when TrySetResult fires.
		_shutdown ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
		PlayShutdown();
		// A call made after shutdown has already finished resolves at once.
		if (ShutdownComplete) _shutdown.TrySetResult();
		return _shutdown.Task;
	}
	/// <summary>
	/// Completes any pending death task before dropping it, so awaiters are not left waiting.
	/// </summary>
	public void ResetPreview() { _shutdown?.TrySetResult(); _shutdown = null; _death = -1; StopAnimations(); UpdatePose(); }
	public override void _Process(double delta) {
		base._Process(delta);
		// While alive, the base CanAnimate gates the update; while dying, it only needs to be
		// visible in the tree and not queued for deletion.
		if (_death < 0 ? !CanAnimate : !IsInsideTree() || !IsVisibleInTree() || IsQueuedForDeletion()) return;
		var d = (float)delta * Mathf.Clamp(AnimationSpeed, .25f, 2f);
		// The death clock freezes the hover clock and is capped at DeathSeconds, which is what
		// ShutdownComplete tests.
		if (_death >= 0) _death = Mathf.Min(DeathSeconds, _death + d);
		else _time += d;
		_signature = Mathf.Min(10, _signature + d);
		_attack = Mathf.Min(10, _attack + d);
		_hit = Mathf.Min(10, _hit + d);
		UpdatePose();
		if (ShutdownComplete) _shutdown?.TrySetResult();
	}
	public void UpdatePose() {
		_lights?.SetShaderParameter("clock", _time);
		_lights?.SetShaderParameter("signature_age", _signature);
		_lights?.SetShaderParameter("attack_age", _attack);
		_lights?.SetShaderParameter("hit_age", _hit);
		_lights?.SetShaderParameter("death_age", _death);
		_lights?.SetShaderParameter("strength", LightStrength);
		if (_strike != null && GodotObject.IsInstanceValid(_strike) && _bounds != null) {
			// Converts this control's canvas space into the strike parent's local space.
			var local = _strike.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse()
				* GetGlobalTransformWithCanvas();
			var points = new Vector2[SourcePoints.Length];
			// Converts texture pixels to control space: subtract the crop origin, scale by Size /
			// crop size, then add Motion. With a 1024x700 crop at the origin and Size 512x350,
			// (307, 308) becomes (153.5, 154).
			for (var i = 0; i < points.Length; i++) points[i] = local * ((SourcePoints[i] - _crop.Position) * Size / _crop.Size + Motion);
			// During death the strike receives the idle age 10 instead of the attack age.
			_strike.SetPose(_death < 0 ? _attack : 10, points, _bounds());
		}
		QueueRedraw();
	}
	public override void _Draw() {
		if (_texture == null || Size.X <= 0 || Size.Y <= 0) return;
		// Rotates about a pivot at 90% of the height; the rect is offset by -Pivot so it lands
		// back in place.
		DrawSetTransform(Pivot + Motion, Angle);
		DrawTextureRect(_texture, new(-Pivot, Size), false);
		DrawSetTransform(Vector2.Zero);
		if (SignatureActive) {
			var at = (new Vector2(512, 350) - _crop.Position) * Size / _crop.Size + Motion;
			// a rises from 0 to 1 at t = 1 and back to 0 at t = 2, matching the 2-second signature
			// window. It drives both the alpha and the radius, which runs from 14 to 18.
			var a = Mathf.Sin(_signature / 2f * Mathf.Pi);
			// Four 0.9-radian arcs a quarter turn apart, spinning as their start angle follows
			// _signature.
			for (var i = 0; i < 4; i++) DrawArc(at, 14 + 4 * a, _signature + i * Mathf.Pi / 2, _signature + i * Mathf.Pi / 2 + .9f,
				10, new Color(1, .06f, .02f, a), 1.5f, true);
		}
	}
	public override void _ExitTree() {
		base._ExitTree();
		_shutdown?.TrySetResult();
		if (_strike != null && GodotObject.IsInstanceValid(_strike)) _strike.QueueFree();
		_strike = null;
		// Detaches the material before it is disposed.
		Material = null;
		_lights?.Dispose();
		_lights = null;
	}
}
