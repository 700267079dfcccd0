/*
 * Animates a violet burst of 18 streaks fanning out below the first source point, driven by an age
 * the caller supplies. SetPose moves the control over the given bounds and shifts sources into
 * local coordinates, and drawing happens only while Active.
 */
using System;
using Godot;

namespace CyberHacker.UI.Combat;

public partial class IdsEnergyStrike : Control
{
    private bool _available;
    private float _age = 10f;
    private Vector2[] _sources = Array.Empty<Vector2>();

    /// <summary>
    /// The first source must lie inside the control's local rect; later sources are stored but not
    /// drawn from.
    /// </summary>
    public bool CanProject => _available && _sources.Length > 0 &&
        new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
    public bool Active => CanProject && _age >= 0.25f && _age < 1.30f;
    public int LogicalEmissions => 18;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        ZIndex = 10;
    }
    public void Configure(bool available) { _available = available; }
    public void SetPose(float age, Vector2[] sources, Rect2 bounds)
    {
        Position = bounds.Position; Size = bounds.Size;
        _sources = new Vector2[sources.Length];
        for (int i = 0; i < sources.Length; i++) _sources[i] = sources[i] - Position;
        _age = age; QueueRedraw();
    }
    public void Stop() { _age = 10f; QueueRedraw(); }
    public override void _Draw()
    {
        if (!Active) return;
        Vector2 source = _sources[0];
        Color c = new(0.80f, 0.12f, 1.0f, 1.0f);
        for (int n = 0; n < LogicalEmissions; n++)
        {
            // Each streak starts 0.033 after the previous one and lasts 0.47; streak 10 at age 0.8
            // gives (0.8-0.25-0.33)/0.47 ≈ 0.47.
            float local = (_age - .25f - n * .033f) / .47f;
            if (local < 0f || local > 1f) continue;
            float e = local * local;
            Vector2 target = source + new Vector2(Mathf.Sin(n * 2.4f) * 105f, 82f + Mathf.Cos(n * 1.7f) * 28f);
            Vector2 head = source.Lerp(target, e);
            // The tail lags the eased head by 0.13 and is clamped at the source, so each streak
            // grows out of it.
            Vector2 rear = source.Lerp(target, Mathf.Max(0f, e - .13f));
            // Width grows from 1 to 4, and alpha fades over the last 22% of each streak's span.
            float w = 1f + 3f * e, alpha = 1f - Mathf.SmoothStep(.78f, 1f, local);
            DrawLine(rear, head, new Color(c, alpha), w, true);
            DrawLine(rear.Lerp(head, .4f), head, new Color(1,.85f,1,alpha), w * .36f, true);
        }
    }
}
