/*
 * Draws a brief effect that shows either green repair pulses running from a second source point to
 * each target or, when no repair is running, a falling orange strike. A caller sets availability
 * and targets, then calls SetPose with the strike age, the repair time, two source points in
 * parent coordinates and the bounds. SetPose moves the sources into local space and queues a
 * redraw. Stop sets both timers to 10 so that neither branch draws.
 */
using System;
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>Draws a falling energy strike and its repair pulses towards targets.</summary>
public partial class IncidentResponseEnergyStrike : Control
{
    private bool _available;
    private float _age = 10f, _repair = 10f;
    private readonly Vector2[] _sources = new Vector2[2];
    private Vector2[] _targets = Array.Empty<Vector2>();

    /// <summary>
    /// The first source must lie inside the control's local rectangle, so a strike that starts
    /// outside the bounds draws nothing, and that includes the repair pulses.
    /// </summary>
    public bool CanProject => _available && new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
    public bool Active => CanProject && _age >= 0.24f && _age < 0.85f;
    /// <summary>
    /// Depth ramps from 0 to 1 as age runs from 0.24 to 0.66. For example, age 0.45 gives a Depth
    /// of 0.5, which squares to 0.25 and moves Centre 33.75 down.
    /// </summary>
    public float Depth => Mathf.Clamp((_age - 0.24f) / 0.42f, 0f, 1f);
    public Vector2 Centre => _sources[0] + new Vector2(0f, 135f) * Depth * Depth;
    public float Length => Mathf.Lerp(5f, 48f, Depth * Depth);
    public int RepairTargetCount => _targets.Length;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore; ClipContents = true; ZIndex = 10;
    }
    public void Configure(bool available) => _available = available;
    public void SetRepairTargets(Vector2[] targets) => _targets = targets;
    public void SetPose(float age, float repair, Vector2[] sources, Rect2 bounds)
    {
        Position = bounds.Position; Size = bounds.Size;
        _age = age; _repair = repair;
        // The sources array must hold at least two points, or indexing throws.
        for (int i = 0; i < 2; i++) _sources[i] = sources[i] - Position;
        QueueRedraw();
    }
    public void Stop() { _age = _repair = 10f; _targets = Array.Empty<Vector2>(); QueueRedraw(); }

    public override void _Draw()
    {
        if (!CanProject) return;
        if (_repair < 1.1f)
        {
            // The pulse rises from 0 to 1 at repair 0.55 and falls back to 0 at 1.1.
            float pulse = Mathf.Sin(Mathf.Clamp(_repair / 1.1f, 0f, 1f) * Mathf.Pi);
            foreach (Vector2 target in _targets)
            {
                // Targets stay in parent coordinates until they are shifted here.
                Vector2 local = target - Position, source = _sources[1];
                if (source.DistanceTo(local) > 8f)
                {
                    DrawLine(source, local, new Color(0.15f, 1f, 0.55f, pulse * .13f), 3f, true);
                    // The dot reaches the target at repair 0.7 and stays there afterwards.
                    DrawCircle(source.Lerp(local, Mathf.Clamp(_repair / .7f, 0f, 1f)), 3f, new Color(.7f, 1f, .8f, pulse));
                }
                DrawArc(local, 11f + _repair * 7f, 0f, Mathf.Tau, 32, new Color(.3f, 1f, .6f, pulse * .65f), 2f, true);
            }
            return;
        }
        if (!Active) return;
        // The strike fades in over age 0.24 to 0.28 and fades out over 0.65 to 0.85.
        float visible = Mathf.SmoothStep(.24f, .28f, _age) * (1f - Mathf.SmoothStep(.65f, .85f, _age));
        float thickness = Mathf.Lerp(.7f, 5f, Depth * Depth);
        // The head sits Length/2 further down the screen than Centre, as the leading tip.
        Vector2 head = Centre + new Vector2(0f, Length * .5f), tail = Centre - new Vector2(0f, Length * .5f);
        DrawLine(tail - new Vector2(0f, Length * .5f), head, new Color(1f, .12f, .015f, visible * .16f), thickness + 8f, true);
        DrawColoredPolygon(new[] { head, tail + new Vector2(thickness * .6f, 0f), tail - new Vector2(thickness * .6f, 0f) }, new Color(1f, .28f, .03f, visible));
        DrawLine(tail.Lerp(head, .25f), head, new Color(1f, .9f, .65f, visible), thickness, true);
        // The flare at the head shrinks to zero radius by age 0.85.
        if (_age > .6f) DrawCircle(head, 7f * (1f - Mathf.SmoothStep(.6f, .85f, _age)), new Color(1f, .65f, .15f, visible * .7f));
    }
}
