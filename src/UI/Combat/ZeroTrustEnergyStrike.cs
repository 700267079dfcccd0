/*
 * Animates five red wireframe squares that fly, staggered, from the first source point toward the
 * control's bottom edge. SetPose places and sizes the control on each call and stores the sources
 * in local space; Stop pushes the age past the active window so nothing is drawn.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class ZeroTrustEnergyStrike : Control
{
    bool _available;
    /// <summary>
    /// Starting at 10 keeps Active false until SetPose supplies an age.
    /// </summary>
    float _age = 10f;
    Vector2[] _sources = System.Array.Empty<Vector2>();

    public bool CanProject => _available && _sources.Length > 0 && new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
    public bool Active => CanProject && _age >= .25f && _age < 1.3f;
    public int LogicalEmissions => 5;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        ZIndex = 10;
    }

    public void Configure(bool available) => _available = available;

    public void SetPose(float age, Vector2[] sources, Rect2 bounds)
    {
        Position = bounds.Position;
        Size = bounds.Size;
        _sources = new Vector2[sources.Length];
        // Sources arrive in parent space; subtracting Position makes them local to this control.
        for (int i = 0; i < sources.Length; i++) _sources[i] = sources[i] - Position;
        _age = age;
        QueueRedraw();
    }

    public void Stop()
    {
        _age = 10f;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!Active)
            return;
        Vector2 source = _sources[0];
        Color red = new(1f, .045f, .025f, 1f);
        for (int i = 0; i < LogicalEmissions; i++)
        {
            // Each emission starts .12 later and lasts .52; at age .77, emission 2 gets t = (.77 -
            // .25 - .24) / .52 ≈ .54.
            float t = (_age - .25f - i * .12f) / .52f;
            if (t is < 0f or > 1f)
                continue;
            float p = t * t;
            // The spread shrinks from full to zero as t goes from .65 to 1, so all squares end
            // directly below the source.
            float swarmSpread = 1f - Mathf.SmoothStep(.65f, 1f, t);
            Vector2 center = source.Lerp(new Vector2(source.X + (i - 2) * 46f * swarmSpread, Size.Y - 25f), p);
            // Squaring t makes each square start small and slow, then grow from 2 to 23.
            float r = 2f + 21f * p;
            float alpha = 1f - Mathf.SmoothStep(.85f, 1f, t);
            Vector2[] cube =
            [
                center + new Vector2(-r, -r * .72f),
                center + new Vector2(r, -r * .72f),
                center + new Vector2(r, r * .72f),
                center + new Vector2(-r, r * .72f)
            ];
            DrawColoredPolygon(cube, new Color(red, alpha * .055f));
            DrawPolyline([cube[0], cube[1], cube[2], cube[3], cube[0]], new Color(red, alpha), 1.5f + p, true);
            for (int line = 1; line < 4; line++)
            {
                float u = line / 4f;
                DrawLine(cube[0].Lerp(cube[1], u), cube[3].Lerp(cube[2], u), new Color(1f, .07f, .025f, alpha * .55f), 1f, true);
                DrawLine(cube[0].Lerp(cube[3], u), cube[1].Lerp(cube[2], u), new Color(1f, .07f, .025f, alpha * .55f), 1f, true);
            }
            DrawLine(cube[0], cube[2], new Color(1f, .65f, .05f, alpha * .4f), 1f, true);
        }
    }
}
