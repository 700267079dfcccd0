/*
 * Draws a short red energy beam falling from the first source point to 18 pixels above this
 * control's bottom edge, with a spark splash where it lands. A caller sets availability with
 * Configure, then passes each frame's age, source points and placement rectangle to SetPose; Stop
 * pushes the age out of the visible window. Drawing happens only while age is in [0.25, 1.3) and
 * the first source lies inside the control.
 */
using Godot;
using System;

namespace CyberHacker.UI.Combat;

public partial class RedTeamEnergyStrike : Control
{
    private bool _available;
    /// <summary>
    /// Starting at 10 keeps the strike outside the visible age window until the first SetPose.
    /// </summary>
    private float _age = 10;
    private Vector2[] _sources = Array.Empty<Vector2>();

    public bool CanProject => _available && _sources.Length > 0 &&
        new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
    public bool Active => CanProject && _age >= .25f && _age < 1.3f;
    public int LogicalEmissions => 1;

    public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; ClipContents = true; ZIndex = 10; }
    public void Configure(bool available) => _available = available;

    public void SetPose(float age, Vector2[] sources, Rect2 bounds)
    {
        Position = bounds.Position;
        Size = bounds.Size;
        _sources = new Vector2[sources.Length];
        for (int i = 0; i < sources.Length; i++)
            _sources[i] = sources[i] - Position;
        _age = age;
        QueueRedraw();
    }

    public void Stop()
    {
        _age = 10;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!Active) return;
        var s = _sources[0];
        var red = new Color(1, .025f, .01f);
        var target = new Vector2(s.X, Size.Y - 18);
        // The beam fades from 1 to 0 between age 1.08 and 1.16, while the splash fades later (1.14
        // to 1.3), so the sparks outlast the beam.
        float trail = 1 - Mathf.SmoothStep(1.08f, 1.16f, _age);
        float splash = 1 - Mathf.SmoothStep(1.14f, 1.3f, _age);
        var prev = s;
        for (int i = 1; i <= 24; i++)
        {
            float t = i / 24f;
            float mask = Mathf.Sin(t * 39 - _age * 63) *
                Mathf.Sin(t * 17 + _age * 47);
            var p = s.Lerp(target, t) + new Vector2(mask * t * 9,
                Mathf.Sin(t * 27 - _age * 75) * t * 2);
            float w = (1.2f + t * t * 18) * (.65f + .35f * Mathf.Sin(t * 41 - _age * 57));
            DrawLine(prev, p, new Color(1, .03f, .01f, .22f * trail), w * 1.9f, true);
            DrawLine(prev, p, new Color(red, .9f * trail), w, true);
            DrawLine(prev, p, new Color(1, .94f, .8f, .9f * trail),
                Mathf.Max(.7f, w * .22f), true);
            prev = p;
        }
        for (int i = 0; i < 18; i++)
        {
            // Each spark loops its own 0..1 life phase, and the 0.173 step per index staggers the
            // sparks.
            float life = Mathf.PosMod(_age * 4.7f + i * .173f, 1);
            var dir = Vector2.FromAngle(i * 2.4f + Mathf.Floor(_age * 8) * .37f);
            var p = target + dir * (3 + life * (12 + i % 5 * 4)) + new Vector2(0, life * life * 8);
            float a = (1 - life) * splash;
            DrawLine(p - dir * (2 + 4 * (1 - life)), p, new Color(1, .12f, .015f, a), 1.5f, true);
            // Every third spark gets a dark dot, the next a bright dot, and the third none.
            if (i % 3 == 0) DrawCircle(p, 1.4f, new Color(.25f, .025f, .015f, a));
            else if (i % 3 == 1) DrawCircle(p, .8f, new Color(1, .9f, .65f, a));
        }
    }
}
