/*
 * Draws a green energy effect over a screen rectangle, driven by timings the caller passes in.
 * Callers set availability with Configure and optional repair targets, then call SetPose each
 * frame with global sources and bounds. While the repair timer is under 1.10, only repair beams
 * from the fifth source are drawn; otherwise the staggered packet volley is drawn. Stop pushes
 * both timers past every window and clears targets, so nothing draws.
 */
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// Pure-drawn antivirus pulse-blaster energy. Each finger gets its own rapid
/// green packet release, while all four cohere into a second, readable volley.
/// </summary>
public partial class AntivirusEnergyStrike : Control
{
    bool _available;
    float _age = 10f, _repair = 10f;
    /// <summary>
    /// Local-space sources: indices 0 to 3 launch packets, index 4 anchors repair beams and the
    /// CanProject bounds test.
    /// </summary>
    readonly Vector2[] _sources = new Vector2[5];
    Vector2[] _targets = System.Array.Empty<Vector2>();

    public bool CanProject => _available && new Rect2(Vector2.Zero, Size).HasPoint(_sources[4]);
    public bool Active => CanProject && _age >= 0.24f && _age < 1.20f;
    /// <summary>
    /// Eases 0 to 1 over ages 0.24 to 0.66; at age 0.45 it gives 0.21/0.42 = 0.5.
    /// </summary>
    public float Depth => Mathf.Clamp((_age - 0.24f) / 0.42f, 0f, 1f);
    public Vector2 Centre => _sources[0] + new Vector2(-42, 95) * Depth * Depth;
    public float Length => Mathf.Lerp(4f, 30f, Depth * Depth);
    public int RepairTargetCount => _targets.Length;

    public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; ClipContents = true; ZIndex = 10; }

    public void Configure(bool available) => _available = available;
    public void SetRepairTargets(Vector2[] targets) => _targets = targets;
    public void SetPose(float age, float repair, Vector2[] sources, Rect2 bounds)
    {
        Position = bounds.Position;
        Size = bounds.Size;
        _age = age;
        _repair = repair;
        // Needs at least five sources in the same global space as bounds; subtracting Position
        // makes them local.
        for (int i = 0; i < 5; ++i) _sources[i] = sources[i] - Position;
        QueueRedraw();
    }
    public void Stop() { _age = _repair = 10f; _targets = System.Array.Empty<Vector2>(); QueueRedraw(); }
    public override void _Draw()
    {
        if (!CanProject) return;
        if (_repair < 1.10f)
        {
            // Fade rises and falls as a half sine, peaking at repair 0.55.
            float ra = Mathf.Sin(Mathf.Clamp(_repair / 1.10f, 0f, 1f) * Mathf.Pi);
            foreach (var global in _targets)
            {
                var target = global - Position;
                var orangeOrigin = _sources[4];
                if (orangeOrigin.DistanceTo(target) > 8f)
                {
                    DrawLine(orangeOrigin, target, new Color(.1f, 1f, .25f, ra * .16f), 3f, true);
                    // The dot reaches the target at repair 0.70 and stays there.
                    DrawCircle(orangeOrigin.Lerp(target, Mathf.Clamp(_repair / .70f, 0f, 1f)), 3f, new Color(.5f, 1, .7f, ra));
                }
                DrawArc(target, 11f + _repair * 7f, 0, Mathf.Tau, 32, new Color(.3f, 1f, .5f, ra * .7f), 2f, true);
            }
            return;
        }
        if (!Active) return;
        for (int k = 0; k < 8; ++k)
        {
            // Each packet starts 0.055 later than the previous one; k=5 starts at age 0.515 and
            // draws until 1.035.
            float age = _age - (.24f + k * .055f);
            if (age < 0 || age > .52f) continue;
            float t = Mathf.Clamp(age / .42f, 0f, 1f);
            float alpha = Mathf.SmoothStep(0f, .04f, age) * (1f - Mathf.SmoothStep(.37f, .52f, age));
            int finger = k % 4;
            var origin = _sources[finger];
            // For k=5 (finger 1) this gives (-3.5, 107); fingers fan out sideways, the second four
            // shift right by 12 and odd packets travel further.
            var travelDir = new Vector2((finger - 1.5f) * 31f + (k / 4) * 12, 95 + (k % 2) * 12);
            var p = origin + travelDir * t * t;
            float l = Mathf.Lerp(4f, 30f, t * t), w = Mathf.Lerp(.5f, 3f, t * t);
            // Shrinking X keeps packets pointing mostly downward on slanted paths.
            var d = new Vector2(travelDir.X * .18f, travelDir.Y).Normalized();
            Vector2 n = new Vector2(d.Y, -d.X), tip = p + d * l * .5f, rear = p - d * l * .5f;
            DrawLine(rear - d * l * .8f, rear, new Color(.1f, 1f, .2f, alpha * .25f), w + 2, true);
            DrawLine(rear - d * l * .65f, rear, new Color(.45f, 1f, .5f, alpha * .8f), Mathf.Max(.7f, w * .6f), true);
            // Light and dark triangles shade the two sides of the arrowhead.
            DrawColoredPolygon(new[] { tip, rear + n * w, rear }, new Color(.8f, .95f, .85f, alpha));
            DrawColoredPolygon(new[] { tip, rear, rear - n * w }, new Color(.17f, .4f, .25f, alpha));
            DrawLine(rear, tip, new Color(.7f, 1f, .8f, alpha), .7f, true);
        }
    }
}
