/*
 * Animates a burst of twelve gold particles spreading from the first source point, driven by an
 * externally supplied age rather than its own clock.
 */
using System;
using Godot;

namespace CyberHacker.UI.Combat;

public partial class EncryptionAlgorithmEnergyStrike : Control
{
	bool _available;
	float _age = 10f;
	Vector2[] _sources = Array.Empty<Vector2>();
	/// <summary>
	/// Nothing draws unless the first source, in local coordinates, lies inside the control.
	/// </summary>
	public bool CanProject => _available && _sources.Length > 0 && new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
	public bool Active => CanProject && _age is >= 0.25f and < 1.30f;
	public int LogicalEmissions => 12;

	public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; ClipContents = true; ZIndex = 10; }
	public void Configure(bool available) => _available = available;
	public void SetPose(float age, Vector2[] sources, Rect2 bounds)
	{
		Position = bounds.Position; Size = bounds.Size;
		_sources = new Vector2[sources.Length];
		// Sources arrive in parent space and are shifted by the new position so drawing happens in
		// local space.
		for (var index = 0; index < sources.Length; index++) _sources[index] = sources[index] - Position;
		_age = age; QueueRedraw();
	}
	/// <summary>
	/// An age of 10 is past every particle's window, which hides the effect.
	/// </summary>
	public void Stop() { _age = 10f; QueueRedraw(); }
	public override void _Draw()
	{
		if (!Active) return;
		var source = _sources[0]; var gold = new Color(1f, .66f, .04f);
		for (var index = 0; index < LogicalEmissions; index++)
		{
			// Each particle starts 0.046 later and lives 0.43 of age; particle 11 runs from 0.756
			// to 1.186, inside the active window.
			var local = (_age - .25f - index * .046f) / .43f;
			if (local is < 0f or > 1f) continue;
			var smooth = local * local;
			var target = source + new Vector2(Mathf.Sin(index * 2.1f) * 98f, 88f + Mathf.Cos(index * 1.6f) * 27f);
			var position = source.Lerp(target, smooth);
			var size = 2f + 9f * smooth;
			// Fades out over the last fifth of each particle's life.
			var alpha = 1f - Mathf.SmoothStep(.8f, 1f, local);
			DrawSetTransform(position, index % 4 * .42f + local);
			DrawRect(new Rect2(-size, -size * .6f, size * 2f, size * 1.2f), new Color(gold, alpha), false, 1.5f);
			DrawLine(new Vector2(-size * .5f, 0f), new Vector2(size * .5f, 0f), new Color(1f, 1f, .65f, alpha), 1.2f, true);
			// Resets the transform so the next particle is not drawn relative to this one.
			DrawSetTransform(Vector2.Zero);
		}
	}
}
