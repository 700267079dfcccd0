using Godot;
using System.Collections.Generic;

namespace CyberHacker.UI.Combat;

/// <summary>
/// A burst of square pixels torn out of a target when it takes damage. More damage tears out more
/// pixels; a payload hit tears them in payload orange instead of cyan. Bursts add up, so one node
/// serves every hit on its target.
/// </summary>
public partial class DigitalRupture : Control
{
    private const float Life = .55f;
    private static ulong _sequence;
    private readonly RandomNumberGenerator _random = new();
    private readonly List<Pixel> _pixels = new();

    private struct Pixel { public Vector2 Position, Velocity; public float Age, Size; public Color Color; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 20;
        // Unique per node but free of engine random state.
        _random.Seed = (++_sequence) * 7919UL + 31UL;
        SetProcess(false);
    }

    public void Burst(int amount, bool payload = false)
    {
        if (amount <= 0) return;
        // Three pixels per point of damage, from 6 up to 60.
        var count = Mathf.Clamp(amount * 3, 6, 60);
        var center = Size / 2f;
        var spread = Mathf.Max(12f, Mathf.Min(Size.X, Size.Y) * .22f);
        var accent = payload ? new Color("ff9b45") : new Color("69e9ff");
        for (var i = 0; i < count; i++)
        {
            var angle = _random.RandfRange(0f, Mathf.Tau);
            var direction = Vector2.Right.Rotated(angle);
            _pixels.Add(new Pixel
            {
                Position = center + direction * _random.RandfRange(0f, spread),
                Velocity = direction * _random.RandfRange(60f, 220f),
                // Staggered starts make the tear look ragged rather than one ring.
                Age = -_random.RandfRange(0f, .12f),
                Size = _random.RandfRange(2f, payload ? 7f : 5f),
                Color = i % 4 == 0 ? Colors.White : accent,
            });
        }
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        var step = (float)delta;
        for (var i = _pixels.Count - 1; i >= 0; i--)
        {
            var pixel = _pixels[i];
            pixel.Age += step;
            if (pixel.Age >= Life) { _pixels.RemoveAt(i); continue; }
            if (pixel.Age > 0f) { pixel.Position += pixel.Velocity * step; pixel.Velocity *= 1f - 3f * step; }
            _pixels[i] = pixel;
        }
        QueueRedraw();
        if (_pixels.Count == 0) SetProcess(false);
    }

    public override void _Draw()
    {
        foreach (var pixel in _pixels)
        {
            if (pixel.Age < 0f) continue;
            // Full opacity for the first half of the life, then a fade to zero.
            var alpha = 1f - Mathf.SmoothStep(.5f, 1f, pixel.Age / Life);
            // Snapped to whole pixels so the fragments stay crisp.
            DrawRect(new Rect2(pixel.Position.Round(), new Vector2(pixel.Size, pixel.Size)), new Color(pixel.Color, alpha));
        }
    }
}
