/*
 * Draws a brief energy-strike effect: expanding ring pulses that drift down from the first source
 * point, plus a short flash there. Callers set availability with Configure, then each frame pass
 * age, sources and bounds to SetPose, which converts sources to local coordinates and queues a
 * redraw that _Draw renders. Stop moves age out of the active window.
 */
namespace CyberHacker.UI.Combat;

public partial class AiSentinelEnergyStrike : Godot.Control
{
    private bool _available;
    /// <summary>
    /// 10 lies outside the active window, so nothing draws before SetPose.
    /// </summary>
    private float _age = 10f;
    private Godot.Vector2[] _sources = System.Array.Empty<Godot.Vector2>();

    /// <summary>
    /// Only the first source is used, and it must lie inside this control's local rectangle.
    /// </summary>
    public bool CanProject => _available && _sources.Length > 0 && new Godot.Rect2(Godot.Vector2.Zero, Size).HasPoint(_sources[0]);
    public bool Active => CanProject && _age >= 0.25f && _age < 1.80f;
    public int LogicalEmissions => 4;
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        ZIndex = 10;
    }

    public void Configure(bool available) => _available = available;

    public void SetPose(float age, Godot.Vector2[] sources, Godot.Rect2 bounds)
    {
        Position = bounds.Position;
        Size = bounds.Size;
        _sources = new Godot.Vector2[sources.Length];
        for (var index = 0; index < sources.Length; index++) _sources[index] = sources[index] - Position;
        _age = age;
        QueueRedraw();
    }

    public void Stop()
    {
        _age = 10f;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!Active)
            return;
        for (var pulse = 0; pulse < LogicalEmissions; pulse++)
        {
            // Each pulse starts 0.20 later and lasts 0.80 of age; pulse 2 at age 0.9 gives
            // (0.9-0.3-0.4)/0.8 = 0.25.
            var progress = (_age - .30f - pulse * .20f) / .80f;
            if (progress is < 0f or > 1f)
                continue;
            var source = _sources[0] + new Godot.Vector2(0f, 105f) * progress * progress;
            var radius = Godot.Mathf.Lerp(9f, 99f, progress * progress);
            // Alpha rises from 0 to full at progress 0.5, then fades back to 0.
            var visibility = Godot.Mathf.Sin(progress * Godot.Mathf.Pi);
            for (var fragment = 0; fragment < 12; fragment++)
            {
                // Twelve dashes of 0.39 radians each leave gaps of about 0.13 radians.
                var start = fragment * Godot.Mathf.Tau / 12f + .05f;
                DrawArc(source, radius, start, start + .39f, 8, new Godot.Color(.08f, .40f, 1f, visibility * .16f), 5f, true);
                DrawArc(source, radius, start, start + .39f, 8, new Godot.Color(.45f, .95f, 1f, visibility), 1.8f, true);
            }
        }
        if (_age > 1.18f && _age < 1.40f)
        {
            // The flash peaks at age 1.29, halfway through its 0.22 span.
            var flash = Godot.Mathf.Sin((_age - 1.18f) / .22f * Godot.Mathf.Pi);
            DrawCircle(_sources[0], 6f + flash * 9f, new Godot.Color(.60f, 1f, 1f, flash * .75f));
        }
    }
}
