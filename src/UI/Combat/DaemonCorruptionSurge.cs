/*
 * Draws a timed spray of 24 red streaks flung from source points across a rectangle. SetPose
 * supplies the age, sources and bounds; Sample derives each shot's position, direction, size and
 * fade from only its index and the age. _Draw renders the shots while Active. Stop parks the age
 * at 10, past every shot's window.
 */
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>Short burst of corruption shots streaking out from source points.</summary>
public partial class DaemonCorruptionSurge : Control
{
    public readonly record struct Shot(Vector2 Centre, Vector2 Direction, float Depth, float Length, float Width, float Alpha);

    public const int ShotCount = 24;
    /// <summary>
    /// Records only whether Configure received a non-null texture; the texture itself is not kept.
    /// </summary>
    private bool _available;
    private Vector2[] _sources = System.Array.Empty<Vector2>();
    private float _age = 10f;
    /// <summary>
    /// Only the first source must lie inside the bounds. Each shot's own source is checked again in
    /// Sample.
    /// </summary>
    public bool CanProject => _available && _sources.Length > 0 && new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
    public bool Active => CanProject && _age >= 0.3f && _age < 1.2f;
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore; ClipContents = true; ZIndex = 10;
    }
    public void Configure(Texture2D? texture) => _available = texture is not null;
    public void SetPose(float age, Vector2[] sources, Rect2 bounds)
    {
        Position = bounds.Position; Size = bounds.Size;
        // The caller's array is kept and shifted in place into local coordinates, so the caller
        // sees its array altered too.
        _sources = sources; for (int i = 0; i < _sources.Length; i++) _sources[i] -= Position;
        _age = age; QueueRedraw();
    }
    public void Stop() { _age = 10f; QueueRedraw(); }
    public Shot? Sample(int index, float age)
    {
        if (!CanProject || index < 0 || index >= ShotCount) return null;
        // Shots launch in groups of three. Index 23 starts at 0.3 + 7*0.078 + 2*0.013 = 0.872 and,
        // with duration 0.274, ends at 1.146, inside the 1.2 cut-off of Active.
        float start = 0.3f + (index / 3) * 0.078f + (index % 3) * 0.013f;
        float duration = 0.22f + (index % 4) * 0.018f;
        float phase = (age - start) / duration;
        if (phase < 0f || phase >= 1f) return null;
        // Sources are shared round-robin by index.
        var source = _sources[index % _sources.Length];
        if (!new Rect2(Vector2.Zero, Size).HasPoint(source)) return null;
        // Targets fan out up to 105 px either side of the first source and about 155 px below it.
        // They are kept 35 px from the sides, at least 25 px below the shot's own source, and 22
        // px above the bottom.
        float span = Mathf.Sin(index * 2.39996f) * 105f;
        var target = new Vector2(
            Mathf.Clamp(_sources[0].X + span, 35f, Size.X - 35f),
            Mathf.Clamp(_sources[0].Y + 155f + Mathf.Cos(index * 4.73f) * 35f, source.Y + 25f, Size.Y - 22f));
        // Squaring phase makes each shot start slow and speed up while it grows from 4 to 34 px
        // long and 0.7 to 2.2 px wide.
        float depth = phase * phase;
        var head = source.Lerp(target, depth);
        // The sideways wobble of up to 7 px peaks at mid-flight and is zero at both ends.
        head.X += Mathf.Sin(phase * Mathf.Pi) * Mathf.Sin(index * 5.1f) * 7f;
        return new Shot(head, (target - source).Normalized(), phase,
            Mathf.Lerp(4f, 34f, depth), Mathf.Lerp(0.7f, 2.2f, depth),
            Mathf.SmoothStep(0f, 0.08f, phase) * (1f - Mathf.SmoothStep(0.88f, 1f, phase)));
    }
    public override void _Draw()
    {
        if (!Active) return;
        for (int index = 0; index < ShotCount; index++)
        {
            if (Sample(index, _age) is not { } shot) continue;
            var front = shot.Centre + shot.Direction * shot.Length * 0.5f;
            var tail = shot.Centre - shot.Direction * shot.Length * 0.5f;
            // Layers are drawn in order: a wide dim glow, a red body, then a pale highlight on the
            // front 85%.
            DrawLine(tail, front, new Color(.7f, 0, 0, shot.Alpha * .22f), shot.Width + 3, true);
            DrawLine(tail, front, new Color(1, .025f, .015f, shot.Alpha), shot.Width + 1, true);
            DrawLine(tail.Lerp(front, .15f), front, new Color(1, .72f, .62f, shot.Alpha), shot.Width, true);
            // Three trailing dashes follow the tail, with spacing scaled by depth and alpha
            // stepping down 0.38, 0.28, 0.18.
            for (int echo = 0; echo < 3; echo++)
            {
                var last = tail - shot.Direction * (echo * 4 + 2) * (.4f + shot.Depth);
                var first = last - shot.Direction * 4 * (.4f + shot.Depth);
                DrawLine(last, first, new Color(1, .02f, .01f, shot.Alpha * (.38f - echo * .1f)),
                    Mathf.Max(.4f, shot.Width * (.7f - echo * .2f)), true);
            }
            // The last six shots, indices 18 to 23, add a short crosswise tick at their front near
            // the end of flight.
            if (index >= 18 && shot.Depth > .86f)
            {
                var normal = new Vector2(-shot.Direction.Y, shot.Direction.X) * 4;
                DrawLine(front - normal, front + normal, new Color(1, .18f, .1f, shot.Alpha * .65f), 1, true);
            }
        }
    }
}
