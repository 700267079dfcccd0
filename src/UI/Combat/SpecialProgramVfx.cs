/*
 * Draws a program travelling between two points on a caller's canvas as a wavy trail of code
 * tokens, with connecting lines except in the infection style, then an impact burst at the target.
 * The caller passes the age in seconds: the trail runs for TravelSeconds and the impact for
 * ImpactSeconds after that. Samples inside any given area, grown by 10 pixels, are skipped. The
 * font is created on first use, and Release disposes it.
 */
using System.Collections.Generic;
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>Draws extrinsic program motion independently of the battle frame being transformed.</summary>
public sealed class SpecialProgramVfx
{
    public const float TravelSeconds = .30f, ImpactSeconds = .26f;
    private static readonly string[] Tokens = { "0x", "01", "{}", "AF", "//" };
    private Font _font;
    private Font Font => _font ??= new SystemFont { FontNames = new[] { "Consolas", "Menlo", "monospace" } };

    /// <summary>Returns the hold intentionally added for an already-commissioned coordinated salvo.</summary>
    public static float Travel(TravelVisual visual) => visual == TravelVisual.Coordinated ? 1.1f : TravelSeconds;

    public void Release() { _font?.Dispose(); _font = null; }

    public void Draw(Control canvas, Vector2 from, Vector2 to, float age, TravelVisual visual, IReadOnlyList<Rect2> areas)
    {
        bool infection = visual == TravelVisual.Infection;
        var color = infection ? new Color("82cf40") : new Color("df304c");
        var delta = to - from;
        var direction = delta.Normalized();
        var normal = direction.Orthogonal();
        // The path is a straight line plus a sideways wave scaled by sin(t·π), so it is zero at
        // both ends; the age term makes the wave crawl.
        Vector2 Point(float t) => from + delta * t + normal * Mathf.Sin(t * 28f - age * 15f)
            * (infection ? 4f : 15f) * Mathf.Sin(t * Mathf.Pi);
        float head = Mathf.Clamp(age / TravelSeconds, 0f, 1f);
        // The head runs from 0 to 1 over 0.30 s and the tail trails 0.14 s behind; at age 0.2 the
        // head is 0.667 and the tail 0.2, so samples 10 to 31 are drawn.
        float tail = Mathf.Clamp((age - .14f) / TravelSeconds, 0f, 1f);
        for (int i = 0; i < 48; i++)
        {
            float progress = i / 47f;
            if (progress < tail || progress > head) continue;
            var point = Point(progress);
            if (Protected(point, areas)) continue;
            // The tip sample is drawn at 0.25 opacity and reaches full opacity 0.05 behind it.
            float alpha = Mathf.Min(1f, (head - progress) * 15f + .25f);
            // Each line runs back to the previous sample, clamped to the tail, so the trail never
            // starts before it.
            if (!infection && i > 0) canvas.DrawLine(Point(Mathf.Max(tail, (i - 1) / 47f)), point,
                new Color(color, alpha * .6f), 2f, true);
            // Every third sample draws a token turned to face the travel direction, cycling
            // through the five strings.
            if (i % 3 == 0)
            {
                canvas.DrawSetTransform(point, direction.Angle(), Vector2.One);
                canvas.DrawString(Font, Vector2.Zero, Tokens[(i / 3) % Tokens.Length], HorizontalAlignment.Left,
                    -1f, infection ? 11 : 12, new Color(color, alpha));
                canvas.DrawSetTransform(Vector2.Zero);
            }
        }
        if (age < TravelSeconds) return;
        // Impact runs from 0 to 1 over ImpactSeconds; after that, fade stays at 0 and the burst is
        // drawn fully transparent.
        float impact = (age - TravelSeconds) / ImpactSeconds, fade = Mathf.Max(0f, 1f - impact);
        if (infection)
        {
            // Eight bars fly out from 8 to 43 px, with an expanding ring and four faint horizontal
            // scan bars.
            for (int i = 0; i < 8; i++)
                canvas.DrawRect(new Rect2(to + Vector2.FromAngle(i * Mathf.Tau / 8f) * (8f + impact * 35f),
                    new Vector2(7, 3)), new Color(color, fade * .8f));
            canvas.DrawArc(to, 18f + impact * 24f, 0f, Mathf.Tau, 32, new Color(color, fade * .65f), 3f, true);
            for (int i = 0; i < 4; i++) canvas.DrawRect(new Rect2(to + new Vector2(-24f, -18f + i * 10f),
                new Vector2(48f, 3f)), new Color(color, fade * .18f));
        }
        else for (int spiral = 0; spiral < 2; spiral++)
        {
            // Two elliptical arcs, 32 by 22 px and half a turn apart, each spanning 1.4π, rotate
            // one full turn during the impact.
            float start = impact * Mathf.Tau + spiral * Mathf.Pi;
            Vector2 Wrap(int step)
            {
                float theta = start + step / 24f * Mathf.Pi * 1.4f;
                return to + new Vector2(Mathf.Cos(theta) * 32f, Mathf.Sin(theta) * 22f);
            }
            for (int i = 1; i <= 24; i++) canvas.DrawLine(Wrap(i - 1), Wrap(i), new Color(color, fade * .65f), 2f, true);
        }
    }

    private static bool Protected(Vector2 point, IReadOnlyList<Rect2> areas)
    {
        foreach (var area in areas) if (area.Grow(10f).HasPoint(point)) return true;
        return false;
    }
}
