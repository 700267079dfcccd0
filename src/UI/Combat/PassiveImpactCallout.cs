/*
 * A floating callout that pops up over its parent control to announce a passive combat effect.
 * `_Ready` builds two centered labels and hides the control, so it must run before `Play` or
 * `Text` is used. `Play` picks the wording and accent color from the feedback text, centers the
 * callout near the top of the parent, and runs a pop, hold and fade tween that ends by hiding it.
 * `_Draw` paints a spiky elliptical backdrop in the current accent color.
 */
using Godot;
using System;

namespace CyberHacker.UI.Combat;

public partial class PassiveImpactCallout : Control
{
    private Label _title;
    private Label _detail;
    private Tween _tween;
    private Color _accent;

    /// <summary>
    /// Throws if read before `_Ready`, because both labels are created there.
    /// </summary>
    public string Text => _title.Text + "\n" + _detail.Text;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 30;
        Size = new Vector2(164, 64);
        Hide();
        _title = new Label { Position = new Vector2(0, 10), Size = new Vector2(164, 24), HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        _detail = new Label { Position = new Vector2(0, 34), Size = new Vector2(164, 20), HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_title);
        AddChild(_detail);
        _title.AddThemeFontSizeOverride("font_size", 19);
        _detail.AddThemeFontSizeOverride("font_size", 11);
        foreach (Label label in new[] { _title, _detail })
        {
            label.AddThemeConstantOverride("outline_size", 4);
            label.AddThemeColorOverride("font_outline_color", new Color("080b19"));
        }
    }

    public void Play(string feedback)
    {
        // Only feedback beginning with "ADAPTED" selects the adapted variant; anything else,
        // including an empty string, shows the predicted one.
        bool adapted = feedback.StartsWith("ADAPTED");
        _accent = new Color(adapted ? "e878ff" : "69e9ff");
        _title.Text = adapted ? "ADAPTED!" : "PREDICTED!";
        _detail.Text = adapted ? "PROGRAM BLOCKED" : "FIREWALL +10";
        foreach (Label label in new[] { _title, _detail })
            label.AddThemeColorOverride("font_color", _accent);
        // Killing the old tween lets a repeat call restart cleanly, and resetting `Modulate`
        // undoes the zero alpha an earlier fade may have left.
        _tween?.Kill();
        Modulate = Colors.White;
        Scale = Vector2.One * 0.7f;
        // Pivoting on the center makes the scale tween grow outward from the middle, not from the
        // top-left corner.
        PivotOffset = Size / 2f;
        var host = GetParent<Control>();
        // Horizontal centering: a 400-wide parent gives x = (400 - 164) / 2 = 118.
        Position = new Vector2((host.Size.X - Size.X) / 2f, 18);
        Show();
        // The backdrop outline uses `_accent`, which was just changed.
        QueueRedraw();
        _tween = CreateTween();
        // The steps run in sequence: 0.09 s overshoot to 1.15, 0.10 s settle, 0.48 s hold, 0.20 s
        // fade, then hide, about 0.87 s in all.
        _tween.TweenProperty(this, "scale", Vector2.One * 1.15f, 0.09).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        _tween.TweenProperty(this, "scale", Vector2.One, 0.10);
        _tween.TweenInterval(0.48);
        _tween.TweenProperty(this, "modulate:a", 0f, 0.20);
        _tween.TweenCallback(Callable.From(Hide));
    }

    public override void _Draw()
    {
        var points = new Vector2[24];
        for (int point = 0; point < points.Length; point++)
        {
            float angle = point * Mathf.Tau / points.Length;
            // Alternating radii of 1 and 0.7 across 24 points give 12 spikes; at radius 1 the 79
            // by 30 ellipse spans x 3 to 161 inside the 164 by 64 box.
            float radius = point % 2 == 0 ? 1f : 0.7f;
            points[point] = Size / 2f + new Vector2(Mathf.Cos(angle) * 79, Mathf.Sin(angle) * 30) * radius;
        }
        DrawColoredPolygon(points, new Color(0.025f, 0.035f, 0.09f, 0.95f));
        for (int point = 0; point < points.Length; point++)
            DrawLine(points[point], points[(point + 1) % points.Length], _accent, 2f, true);
    }
}
