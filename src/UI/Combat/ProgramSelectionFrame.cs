using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// The outline over a program card's frame while it is the exclusive selection: a cyan border
/// along the frame's inner edge with brighter corner brackets, pulsing gently.
/// </summary>
public partial class ProgramSelectionFrame : Control
{
	float _pulse;

	public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; }
	public override void _Notification(int what) { if (what == NotificationResized || what == NotificationVisibilityChanged) QueueRedraw(); }
	public override void _Process(double delta)
	{
		if (!Visible) return;
		_pulse += (float)delta; QueueRedraw();
	}
	public override void _Draw()
	{
		// The border sits on the decorative frame's inner edge, 12 px in (11 on top), so it needs
		// the same minimum size as DecorativeFrame.
		if (Size.X <= 48.0f || Size.Y <= 46.0f) return;
		var rect = new Rect2(12.0f, 11.0f, Size.X - 24.0f, Size.Y - 23.0f);
		// Alpha runs .70 to 1.00 with a period of about 1.26 s, like the selected enemy platform.
		var cyan = new Color(0.46f, 0.9f, 0.93f, 0.85f + 0.15f * Mathf.Sin(_pulse * 5.0f));
		DrawRect(rect, new Color(cyan, cyan.A * 0.55f), false, 2.0f);
		var arm = Mathf.Min(18.0f, Mathf.Min(rect.Size.X, rect.Size.Y) * 0.25f);
		foreach (var (corner, direction) in new[] { (rect.Position, new Vector2(1, 1)), (new Vector2(rect.End.X, rect.Position.Y), new Vector2(-1, 1)), (new Vector2(rect.Position.X, rect.End.Y), new Vector2(1, -1)), (rect.End, new Vector2(-1, -1)) })
		{
			DrawLine(corner, corner + new Vector2(direction.X * arm, 0.0f), cyan, 3.0f);
			DrawLine(corner, corner + new Vector2(0.0f, direction.Y * arm), cyan, 3.0f);
		}
	}
}
