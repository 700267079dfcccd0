/*
 * Draws seventeen flattened hexagons that grow and slide down from a source point as an externally
 * supplied age advances. Configure sets availability; SetPose places the control and redraws; Stop
 * pushes age out of range. Drawing needs availability, a source inside the bounds, and age in
 * [0.25, 1.05).
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class FirewallSurge : Control
{
    private float _age = 10;
    private bool _available;
    private Vector2 _source;

    public bool CanProject => _available && new Rect2(Vector2.Zero, Size).HasPoint(_source);
    public bool Active => CanProject && _age >= .25f && _age < 1.05f;
    /// <summary>
    /// Maps age 0.25..0.9 to 0..1; age 0.575 gives 0.5.
    /// </summary>
    public float Depth => Mathf.Clamp((_age - .25f) / .65f, 0, 1);
    /// <summary>
    /// Descends up to 145 px, stopping 55 px above the bottom edge; squaring eases the start.
    /// </summary>
    public Vector2 Centre => _source.Lerp(new Vector2(_source.X, Mathf.Min(_source.Y + 145, Size.Y - 55)), Depth * Depth);
    public float Radius => Mathf.Lerp(3, 19, Depth * Depth);

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        ZIndex = 10;
    }

    public void Configure(bool available) => _available = available;

    public void SetPose(float age, Vector2 source, Rect2 bounds)
    {
        Position = bounds.Position;
        Size = bounds.Size;
        // Bounds move the control, so the source is stored in local coordinates.
        _source = source - Position;
        _age = age;
        QueueRedraw();
    }

    public void Stop()
    {
        _age = 10;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!Active) return;
        // Fades in over 0.25..0.34 and out over 0.85..1.05.
        float opacity = Mathf.SmoothStep(.25f, .34f, _age) * (1 - Mathf.SmoothStep(.85f, 1.05f, _age));
        for (int y = -1; y <= 1; y++)
            for (int x = -3; x <= 3; x++)
            {
                if (Mathf.Abs(x) == 3 && y != 0) continue; // outer wings only on the middle row
                // Upper and lower rows shift half a cell for a honeycomb.
                Vector2 c = Centre + new Vector2((x + (y == 0 ? 0 : .5f)) * Radius * 1.77f, y * Radius * 1.48f);
                Vector2[] p = new Vector2[7];
                for (int i = 0; i < 6; i++)
                {
                    float a = Mathf.Pi / 6 + i * Mathf.Tau / 6;
                    p[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a) * .55f) * Radius * .89f;
                }
                // Repeats the first vertex to close the outlines; the fill uses only six.
                p[6] = p[0];
                DrawColoredPolygon(p[..6], new Color(1, .25f, .025f, opacity * .025f));
                DrawPolyline(p, new Color(1, .22f, .01f, opacity * .15f), 3.8f, true);
                DrawPolyline(p, new Color(1, .42f, .035f, opacity), 1.7f, true);
                DrawPolyline(p, new Color(1, .87f, .53f, opacity * .9f), .7f, true);
            }
    }
}
