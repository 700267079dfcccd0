/*
 * Paints the alert meter texture across the control, then stretches a 451×5 strip of it into
 * Track; each resize queues a repaint.
 */
using Godot;

namespace CyberHacker.Subnet;

public partial class AlertMeterSurface : Control
{
    private readonly Texture2D _texture = GD.Load<Texture2D>("res://Assets/Images/UI/Hud/alert_meter.png");

    /// <summary>
    /// Track is given as fractions of size, so at 760×270 its origin is (154, 98) and its size is
    /// 451×80.
    /// </summary>
    public static Rect2 Track(Vector2 size) => new(size * new Vector2(.20263158f, .36296296f), size * new Vector2(.59342104f, .2962963f));

    public override void _Draw()
    {
        DrawTextureRect(_texture, new Rect2(Vector2.Zero, Size), false);
        DrawTextureRectRegion(_texture, Track(Size), new Rect2(154, 89, 451, 5));
    }

    public override void _Notification(int what)
    { if (what == NotificationResized) QueueRedraw(); }
}
