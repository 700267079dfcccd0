/*
 * A one-shot overlay that animates 24 packets flying from a network control into a counter, then
 * frees itself. `Configure` must be called before the node processes, since `_Process` tints the
 * counter's parent. Each frame advances a speed-scaled age, reports count progress through the
 * callback, pulses the parent's tint and redraws. When `Duration` is reached, or the node leaves
 * the tree early, the tint is restored and the callback dropped.
 */
using Godot;
using System;

namespace CyberHacker.UI.Combat;

public partial class PhishingExtraction : Control
{
    public const float Duration = 0.9f;
    /// <summary>
    /// Scales elapsed time; a speed of 2 finishes the 0.9 s animation in 0.45 s of real time.
    /// </summary>
    private float _speed = 1f;
    private const int Packets = 24;
    private Control _network;
    private Control _counter;
    private Control _frame;
    private Action<float> _count;
    private float _age;

    public float Progress => Mathf.Clamp(_age / Duration, 0f, 1f);

    public void Configure(Control network, Control counter, Action<float> count, float speed)
    {
        _network = network;
        _counter = counter;
        _frame = counter.GetParent<Control>();
        _count = count;
        _speed = speed;
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    /// <summary>
    /// The count advances only between ages 0.55 and 0.85; at age 0.7 it reports 0.5.
    /// </summary>
    public static float CountProgress(float age) => Mathf.Clamp((age - 0.55f) / 0.30f, 0f, 1f);

    /// <summary>
    /// Packet i leaves at i * 0.006 and arrives at 0.6 + i * 0.010, the same window `_Draw` uses.
    /// The 2.6 power makes packets accelerate toward the counter: for i = 10 at age 0.38, linear
    /// progress 0.5 becomes about 0.165.
    /// </summary>
    public static float PacketProgress(float age, int index) => Mathf.Pow(Mathf.Clamp((age - index * 0.006f) / (0.6f + index * 0.010f - index * 0.006f), 0f, 1f), 2.6f);

    public override void _Process(double delta)
    {
        _age += (float)delta * _speed;
        _count?.Invoke(CountProgress(_age));
        // A sine bump that is zero at both ends of the count and peaks midway at +0.16 red and
        // +0.104 green.
        float brighten = Mathf.Sin(CountProgress(_age) * Mathf.Pi) * 0.16f;
        _frame.Modulate = new Color(1f + brighten, 1f + brighten * 0.65f, 1f, 1f);
        QueueRedraw();
        // The last packet arrives at 0.83, so every packet is done before the node frees itself.
        if (_age >= Duration)
        {
            _frame.Modulate = Colors.White;
            _count = null;
            QueueFree();
        }
    }

    public override void _ExitTree()
    {
        // A defeat or transition can free the battle scene before Process runs.
        _count = null;
        if (GodotObject.IsInstanceValid(_frame))
            _frame.Modulate = Colors.White;
    }

    public override void _Draw()
    {
        if (!GodotObject.IsInstanceValid(_network) || !GodotObject.IsInstanceValid(_counter)) return;
        // Converts global rectangles into this control's own drawing coordinates.
        var toCanvas = GetGlobalTransformWithCanvas().AffineInverse();
        var networkRect = _network.GetGlobalRect();
        var destination = toCanvas * (_counter.GetGlobalRect().Position + _counter.Size * new Vector2(0.83f, 0.5f));
        var color = new Color("eeb35f");
        for (int packet = 0; packet < Packets; packet++)
        {
            float start = packet * 0.006f, end = 0.6f + packet * 0.010f;
            if (_age < start || _age >= end) continue;
            // The modular offsets scatter the origins over roughly 8–93% of the network's width
            // and 12–87% of its height.
            var origin = toCanvas * (networkRect.Position + networkRect.Size * new Vector2(0.08f + ((packet * 7) % 23) / 26f, 0.12f + ((packet * 11) % 19) / 24f));
            // The tail point is where the packet was 0.023 s earlier.
            float progress = PacketProgress(_age, packet), trailProgress = PacketProgress(Mathf.Max(0, _age - 0.023f), packet);
            var position = origin.Lerp(destination, progress);
            var tail = origin.Lerp(destination, trailProgress);
            // Caps the trail at 22 px.
            tail = position + (tail - position).LimitLength(22f);
            // Each packet fades in over its first 1/15 s of age.
            float flow = Mathf.Min(1f, (_age - start) * 15f);
            DrawLine(tail, position, new Color(color, flow * 0.35f), 1.2f, true);
            DrawRect(new Rect2(position - new Vector2(3, 1.5f), new Vector2(6 + packet % 3, 3)), new Color(color, flow));
            DrawLine(position + new Vector2(-2, -3), position + new Vector2(2, -3), new Color(color, flow * 0.45f), 1f);
        }
    }
}
