/*
 * Animates the part of a player meter that was just lost, as a cascade of short-lived slices drawn
 * over the meter. Begin turns a before/after value pair into rectangles within the given bounds,
 * gives each a staggered start time and turns on per-frame processing. _Process advances one
 * shared age clock and redraws until Duration passes, then Stop clears everything. _Draw measures
 * each slice's progress against that clock: firewall slices show a cracked cell that breaks into
 * shards, other slices show a burning block that turns to smoke. Resizing or leaving the tree
 * cancels the effect.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace CyberHacker.UI.Combat;

public partial class PlayerMeterDamage : Control
{
    /// <summary>
    /// Start is the age in seconds when this slice's animation begins; it then runs for _tail
    /// seconds.
    /// </summary>
    public readonly record struct Slice(Rect2 Rect, float Start);

    private readonly List<Slice> _slices = new();
    /// <summary>
    /// _collapse marks a firewall hit that emptied the meter, so the last slice's shards fly 25%
    /// farther.
    /// </summary>
    private bool _firewall, _collapse;
    private float _age, _tail;
    private GradientTexture2D _smoke;
    private Gradient _gradient;

    public int SliceCount => _slices.Count;
    public float Duration { get; private set; }
    public float Interval { get; private set; }
    public bool Active => _slices.Count > 0;
    public IReadOnlyList<Slice> Slices => _slices;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 5;
        // Processing stays off until Begin produces slices.
        SetProcess(false);
    }

    public void Begin(bool firewall, int before, int after, int maximum, Rect2 bounds, float delay = 0f)
    {
        // Clearing first means a new hit replaces any running effect, and input with no loss, a
        // negative result or empty bounds leaves the control blank.
        Stop();
        if (before <= after || after < 0 || bounds.Size.X <= 0f || bounds.Size.Y <= 0f)
            return;
        _firewall = firewall;
        _collapse = firewall && after == 0;
        _age = 0f;
        var sourceRects = new List<Rect2>();
        if (firewall)
        {
            // The firewall meter is split into 12 cells of chunk points each; before=30 gives
            // chunk=(30+11)/12=3.
            long chunk = Math.Max(1L, (before + 11L) / 12L);
            for (int i = 11; i >= 0; i--)
            {
                // Fill of cell i before and after the hit; counting down lists slices right to
                // left. With chunk=3, before=30, after=20, cell 6 goes from 1 to 0.667, so its
                // slice covers the right third of the slot.
                float leftBefore = Math.Clamp((float)(before - i * chunk) / chunk, 0f, 1f);
                float leftAfter = Math.Clamp((float)(after - i * chunk) / chunk, 0f, 1f);
                float slotWidth = Math.Max(1f, bounds.Size.X / 12f - 2f);
                if (leftBefore > leftAfter)
                    sourceRects.Add(new Rect2(bounds.Position + new Vector2(i * bounds.Size.X / 12f + leftAfter * slotWidth, 0f), new Vector2((leftBefore - leftAfter) * slotWidth, bounds.Size.Y)));
            }
        }
        else
        {
            float afterX = bounds.Position.X + bounds.Size.X * Math.Clamp((float)after / Math.Max(1, maximum), 0f, 1f);
            float beforeX = bounds.Position.X + bounds.Size.X * Math.Clamp((float)before / Math.Max(1, maximum), 0f, 1f);
            // About one slice per 3 pixels lost, clamped to 1..12 and never more than the points
            // lost. Example: 50 to 40 of 100 over 200 px spans 20 px, ceil(20/3)=7 slices, laid
            // out from beforeX leftward.
            int slices = Math.Min(before - after, Math.Clamp((int)Math.Ceiling((beforeX - afterX) / 3f), 1, 12));
            float width = (beforeX - afterX) / slices;
            for (int i = 0; i < slices; i++)
                sourceRects.Add(new Rect2(beforeX - (i + 1) * width, bounds.Position.Y, width, bounds.Size.Y));
        }
        _tail = firewall ? 0.40f : 0.5f;
        // Starts are spread over at most 0.25 s and at most 0.05 s apart; 7 slices give 0.25/6,
        // about 0.042 s.
        Interval = sourceRects.Count <= 1 ? 0f : Math.Min(0.05f, 0.25f / (sourceRects.Count - 1));
        for (int i = 0; i < sourceRects.Count; i++)
            _slices.Add(new(sourceRects[i], delay + i * Interval));
        // Duration ends when the last slice's tail finishes.
        Duration = delay + Math.Max(0, sourceRects.Count - 1) * Interval + _tail;
        SetProcess(Active);
        QueueRedraw();
    }

    public void Stop()
    {
        _slices.Clear();
        SetProcess(false);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _age += (float)delta;
        if (_age >= Duration)
            Stop();
        else
            QueueRedraw();
    }

    public override void _Notification(int what)
    {
        // The rectangles were computed for the old size, so a resize drops them.
        if (what == NotificationResized && Active)
            Stop();
    }

    public override void _ExitTree()
    {
        Stop();
        _smoke?.Dispose();
        _gradient?.Dispose();
    }

    /// <summary>
    /// Builds once and caches a 48x48 radial texture, opaque white at the centre fading to clear at
    /// the edge, which each smoke puff tints.
    /// </summary>
    private Texture2D Smoke()
    {
        if (_smoke != null)
            return _smoke;
        _gradient = new()
        {
            Offsets = new[] { 0f, 0.5f, 1f },
            Colors = new[] { Colors.White, new Color(1, 1, 1, 0.65f), new Color(1, 1, 1, 0) }
        };
        return _smoke = new()
        {
            Width = 48,
            Height = 48,
            Gradient = _gradient,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(.5f, .5f),
            FillTo = new Vector2(1, .5f)
        };
    }

    public override void _Draw()
    {
        for (int i = 0; i < _slices.Count; i++)
        {
            var slice = _slices[i];
            // t is 0..1 progress within the slice's own tail; slices not yet started or already
            // done are skipped.
            float t = (_age - slice.Start) / _tail;
            if (t < 0f || t >= 1f)
                continue;
            var rect = slice.Rect;
            var center = rect.GetCenter();
            float fade = 1f - t;
            if (_firewall)
            {
                if (t < 0.27f)
                {
                    DrawRect(rect, new(.55f, .95f, 1f, 1f - t), true);
                    var cut = center + new Vector2(-1, 1);
                    DrawPolyline(new[] { rect.Position, cut, rect.End }, new(.02f, .21f, .32f, 1f), 1.3f, true);
                    DrawLine(cut, new(rect.End.X, rect.Position.Y), new(.04f, .3f, .45f, 1f), 1.2f, true);
                }
                else
                {
                    // p rescales the remaining 73% to 0..1; shards drift apart and shrink by up to
                    // 35%.
                    float p = (t - .27f) / .73f;
                    float dispersal = _collapse && i == _slices.Count - 1 ? 1.25f : 1f;
                    for (int shard = 0; shard < 3; shard++)
                    {
                        // Shards 0 and 2 move up and shard 1 down, with x offsets of -10, 0 and
                        // +10.
                        var direction = new Vector2((shard - 1) * 10, shard % 2 == 0 ? -12 : 9) * p * dispersal;
                        var c = center + direction;
                        float size = Math.Clamp(rect.Size.X * .36f, 2.0f, 7f) * (1f - p * .35f);
                        float span = 3.5f;
                        Vector2[] points = { c + new Vector2(-size, -span), c + new Vector2(size, -span * .3f), c + new Vector2(size * .35f, span), c + new Vector2(-size * .6f, span * .4f) };
                        DrawCircle(c, size + 3f, new(.08f, .65f, 1f, fade * .12f));
                        DrawColoredPolygon(points, new(.35f, .85f, 1f, fade));
                        DrawLine(points[0], points[1], new(.8f, 1, 1, fade), 1f, true);
                    }
                }
            }
            else if (t < 0.4f)
            {
                // For the first 40% the block darkens from red, its orange core is gone by t=0.25
                // and a diagonal scorch line fades in.
                DrawRect(rect, new(1f - t * 1.6f, .04f, .025f, 1f), true);
                var component = new Rect2(rect.Position + rect.Size * .2f, rect.Size * .6f);
                DrawRect(component, new(1f, .65f, .27f, Math.Max(0f, 1f - t * 4f)), true);
                DrawLine(rect.Position, rect.End, new(.08f, 0f, .015f, t * 2f), 1.3f, true);
            }
            else
            {
                // Afterwards two puffs rise up to 10 px and widen by 7 px, each a red outer layer
                // under a darker, slightly inset copy.
                float growth = (t - .4f) / .6f;
                for (int puff = 0; puff < 2; puff++)
                {
                    float width = Math.Clamp(rect.Size.X + 6f, 9f, 20f) + growth * 7f;
                    var c = center + new Vector2((puff == 0 ? -2 : 3) * growth, -3f - growth * 10f - puff * 2f);
                    var smoke = new Rect2(c - new Vector2(width / 2, 6), new Vector2(width, 12));
                    DrawTextureRect(Smoke(), smoke, false, new(.55f, .025f, .02f, fade * .6f));
                    DrawTextureRect(Smoke(), new Rect2(smoke.Position + new Vector2(1, 1), smoke.Size - new Vector2(2, 2)), false, new(.018f, .006f, .012f, fade * .95f));
                }
            }
        }
    }
}
