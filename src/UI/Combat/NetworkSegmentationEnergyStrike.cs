/*
 * Draws a short burst of five wireframe quadrilaterals that grow as they fly from the first source
 * point toward the bottom edge, clipped to the control. SetPose moves the control to the given
 * bounds, turns the sources into local coordinates, stores the age and requests a redraw. Stop
 * sets the age to 10, which is outside the active window, so nothing is drawn. Configure must
 * enable the effect before anything draws.
 */
using System.Linq;
using Godot;

namespace CyberHacker.UI.Combat;

public partial class NetworkSegmentationEnergyStrike : Control {
    bool _available;
    float _age = 10;
    Vector2[] _sources = [];

    /// <summary>
    /// The first local source must lie inside the control's own rectangle.
    /// </summary>
    public bool CanProject => _available && _sources.Length > 0 && new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
    public bool Active => CanProject && _age is >= 0.25f and < 1.30f;
    public int LogicalEmissions => 5;

    public override void _Ready() {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        ZIndex = 10;
    }

    public void Configure(bool available) => _available = available;

    public void SetPose(float age, Vector2[] sources, Rect2 bounds) {
        Position = bounds.Position;
        Size = bounds.Size;
        // Position is assigned first because the sources are made local by subtracting it.
        _sources = [.. sources.Select(source => source - Position)];
        _age = age;
        QueueRedraw();
    }
    public void Stop() {
        _age = 10;
        QueueRedraw();
    }

    public override void _Draw() {
        if (!Active) return;
        Vector2 origin = _sources[0];
        Color color = new(0.02f, 0.70f, 1.00f, 1.00f);
        for (int index = 0; index < LogicalEmissions; index++) {
            // Each emission starts 0.13 later and takes 0.5 to finish. Index 4 runs from age 0.77
            // to 1.27, which is inside the 1.30 cutoff.
            float progress = (_age - 0.25f - index * 0.13f) / 0.5f;
            if (progress is < 0 or > 1) continue;
            float eased = progress * progress;
            // Targets spread by (index - 2) * 49, so they land from 98 left to 98 right of the
            // origin, 22 above the bottom.
            Vector2 center = origin.Lerp(new Vector2(origin.X + (index - 2) * 49, Size.Y - 22), eased);
            float size = 2 + 19 * eased;
            // The alpha fades only during the last 14% of each emission's progress.
            float alpha = 1 - Mathf.SmoothStep(0.86f, 1.00f, progress);
            Vector2[] projection = [
                center + new Vector2(-size, -size * 0.8f), center + new Vector2(size, -size * 0.55f),
                center + new Vector2(size, size * 0.8f), center + new Vector2(-size, size * 0.55f)
            ];
            DrawColoredPolygon(projection, new Color(color, alpha * 0.09f));
            DrawPolyline([.. projection, projection[0]], new Color(color, alpha), 1.2f + eased, true);
            // Three interior lines in each direction, at quarter steps, split the quad into a 4x4
            // grid.
            for (int line = 1; line < 4; line++) {
                float t = line / 4f;
                DrawLine(projection[0].Lerp(projection[1], t), projection[3].Lerp(projection[2], t), new Color(.5f, .9f, 1, alpha * .6f), 1, true);
                DrawLine(projection[0].Lerp(projection[3], t), projection[1].Lerp(projection[2], t), new Color(.5f, .9f, 1, alpha * .6f), 1, true);
            }
        }
    }
}
