using System.Collections.Generic;
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// Draws the program visuals that show a result on the target: a shattered firewall, a frost
/// wave, a containment cage, a heavy ripple, a penetrating lance and a root burst. Each travels
/// from the program to the target, then plays its result there.
/// </summary>
public sealed class ProgramResultVfx
{
    public static bool Handles(TravelVisual visual) => visual is TravelVisual.FirewallShatter or TravelVisual.FrostWave
        or TravelVisual.Containment or TravelVisual.HeavyRipple or TravelVisual.Penetration or TravelVisual.RootBurst;
    /// <summary>Seconds until the visual reaches the target.</summary>
    public static float Travel(TravelVisual visual) => visual switch
    {
        TravelVisual.FrostWave => .40f,
        TravelVisual.HeavyRipple => .36f,
        TravelVisual.Penetration => .26f,
        TravelVisual.RootBurst => .34f,
        _ => .30f,
    };
    /// <summary>
    /// Seconds the result plays after arrival. Penetration's lance keeps going through the target
    /// for the half second CombatAnimationLayer.CaptureDeath adds to its arrival, and a little more.
    /// </summary>
    public static float Impact(TravelVisual visual) => visual switch
    {
        TravelVisual.FrostWave => .45f,
        TravelVisual.Containment => .55f,
        TravelVisual.HeavyRipple => .45f,
        TravelVisual.Penetration => .62f,
        TravelVisual.RootBurst => .48f,
        _ => .40f,
    };

    public void Draw(Control canvas, Vector2 from, Vector2 to, Vector2 artwork, float age, TravelVisual visual, IReadOnlyList<Rect2> areas)
    {
        var travel = Travel(visual);
        var progress = Mathf.Clamp(age / travel, 0f, 1f);
        // Runs 0 to 1 over the result and is negative before arrival.
        var result = (age - travel) / Impact(visual);
        var fade = Mathf.Clamp(1f - result, 0f, 1f);
        var direction = (to - from).Normalized(); var normal = direction.Orthogonal();
        var half = artwork * .5f;
        var color = visual switch
        {
            TravelVisual.FirewallShatter => new Color("63dfff"),
            TravelVisual.FrostWave => new Color("b8f1ff"),
            TravelVisual.Containment => new Color("51d8ff"),
            TravelVisual.HeavyRipple => new Color("ff8528"),
            TravelVisual.Penetration => new Color("ff4c6a"),
            _ => new Color("bb65ef"),
        };
        void Line(Vector2 a, Vector2 b, Color tint, float width)
        {
            // Segments touching a protected label are skipped, like the other program visuals.
            foreach (var area in areas) if (area.Grow(6f).HasPoint(a) || area.Grow(6f).HasPoint(b)) return;
            canvas.DrawLine(a, b, new Color(tint, tint.A * .15f), width + 4f, true);
            canvas.DrawLine(a, b, tint, width, true);
        }
        if (result < 0f)
        {
            // Travel: the head eases toward the target with a tail of .18 of the path behind it.
            var head = visual == TravelVisual.Penetration ? progress : progress * progress * (3f - 2f * progress);
            var tail = Mathf.Max(0f, head - .18f);
            if (visual == TravelVisual.FrostWave)
            {
                // A widening front of frost moves along the path.
                var front = from.Lerp(to, head); var width = 10f + 30f * head;
                for (var i = 0; i < 5; i++) Line(front + normal * (i - 2) * width * .5f - direction * 6f, front + normal * (i - 2) * width * .5f, new Color(color, .85f), 1.5f);
                Line(from.Lerp(to, tail), front, new Color(color, .45f), 2f);
            }
            else if (visual == TravelVisual.RootBurst)
            {
                // The root snakes toward the target.
                for (var i = 1; i <= 12; i++)
                {
                    float a = tail + (head - tail) * (i - 1) / 12f, b = tail + (head - tail) * i / 12f;
                    Line(from.Lerp(to, a) + normal * Mathf.Sin(a * 24f) * 9f, from.Lerp(to, b) + normal * Mathf.Sin(b * 24f) * 9f, color, 2f);
                }
            }
            else Line(from.Lerp(to, tail), from.Lerp(to, head), color, visual == TravelVisual.HeavyRipple ? 6f : visual == TravelVisual.Penetration ? 1.5f : 3f);
            return;
        }
        if (result > 1f) return;
        switch (visual)
        {
            case TravelVisual.FirewallShatter:
                // A hexagonal shield appears over the target and breaks into shards flying outward.
                for (var i = 0; i < 6; i++)
                {
                    var a = to + Vector2.FromAngle(i * Mathf.Tau / 6f) * (half.X * .7f);
                    var b = to + Vector2.FromAngle((i + 1) * Mathf.Tau / 6f) * (half.X * .7f);
                    var push = (a + b - to * 2f).Normalized() * result * 42f;
                    Line(a + push, a.Lerp(b, .45f) + push, new Color(color, fade), 2f);
                    Line(a.Lerp(b, .55f) + push * 1.2f, b + push * 1.2f, new Color(color, fade * .8f), 2f);
                }
                break;
            case TravelVisual.FrostWave:
                // Six-armed frost crystals grow over the target, then melt away.
                for (var i = 0; i < 5; i++)
                {
                    var center = to + new Vector2(Mathf.Sin(i * 2.3f) * half.X * .6f, Mathf.Cos(i * 1.7f) * half.Y * .5f);
                    var arm = (6f + i % 3 * 4f) * Mathf.Min(1f, result * 3f);
                    for (var k = 0; k < 6; k++) Line(center, center + Vector2.FromAngle(k * Mathf.Tau / 6f + i) * arm, new Color(color, fade), 1.2f);
                }
                canvas.DrawCircle(to, half.X * .8f, new Color(color, fade * .12f));
                break;
            case TravelVisual.Containment:
            {
                // A cage closes from 1.4 times the artwork to its edge, bars first, then the frame.
                var close = Mathf.Lerp(1.4f, 1f, Mathf.Min(1f, result * 2.5f));
                var cage = new Rect2(to - half * close, artwork * close);
                for (var i = 0; i <= 6; i++)
                {
                    var x = cage.Position.X + cage.Size.X * i / 6f;
                    Line(new Vector2(x, cage.Position.Y), new Vector2(x, cage.End.Y), new Color(color, fade * .8f), 1.5f);
                }
                canvas.DrawRect(cage, new Color(color, fade), false, 2f);
                break;
            }
            case TravelVisual.HeavyRipple:
                // Three rings spread from the target, each a little later than the one before.
                for (var i = 0; i < 3; i++)
                {
                    var ring = Mathf.Clamp(result * 1.6f - i * .3f, 0f, 1f);
                    if (ring > 0f) canvas.DrawArc(to, 8f + ring * (half.X + 30f), 0f, Mathf.Tau, 40, new Color(color, (1f - ring) * fade), 4f - i, true);
                }
                break;
            case TravelVisual.Penetration:
            {
                // The lance passes through the target and runs on beyond it, leaving a hole.
                var beyond = to + direction * result * 160f;
                Line(to.Lerp(beyond, .4f), beyond, new Color(color, fade), 1.5f);
                canvas.DrawArc(to, 5f + result * 9f, 0f, Mathf.Tau, 20, new Color(color, fade), 2f, true);
                break;
            }
            default:
                // Roots branch out from the target in every direction.
                for (var i = 0; i < 7; i++)
                {
                    var angle = i * Mathf.Tau / 7f + .4f; var grow = Mathf.Min(1f, result * 2f);
                    var mid = to + Vector2.FromAngle(angle) * half.X * .45f * grow;
                    var end = mid + Vector2.FromAngle(angle + (i % 2 == 0 ? .5f : -.5f)) * half.X * .4f * grow;
                    Line(to, mid, new Color(color, fade), 2f);
                    Line(mid, end, new Color(color, fade * .8f), 1.5f);
                }
                break;
        }
    }
}
