/*
 * Draws a short burst of orange particles fanning out from the first source point, in a clipped
 * overlay that ignores the mouse. Callers enable it with Configure, then call SetPose with an age,
 * sources and bounds in the parent's space. The burst shows while age is in [0.25, 1.3) and the
 * first source lies inside the bounds. Stop pushes age past that window.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class SecurityLoggerEnergyStrike : Control
{
    private bool _available;
    /// <summary>
    /// Starting at 10 keeps Active false until SetPose supplies an age.
    /// </summary>
    private float _age = 10f;
    private Vector2[] _sources = System.Array.Empty<Vector2>();
    public bool CanProject => _available && _sources.Length > 0 && new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
    public bool Active => CanProject && _age >= 0.25f && _age < 1.3f;
    public int LogicalEmissions => 14;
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
        // Sources are made relative to the new Position so drawing uses local coordinates.
        for (var i = 0; i < sources.Length; i++) _sources[i] = sources[i] - Position;
        _age = age;
        QueueRedraw();
    }
    public void Stop() { _age = 10f; QueueRedraw(); }
    public override void _Draw()
    {
        if (!Active) return;
        var source = _sources[0];
        var orange = new Color(1f, .62f, .03f, 1f);
        for (var i = 0; i < LogicalEmissions; i++)
        {
            // Each emission starts 0.038 later and runs 0.49; at age 0.4, i=2 gives
            // (0.4-0.25-0.076)/0.49 ≈ 0.15.
            var local = (_age - .25f - i * .038f) / .49f;
            if (local < 0f || local > 1f) continue;
            var eased = local * local;
            // Squared progress makes each particle accelerate toward a fixed offset, up to 110
            // sideways and 64 to 106 downward.
            var point = source.Lerp(source + new Vector2(Mathf.Sin(i * 2.6f) * 110f, 85f + Mathf.Cos(i * 1.7f) * 21f), eased);
            var r = 2f + 8f * eased;
            // Each particle fades out over the last 18% of its run.
            var alpha = 1f - Mathf.SmoothStep(.82f, 1f, local);
            // Every third emission is a triangle outline; the rest are rectangles with a pale
            // centre line.
            if (i % 3 == 0) DrawPolyline(new[] { point + new Vector2(0f, -r), point + new Vector2(r, r), point + new Vector2(-r, r), point + new Vector2(0f, -r) }, new Color(orange, alpha), 1.5f, true);
            else
            {
                DrawRect(new Rect2(point - new Vector2(r, r * .5f), new Vector2(r * 2f, r)), new Color(orange, alpha), false, 1.5f);
                DrawLine(point - new Vector2(r * .6f, 0f), point + new Vector2(r * .6f, 0f), new Color(1f, 1f, .8f, alpha), 1f, true);
            }
        }
    }
}
