/*
 * Draws a falling energy bolt whose look depends only on the age and source point given in the
 * last SetPose call. It is meant to be called each frame while the effect plays. The bolt shows
 * when the age is between 0.23 and 0.85 and the source lies inside the control. It slides down
 * from the source and grows longer as Depth rises.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class IpsEnergyStrike : Control
{
    private bool _available;
    /// <summary>
    /// An age of 10 is past the visible window, so the strike starts out hidden. Stop uses the same
    /// value.
    /// </summary>
    private float _age = 10f;
    private Vector2 _source;

    public bool CanProject => _available && new Rect2(Vector2.Zero, Size).HasPoint(_source);
    public bool Active => CanProject && _age is >= 0.23f and < 0.85f;
    /// <summary>
    /// Goes from 0 at age 0.23 to 1 at age 0.68. At age 0.455, Depth is 0.5.
    /// </summary>
    public float Depth => Mathf.Clamp((_age - 0.23f) / 0.45f, 0f, 1f);
    /// <summary>
    /// The drop is eased by Depth squared. At most it is 150 px, and it never goes lower than 48 px
    /// above the bottom edge.
    /// </summary>
    public Vector2 Centre => _source.Lerp(new Vector2(_source.X, Mathf.Min(_source.Y + 150f, Size.Y - 48f)), Depth * Depth);
    public float Length => Mathf.Lerp(7f, 62f, Depth * Depth);

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        ZIndex = 10;
    }

    public void Configure(bool available) => _available = available;

    public void SetPose(float age, Vector2 source, Rect2 bounds)
    {
        Position = bounds.Position;
        Size = bounds.Size;
        // Turns the source into local coordinates, since the control has just been moved to the
        // bounds.
        _source = source - Position;
        _age = age;
        QueueRedraw();
    }
    public void Stop() { _age = 10f;  QueueRedraw(); }

    public override void _Draw()
    {
        if (!Active) return;
        // Fades in between ages 0.23 and 0.28 and fades out between 0.66 and 0.85.
        float alpha = Mathf.SmoothStep(0.23f, 0.28f, _age)
            * (1f - Mathf.SmoothStep(0.66f, 0.85f, _age));
        float w = Mathf.Lerp(1f, 4f, Depth * Depth); var head = Centre + new Vector2(0, Length * .5f);
        var tail = Centre - new Vector2(0, Length * .5f);
        // A wide, faint glow first, then the orange body, then a bright core over the leading 80%
        // of the bolt.
        DrawLine(tail, head, new(1f, .22f, .01f, alpha * .15f), w + 7f, true);
        DrawLine(tail, head, new(1f, .47f, .025f, alpha), w + 2f, true);
        DrawLine(tail.Lerp(head, .2f), head, new(1f, .95f, .70f, alpha), w, true);
        // Three short segments above the tail, each fainter and thinner than the last, make a
        // trail.
        for (int i = 0; i < 3; i++)
            DrawLine(tail - new Vector2(0, i * 7), tail - new Vector2(0, (i + 1) * 7),
                new(1f, .32f, .01f, alpha * (.35f - i * .10f)), Mathf.Max(.6f, w * (.7f - i * .2f)), true);
        // A short flash across the source point, shown only at the start.
        if (_age < .33f) DrawLine(_source - new Vector2(5, 0), _source + new Vector2(5, 0), new(1f, .8f, .3f, alpha), 1.8f, true);
    }
}
