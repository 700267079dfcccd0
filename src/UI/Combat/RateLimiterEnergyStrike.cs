using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// Throttled packet volley: packets leave the first source point in bursts of three, with a gap
/// after each burst, and fall toward the RAM row as gated bars.
/// </summary>
public partial class RateLimiterEnergyStrike : Control
{
    private bool _available;
    /// <summary>
    /// 10 lies past the Active window, so nothing draws until SetPose supplies an age.
    /// </summary>
    private float _age = 10f;
    private Vector2[] _sources = System.Array.Empty<Vector2>();
    public bool CanProject => _available && _sources.Length > 0 && new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
    public bool Active => CanProject && _age >= 0.25f && _age < 1.3f;
    public int LogicalEmissions => 12;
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
        // Stored relative to the bounds, so CanProject can test sources against a rectangle at the
        // origin.
        for (var i = 0; i < sources.Length; i++) _sources[i] = sources[i] - Position;
        _age = age;
        QueueRedraw();
    }
    public void Stop() { _age = 10f; QueueRedraw(); }
    public override void _Draw()
    {
        if (!Active) return;
        var source = _sources[0];
        var red = new Color(1f, .22f, .16f, 1f);
        for (var i = 0; i < LogicalEmissions; i++)
        {
            // Packets within a burst start .03 apart and each burst waits .12 more; the last
            // (i=11) starts at .25 + .33 + .36 = .94 and ends at 1.28, inside the Active window.
            var local = (_age - .25f - i * .03f - i / 3 * .12f) / .34f;
            if (local < 0f || local > 1f) continue;
            var eased = local * local;
            var lane = i % 3 - 1;
            var point = source.Lerp(source + new Vector2(lane * 46f + Mathf.Sin(i * 1.9f) * 30f, 90f + i / 3 * 9f), eased);
            var w = 4f + 10f * eased;
            // Full opacity until 80% of a packet's run, then fades to zero.
            var alpha = 1f - Mathf.SmoothStep(.8f, 1f, local);
            DrawRect(new Rect2(point - new Vector2(w, 2f), new Vector2(w * 2f, 4f)), new Color(red, alpha), true);
            DrawLine(point + new Vector2(-w - 3f, -5f), point + new Vector2(-w - 3f, 5f), new Color(1f, .85f, .7f, alpha), 1.2f, true);
            DrawLine(point + new Vector2(w + 3f, -5f), point + new Vector2(w + 3f, 5f), new Color(1f, .85f, .7f, alpha), 1.2f, true);
        }
    }
}
