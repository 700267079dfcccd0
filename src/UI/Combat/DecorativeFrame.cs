/*
 * Draws a texture as a nine-slice frame that stretches edges and middle to the control's size,
 * redrawing whenever the texture or size changes, with an optional translucent backing fill under
 * the centre.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class DecorativeFrame : Control
{
	Texture2D _texture;

	[Export] public Vector4 SourceInsets { get; set; } = new(64.0f, 48.0f, 48.0f, 80.0f);
	[Export] public bool DrawCenter { get; set; }
	[Export] public float BackingInset { get; set; } = 24.0f;
	public Rect2 BackingRect => new(new Vector2(BackingInset, BackingInset), Size - new Vector2(BackingInset * 2.0f, BackingInset * 2.0f));
	public Texture2D Texture { get => _texture; set { _texture = value; QueueRedraw(); } }
	public override void _Notification(int what) { if (what == NotificationResized) QueueRedraw(); }
	public override void _Draw()
	{
		// Destination margins total 48 horizontally and 46 vertically, so at or below those sizes
		// the middle band would be zero or negative.
		if (_texture is null || Size.X <= 48.0f || Size.Y <= 46.0f) return;
		if (DrawCenter) DrawRect(BackingRect, new Color(0.015f, 0.040f, 0.055f, 0.68f));
		// Insets are left, top, right, bottom in texture pixels; a 256-wide texture with insets 64
		// and 48 gives columns 0, 64, 208, 256.
		var source = new[] { 0, SourceInsets.X, _texture.GetWidth() - SourceInsets.Z, _texture.GetWidth() };
		var sourceY = new[] { 0, SourceInsets.Y, _texture.GetHeight() - SourceInsets.W, _texture.GetHeight() };
		// Corners are squeezed into fixed 24/22 pixel margins regardless of the source inset
		// sizes.
		var destination = new[] { 0, 24, Size.X - 24, Size.X };
		var destinationY = new[] { 0, 22, Size.Y - 24, Size.Y };
		for (var y = 0; y < 3; y++) for (var x = 0; x < 3; x++)
		{
			// The hollow centre lets the backing fill drawn above show through.
			if (x == 1 && y == 1 && !DrawCenter) continue;
			DrawTextureRectRegion(_texture, new Rect2(destination[x], destinationY[y], destination[x + 1] - destination[x], destinationY[y + 1] - destinationY[y]), new Rect2(source[x], sourceY[y], source[x + 1] - source[x], sourceY[y + 1] - sourceY[y]));
		}
	}
}
