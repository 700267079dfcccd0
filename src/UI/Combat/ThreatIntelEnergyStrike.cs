/*
 * Draws a timed burst of fifteen amber streaks from the first source point toward the control's
 * bottom edge. A caller sets the age with SetPose and passes sources in parent coordinates, which
 * are shifted into local space. Configure turns drawing on or off, and Stop moves the age past the
 * active window so nothing draws.
 */
namespace CyberHacker.UI.Combat;
using Godot;

/// <summary>
/// Clipped self-contained artillery burst. Streaks are launched from the first source point
/// and fall toward the bottom edge of the control, staggered in time and fading at the end.
/// </summary>
public partial class ThreatIntelEnergyStrike : Control {
    bool _available;
    /// <summary>
    /// Starting at 10 keeps Active false until SetPose supplies an age.
    /// </summary>
    float _age = 10f;
    Vector2[] _sources = System.Array.Empty<Vector2>();

    public bool CanProject => _available && _sources.Length > 0 && new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
    /// <summary>
    /// The last streak starts at 0.25 + 14 × 0.034 = 0.726 and ends 0.51 later at 1.236, inside
    /// this window.
    /// </summary>
    public bool Active => CanProject && _age >= .25f && _age < 1.30f;
    public int LogicalEmissions => 15;

    public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; ClipContents = true; ZIndex = 10; }
    public void Configure(bool available) { _available = available; }
    public void SetPose(float age, Vector2[] sources, Rect2 bounds) {
        Position = bounds.Position; Size = bounds.Size;
        _sources = new Vector2[sources.Length];
        for (int i=0;i<sources.Length;i++) _sources[i] = sources[i] - Position;
        _age = age; QueueRedraw();
    }
    public void Stop() { _age = 10f; QueueRedraw(); }

    public override void _Draw() {
        if (!Active) return;
        Vector2 launch = _sources[0];
        Color amber = new(1f,.65f,.035f);
        for (int index=0; index<LogicalEmissions; index++) {
            // Each streak starts 0.034 after the one before and lasts 0.51; index 2 at age 0.5
            // gives (0.5 − 0.318) / 0.51 ≈ 0.36.
            float local = (_age - .25f - index * .034f) / .51f;
            if (local < 0f || local > 1f) continue;
            // Squaring makes each streak speed up as it falls.
            float t = local * local;
            Vector2 target = new(launch.X + Mathf.Sin(index * 2.7f) * 125f, Size.Y - 10f);
            Vector2 end = launch.Lerp(target, t);
            // The tail trails the head by 0.14 of the path and is clamped to the launch point.
            Vector2 start = launch.Lerp(target, Mathf.Max(0f, t - .14f));
            float width = 1f + 3f * t;
            // Alpha drops to zero over the last 15% of each streak's life.
            float alpha = 1f - Mathf.SmoothStep(.85f, 1f, local);
            DrawLine(start,end,new Color(amber,alpha * .30f),width*2f,true);
            DrawLine(start,end,new Color(amber,alpha),width,true);
            DrawLine(start.Lerp(end,.55f),end,new Color(1,1,.8f,alpha),width*.35f,true);
        }
    }
}
