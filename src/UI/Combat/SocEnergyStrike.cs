/*
 * Draws a clipped, input-ignoring 5x5 wire grid that grows and slides downward from a source point
 * as its age advances. SetPose moves the control to the given bounds, stores the source relative
 * to them, sets the age and queues a redraw. Nothing draws unless the source lies inside the
 * control and age is in [0.25, 1.15). Stop pushes age past that window.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class SocEnergyStrike : Control
{
    private bool _available;
    private float _age = 10f;
    private Vector2 _source;

    public bool CanProject => _available && new Rect2(Vector2.Zero, Size).HasPoint(_source);
    public bool Active => CanProject && _age >= .25f && _age < 1.15f;
    /// <summary>
    /// Age .25 to .9 maps to depth 0 to 1; age .575 gives .5.
    /// </summary>
    public float Depth => Mathf.Clamp((_age - .25f) / .65f, 0f, 1f);
    /// <summary>
    /// Squared depth eases in, so depth .5 drops the centre 31.25 px.
    /// </summary>
    public Vector2 Centre => _source + new Vector2(0f, 125f) * Depth * Depth;
    public float Length => Mathf.Lerp(24f, 220f, Depth * Depth);
    public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; ClipContents = true; ZIndex = 10; }
    public void Configure(bool available) => _available = available;

    public void SetPose(float age, Vector2 source, Rect2 bounds)
    {
        Position = bounds.Position;
        Size = bounds.Size;
        _source = source - Position;
        _age = age;
        QueueRedraw();
    }
    public void Stop() { _age = 10f; QueueRedraw(); }

    /// <summary>
    /// Index 2 is the centre; each lower row widens by 12%, with a slight sine sway.
    /// </summary>
    private Vector2 Vertex(int column, int row) =>
        Centre + new Vector2((column - 2) * Length / 4f * (1f + .12f * (row - 2)),
            (row - 2) * Length * .65f / 4f) + new Vector2(Mathf.Sin(column + _age * 3f) * Depth * 2f, 0f);

    public override void _Draw()
    {
        if (!Active) return;
        // Fades in over ages .25 to .32 and out over .88 to 1.15.
        float opacity = Mathf.SmoothStep(.25f, .32f, _age) * (1f - Mathf.SmoothStep(.88f, 1.15f, _age));
        for (int row = 0; row < 5; row++)
            for (int column = 0; column < 5; column++)
            {
                Vector2 point = Vertex(column, row);
                if (column < 4) Edge(point, Vertex(column + 1, row), opacity);
                if (row < 4) Edge(point, Vertex(column, row + 1), opacity);
                if (row < 4 && column < 4 && (row + column) % 2 == 0)
                    Edge(point, Vertex(column + 1, row + 1), opacity * .45f);
                DrawCircle(point, Mathf.Lerp(.7f, 2.5f, Depth), new Color(.75f, 1f, 1f, opacity));
            }
    }

    private void Edge(Vector2 from, Vector2 to, float opacity)
    {
        DrawLine(from, to, new Color(.1f, .5f, 1f, opacity * .14f), 4f, true);
        DrawLine(from, to, new Color(.15f, .9f, 1f, opacity * .8f), 1f, true);
    }
}
