using Godot;
using System;

namespace CyberHacker.UI;

/// <summary>
/// Flatline graphic. One pulse travels left to right, collapses into a straight
/// line held in amber-red, then the process stops.
/// </summary>
public partial class FlatlineSignal : Control
{
    private const double Duration = 1.6;
    private double _elapsed;

    /// <summary>Reduced-motion starts on the terminal frame rather than animating.</summary>
    [Export] public bool Animate { get; set; } = true;
    public bool Settled => _elapsed >= Duration;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        if (!Animate)
        {
            // With Animate off, the first draw shows the final frame: red, with the trace on the
            // baseline.
            _elapsed = Duration;
            SetProcess(false);
        }
    }

    public override void _Process(double delta)
    {
        // Capping at Duration keeps progress at most 1 and lets Settled turn true exactly once,
        // which stops processing.
        _elapsed = Math.Min(Duration, _elapsed + delta);
        QueueRedraw();
        if (Settled) SetProcess(false);
    }

    public override void _Draw()
    {
        float progress = (float)(_elapsed / Duration);
        // The colour reaches full red at progress 0.5 (0.8 s), because progress is doubled and
        // clamped.
        var colour = new Color("75ced2").Lerp(new Color("ef665c"), Mathf.Clamp(progress * 2f, 0f, 1f));
        var points = new Vector2[101];
        for (int i = 0; i < points.Length; i++)
        {
            float x = i / 100f;
            // Early life around the pulse, then the trace collapses to the baseline
            // and holds there as a straight line for the rest of the animation.
            float flatten = progress < 0.7f ? 1f : (1f - progress) / 0.3f;
            // The envelope peaks at x = 0.47 and falls to zero at 0.32 and 0.62.
            float pulse = x > 0.32f && x < 0.62f
                ? Mathf.Sin((x - 0.32f) * 55) * (1f - Mathf.Abs(x - 0.47f) / 0.15f)
                : 0f;
            float ripple = progress > 0.25f && progress < 0.7f ? Mathf.Sin(x * 160 + progress * 12) * 0.15f : 0f;
            // The baseline is at half height and the swing is at most 0.4 of it. The flatten
            // factor drops from 1 at progress 0.7 to 0 at 1.0, e.g. 0.5 at 0.85.
            points[i] = new Vector2(x * Size.X, Size.Y * (0.5f + flatten * (pulse + ripple) * 0.4f));
        }
        DrawPolyline(points, new Color(colour, 0.12f), 7, true);
        DrawPolyline(points, colour, 2, true);
    }
}
