/*
 * Renders an animated attack beam on a Godot Control: six lanes of code fragments moving from one
 * point to another, then an impact burst at the target. Draw turns the caller-supplied age into a
 * leading and trailing edge, places each fragment along the axis with FragmentProgress, and skips
 * any outside that window or inside a protected rectangle. Once age reaches TravelSeconds, Impact
 * draws a fading burst whose progress t runs from 0 to 1 over DissipationSeconds. No animation
 * state is kept, so the caller passes the current age on every redraw.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace CyberHacker.UI.Combat;

/// <summary>Draws a stream of code fragments travelling from a source to a target, followed by an impact burst at the target.</summary>
public sealed class CodeStream
{
    public readonly record struct Palette(Color Body, Color Core, Color Code)
    {
        public Color Body { get; init; } = Body;
        public Color Core { get; init; } = Core;
        public Color Code { get; init; } = Code;
    }
    public const float Width = 120, EnemyWidth = 20;
    public const float Pacing = 1.2f, TravelSeconds = 0.28800002f, DissipationSeconds = 0.312f;
    public const int Lanes = 6, FragmentsPerLane = 18;
    public static readonly Palette Player = new(new("07555e"), new("168c99"), new("63e5df"));
    public static readonly Palette Hostile = new(new("631c2a"), new("b34124"), new("ff9860"));
    static readonly string[] Fragments = ["0x", "01", "{ }", "AF", "//", "<>", "F3", "10", "A7", "{", "1F", ">"];
    readonly Font _font = new SystemFont { FontNames = ["Consolas", "Menlo", "monospace"] };
    /// <summary>
    /// Each lane advances 3.5 + 0.17·lane progress units per Pacing second, and lower indices start
    /// further back. For example, index 14 in lane 0 sits at 0 when age is 0, and index 0 starts at
    /// -1.33.
    /// </summary>
    public static float FragmentProgress(int index, int lane, float age) => (index - 14) * 0.095f + lane * 0.013f + age / Pacing * (3.5f + lane * 0.17f);
    /// <summary>
    /// A player beam narrows from ramWidth at the source to EnemyWidth at the target, and a hostile
    /// beam does the reverse. For example, a player beam at progress 0.5 with width 120 is 70 wide.
    /// </summary>
    public static float WidthAt(float progress, bool hostile, float ramWidth = Width) => Mathf.Lerp(ramWidth, EnemyWidth, (hostile ? 1f - Mathf.Clamp(progress, 0f, 1f) : Mathf.Clamp(progress, 0f, 1f)));
    /// <summary>
    /// Angles beyond ±90° are turned by π so the text never renders upside down.
    /// </summary>
    static float ReadableAngle(Vector2 direction) { var angle = direction.Angle(); return angle > Mathf.Pi * .5f ? angle - Mathf.Pi : angle < -.5f * Mathf.Pi ? angle + Mathf.Pi : angle; }
    public static float LeadingEdge(float age) => Mathf.Clamp(age / TravelSeconds, 0, 1);
    /// <summary>
    /// Both edges are clamped to 0..1, and the tail lags the lead by 0.204 s. At age 0.3 the lead
    /// is 1 and the tail is about 0.33.
    /// </summary>
    public static float TrailingEdge(float age) => Mathf.Clamp((age - 0.20400001f) / TravelSeconds, 0, 1);
    public void Draw(Control canvas, Vector2 from, Vector2 to, float age, bool hostile, bool firewall, bool integrity, float width = Width, IReadOnlyList<Rect2>? protectedAreas = null, bool drawTravel = true, bool drawImpact = true, int fragmentStride = 1)
    {
        // An axis shorter than 1 px also skips the impact.
        var axis = to - from; var length = axis.Length(); if (length < 1f) return;
        var dir = axis / length; var normal = dir.Orthogonal();
        var lead = LeadingEdge(age); var tail = TrailingEdge(age);
        var p = hostile ? Hostile : Player;

        // Travel fragments fade out between ages 0.384 and 0.6.
        var travelFade = 1f - Mathf.SmoothStep(.384f, .6f, age);
        if (drawTravel && (lead - tail) * length > 2f && travelFade > 0f)
        {
            for (var lane = 0; lane < Lanes; lane++)
            for (var i = 0; i < FragmentsPerLane; i += Math.Max(1, fragmentStride))
            {
                var progress = FragmentProgress(i, lane, age);
                if (progress < tail || progress > lead) continue;
                var laneWidth = WidthAt(progress, hostile, width);
                // Lanes are centred on 2.5, so lane 0 sits at -0.4·laneWidth, plus a small sine
                // wobble.
                var offset = (lane - 2.5f) * laneWidth * 0.16f + Mathf.Sin(progress * 13 - age / Pacing * (7 + lane) + lane * 2) * laneWidth * 0.025f;
                // Opacity is applied as the draw scale, so player fragments shrink as they near
                // the target.
                var opacity = Mathf.Lerp(.48f, 1f, hostile ? progress : 1f - progress);
                var point = from + axis * progress + normal * offset;
                var blocked = false;
                if (protectedAreas is not null)
                    foreach (var area in protectedAreas) if (area.Grow(12).HasPoint(point)) { blocked = true; break; }
                if (blocked) continue;
                // Alpha is 0.3 at the leading edge and reaches full strength about 0.04 progress
                // behind it.
                var alpha = travelFade * Mathf.Min(1, (lead - progress) * 18 + .3f);
                var color = new Color(lane == 1 ? p.Code.Lightened(.14f) : p.Code, alpha);
                canvas.DrawSetTransform(point, ReadableAngle(dir), Vector2.One * opacity);
                // Every fourth fragment becomes an outlined bar 14, 17 or 20 px wide.
                if ((i + lane) % 4 == 0) { canvas.DrawRect(new(-8, -2, 14 + i % 3 * 3, 4), new(p.Core, alpha * .8f)); canvas.DrawRect(new(-8, -2, 14 + i % 3 * 3, 4), color, false, 1); }
                else canvas.DrawString(_font, new(-8, 4), Fragments[(i + lane * 3) % Fragments.Length], HorizontalAlignment.Left, -1, 16, color);
            }
            // Resets the transform so later drawing on the canvas is not offset.
            canvas.DrawSetTransform(Vector2.Zero);
        }

        // For a player beam the burst size uses EnemyWidth; for a hostile beam it uses the full
        // width.
        if (drawImpact && age >= TravelSeconds)
            Impact(canvas, to, dir, normal, (age - TravelSeconds) / DissipationSeconds, p, hostile, firewall, integrity, WidthAt(1, hostile, width));
    }

    void Impact(Control canvas, Vector2 to, Vector2 direction, Vector2 normal, float t, Palette palette, bool hostile, bool firewall, bool integrity, float width)
    {
        var fade = Mathf.Max(0f, 1f - t);
        if (fade <= 0f) return;
        if (firewall)
        {
            var wall = new Color(.25f, .85f, 1, fade * .85f);
            // The arc spans π to τ, the half above the target in y-down coordinates, and grows by
            // 12 px over the burst. It is drawn as a wide translucent stroke followed by a thin
            // solid one.
            canvas.DrawArc(to, width * .55f + 12 * t, Mathf.Pi, Mathf.Tau, 24, new(wall, fade * .15f), 9, true);
            canvas.DrawArc(to, width * .55f + 12 * t, Mathf.Pi, Mathf.Tau, 24, wall, 2, true);
        }
        for (var i = 0; i < (integrity ? 9 : 6); i++)
        {
            var spread = (i % 2 == 0 ? 1 : -1) * (10 + i % 4 * 8) * (1f + t);
            // Hostile hits without integrity scatter backwards along the beam direction.
            var p = to + normal * spread + direction * ((hostile && !integrity ? -1 : 1) * (4 + 35f * t) + i % 3 * 5);
            canvas.DrawSetTransform(p, ReadableAngle(direction) + (i % 3 - 1) * .12f);
            var color = hostile && !integrity ? new Color(.3f, .8f, .9f, fade * .7f) : new Color(palette.Code, fade);
            canvas.DrawString(_font, Vector2.Zero, Fragments[i * 3 % Fragments.Length], HorizontalAlignment.Left, -1, integrity ? 15 : 13, color);
        }
        canvas.DrawSetTransform(Vector2.Zero);
        if (integrity || !hostile)
            for (var i = 0; i < 3; i++)
            {
                var p = to + new Vector2(-width * .55f + i % 2 * 9, -14 + i * 12);
                canvas.DrawRect(new(p, new(width * (.7f - .12f * i), hostile ? 4 : 3)), new(palette.Core, fade * .65f));
            }
    }
}
