using Godot;

namespace CyberHacker.UI.Combat;

// One source-side pressure wave above a utility bar.
public partial class LoadBalancerEnergyStrike : Control {
	private bool _available;
	/// <summary>
	/// Starting beyond 1.10 keeps the wave inactive until SetPose supplies a real age; Stop reuses
	/// the same value.
	/// </summary>
	private float _age = 10f;
	private Vector2 _source;
	private ShaderMaterial _wave;

	public bool CanProject => _available && new Rect2(Vector2.Zero, Size).HasPoint(_source);
	public bool Active => CanProject && _age >= .35f && _age < 1.10f;
	/// <summary>
	/// Depth rises from 0 at age 0.35 to 1 at 0.90, then holds at 1 until the wave ends at 1.10.
	/// </summary>
	public float Depth => Mathf.Clamp((_age - .35f) / .55f, 0f, 1f);

	// The bar is only a quiet relay station; depth strengthens but never rewrites
	// the wave into a rectangular monitor sweep.
	public Vector2 Centre => _source.Lerp(new Vector2(_source.X, Mathf.Min(_source.Y + 150f, Size.Y - 48f)), Depth * Depth);
	public float Length => Mathf.Lerp(7f, 62f, Depth * Depth);

	public override void _Ready() {
		MouseFilter = MouseFilterEnum.Ignore;
		ClipContents = true;
		// Keep emission above the drawn bar fill, but below pin/labels and the
		// load amber float-up text. Stop relies on queue clearing, not opacity.
		ZIndex = 10;
		_wave = new ShaderMaterial {
			Shader = GD.Load<Shader>("res://Assets/Shaders/LoadBalancerPressureWave.gdshader")
		};
		Material = _wave;
	}

	public void Configure(bool available) {
		_available = available;
	}

	public void SetPose(float age, Vector2 source, Rect2 bounds) {
		// This node is the visible wave itself; the shader handles crest,
		// trailing stroke and ring shadow, so centre sampling remains undistorted.
		Position = bounds.Position;
		Size = bounds.Size;
		// Converted to local coordinates so CanProject tests against the node's own rectangle.
		_source = source - Position;
		_age = age;
		QueueRedraw();
	}

	public void Stop() {
		_age = 10f;
		QueueRedraw();
	}

	public override void _Draw() {
		if (!Active)
			return;
		_wave?.SetShaderParameter("centre", Centre);
		_wave?.SetShaderParameter("radii", new Vector2(Mathf.Lerp(8f, 135f, Depth * Depth),
			Mathf.Lerp(6f, 95f, Depth * Depth)));
		_wave?.SetShaderParameter("age", _age);
		// A full-size quad gives the shader every pixel to draw on.
		DrawRect(new Rect2(Vector2.Zero, Size), Colors.White);
	}
}
