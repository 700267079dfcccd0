/*
 * Plays a CRT switch-on effect. Play restarts a tween that drives Progress from 0 to 1, and each
 * progress change re-runs Layout and queues a redraw. Layout opens a centred clip child
 * vertically, while _Draw paints the dot and scan lines shown before it opens. Settle jumps to the
 * fully shown state.
 */
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>CRT-style switch-on reveal for a program screen.</summary>
public partial class CrtProgramReveal : Control
{
    /// <summary>
    /// Play scales this and the delay by timeScale, so timeScale 2 takes twice as long.
    /// </summary>
    public const double Duration = 0.45;
    public const double Stagger = 0.055;
    public float Progress { get; private set; } = 1f;
    public int RevealCount { get; private set; }
    private Tween? _tween;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += Layout;
    }
    public void Play(double delay, double timeScale = 1)
    {
        // Killing the running tween first stops two tweens from writing Progress at once when Play
        // is called again mid-reveal.
        Settle();
        RevealCount++;
        // Non-positive timeScale still counts a reveal but leaves the panel fully shown.
        if (timeScale <= 0) return;
        // Starting at 0 keeps the panel hidden through the delay interval, since the tween raises
        // Progress only after it.
        SetProgress(0f);
        _tween = CreateTween();
        _tween.TweenInterval(delay * timeScale);
        _tween.TweenMethod(Callable.From<float>(SetProgress), 0f, 1f, Duration * timeScale);
    }
    public void Settle() { _tween?.Kill(); _tween = null; SetProgress(1f); }
    public override void _ExitTree() { Settle(); Resized -= Layout; }
    public void SetProgress(float value) { Progress = Mathf.Clamp(value, 0f, 1f); Layout(); }
    private void Layout()
    {
        // Requires child nodes at the paths Clip and Clip/Visual.
        var clip = GetNode<Control>("Clip");
        var visual = GetNode<Control>("Clip/Visual");
        // The height fraction grows from 0 at Progress 0.24 to 1 at 0.88. For example, Progress
        // 0.56 gives 0.5, so the clip is half as tall and offset is a quarter of Size.Y.
        float height = Mathf.Clamp((Progress - 0.24f) / 0.64f, 0f, 1f);
        float offset = Size.Y * (1f - height) / 2f;
        clip.Position = new Vector2(0f, offset); clip.Size = new Vector2(Size.X, Size.Y * height);
        // Shifting Visual up by the clip offset keeps its content still on screen while the clip
        // window opens around it.
        visual.Position = new Vector2(0f, -offset); visual.Size = Size;
        // Two short flicker windows dim the content to alpha 0.7.
        visual.Modulate = new Color(1, 1, 1,
            Progress is > 0.69f and (< 0.72f or (> 0.84f and < 0.86f)) ? 0.7f : 1f);
        QueueRedraw();
    }
    public override void _Draw()
    {
        // From Progress 0.94 on nothing is drawn, so a settled panel has no overlay.
        if (Progress >= 0.94f) return;
        var centre = Size / 2f;
        var color = new Color(0.62f, 1f, 1f);
        // During the first tenth of Progress, the dot grows from radius 2 to about 3.8.
        if (Progress < 0.1f) { DrawCircle(centre, 2f + Progress * 18f, color); return; }
        // Each line's half-width reaches 48% of Size.X by Progress 0.24. After that, the two lines
        // part vertically on the same curve as the clip edges.
        float width = Size.X * 0.48f * Mathf.Clamp((Progress - 0.1f) / 0.14f, 0f, 1f);
        float height = Size.Y / 2f * Mathf.Clamp((Progress - 0.24f) / 0.64f, 0f, 1f);
        for (int i = 0; i < 2; i++)
        {
            float y = i == 0 ? centre.Y - height : centre.Y + height;
            // Each line is a wide faint glow pass under a thin bright core.
            DrawLine(new Vector2(centre.X - width, y), new Vector2(centre.X + width, y),
                new Color(0.2f, 1f, 1f, 0.15f), 7, false);
            DrawLine(new Vector2(centre.X - width, y), new Vector2(centre.X + width, y), color, 1.5f, false);
        }
    }
}
