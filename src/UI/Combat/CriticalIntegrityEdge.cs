using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// A red glow pulsing at the screen edges while the system's integrity is critical. The limit is
/// the one of the critical integrity sound: integrity 1 to 4.
/// </summary>
public partial class CriticalIntegrityEdge : Control
{
    private const float Depth = 46f;
    private float _time;
    public bool Critical { get; private set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        SetProcess(false);
    }

    public void Display(int integrity)
    {
        var critical = integrity > 0 && integrity < 5;
        if (critical == Critical) return;
        Critical = critical;
        _time = 0;
        SetProcess(critical);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _time += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!Critical) return;
        // A double beat about once a second: two quick peaks, then a rest.
        var beat = _time % 1.1f;
        var strength = .35f + .65f * Mathf.Max(Mathf.Exp(-beat * 14f), .7f * Mathf.Exp(-Mathf.Abs(beat - .22f) * 14f));
        var inner = new Color(1f, .16f, .1f, 0f);
        var outer = new Color(1f, .16f, .1f, .42f * strength);
        // Each edge is a strip whose colour fades from the border inwards.
        Strip(new Vector2(0, 0), new Vector2(Size.X, 0), new Vector2(Size.X - Depth, Depth), new Vector2(Depth, Depth), outer, inner);
        Strip(new Vector2(Size.X, Size.Y), new Vector2(0, Size.Y), new Vector2(Depth, Size.Y - Depth), new Vector2(Size.X - Depth, Size.Y - Depth), outer, inner);
        Strip(new Vector2(0, Size.Y), new Vector2(0, 0), new Vector2(Depth, Depth), new Vector2(Depth, Size.Y - Depth), outer, inner);
        Strip(new Vector2(Size.X, 0), new Vector2(Size.X, Size.Y), new Vector2(Size.X - Depth, Size.Y - Depth), new Vector2(Size.X - Depth, Depth), outer, inner);
    }

    private void Strip(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color outer, Color inner)
        => DrawPolygon(new[] { a, b, c, d }, new[] { outer, outer, inner, inner });
}
