/*
 * Draws status-effect visuals over a battle slot: orange sparks for Strengthened, brief glitch
 * bars for Weakened, lightning arcs for Paralysed, spirals for Confused, and an outline for taunt.
 * Display and PulseTaunt set the state and turn per-frame processing on. _Process advances timers
 * and sparks and queues a redraw, then switches itself off once no energy and no pulse remain.
 * _Draw reads the same state and places shapes through Edge, which traces an ellipse when the
 * surface sits three levels under an EnemyView and a rectangle otherwise.
 */
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>Draws the animated energy lattice around an actor's battle slot.</summary>
public partial class StatusFrameEffect : Control
{
    /// <summary>
    /// Shared by all instances and bumped in _Ready, so each instance gets a distinct seed: the
    /// first gets 1*7919+17 = 7936, the second 15855.
    /// </summary>
    private static ulong _sequence;
    private readonly Spark[] _sparks = new Spark[12];
    private readonly RandomNumberGenerator _random = new();
    /// <summary>
    /// _glitchWait counts down to the next glitch, _glitchAge is the time the current glitch stays
    /// visible, _glitchEdge is its loop position, and _pulse is the remaining taunt pulse in
    /// seconds.
    /// </summary>
    private float _glitchWait, _glitchAge, _glitchEdge, _pulse;

    public StatusEnergy Energy { get; private set; } = StatusEnergy.None;
    public bool TauntTarget { get; private set; }
    public double VisualTime { get; private set; }
    public int ParticleCapacity => _sparks.Length;
    public bool TransientActive => _glitchAge > 0f;
    /// <summary>
    /// Uses the parent when it is a Control, otherwise the grandparent.
    /// </summary>
    public Control Surface => GetParent() as Control ?? GetParent().GetParent<Control>();

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        if (GetParent() is not Control)
        {
            // Anchors have no effect under a non-Control parent, so the size is copied from
            // Surface and kept in step through Resized.
            SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft);
            Surface.Resized += FitSurface;
            FitSurface();
        }
        // Unique per frame but free of engine random state and ambient timing.
        _random.Seed = (++_sequence) * 7919UL + 17UL;
        _glitchWait = _random.RandfRange(.1f, .8f);
        for (int i = 0; i < _sparks.Length; i++)
            _sparks[i].Age = -_random.RandfRange(0f, 1f);
        // Stays idle until Display or PulseTaunt turns processing on.
        SetProcess(false);
    }
    private void FitSurface() => Size = Surface.Size;
    public override void _ExitTree()
    {
        // Must test the same condition as _Ready so the handler is removed exactly when it was
        // added.
        if (GetParent() is not Control) Surface.Resized -= FitSurface;
    }

    public void Display(StatusEnergy energy, bool taunt = false)
    {
        // An unchanged call returns early and skips a redraw.
        if (Energy == energy && TauntTarget == taunt) return;
        Energy = energy;
        TauntTarget = taunt;
        if (energy == StatusEnergy.None && !taunt) _pulse = _glitchAge = 0;
        // A taunt with no pulse is static, so a single queued redraw draws it without processing.
        SetProcess(energy != StatusEnergy.None || _pulse > 0);
        QueueRedraw();
    }

    /// <summary>Plays the taunt arrival pulse.</summary>
    public void PulseTaunt()
    {
        _pulse = .35f;
        SetProcess(true);
        QueueRedraw();
    }

    public void Stop()
    {
        Energy = StatusEnergy.None; TauntTarget = false; _pulse = _glitchAge = 0; SetProcess(false); QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree()) return;
        // Caps a step at 0.05 s, so a 0.2 s hitch advances animations by only 0.05 s.
        float dt = Mathf.Min((float)delta, .05f);
        VisualTime += dt;
        _pulse = Mathf.Max(0, _pulse - dt);
        if (Energy.HasFlag(StatusEnergy.Strengthened))
            for (int i = 0; i < _sparks.Length; i++)
            {
                ref Spark spark = ref _sparks[i];
                spark.Age += dt;
                if (spark.Age >= spark.Life)
                {
                    // A finished spark respawns at a random loop position with a new life, drift
                    // and width.
                    spark.Age = 0; spark.Life = _random.RandfRange(.28f, .8f);
                    spark.Edge = _random.Randf(); spark.Speed = _random.RandfRange(-.035f, .035f); spark.Size = _random.RandfRange(1, 3);
                }
            }
        _glitchAge = Mathf.Max(0, _glitchAge - dt);
        // Because of short-circuiting, the wait counts down only while Weakened is set.
        if (Energy.HasFlag(StatusEnergy.Weakened) && (_glitchWait -= dt) <= 0)
        {
            _glitchWait = _random.RandfRange(.5f, 1.5f);
            _glitchAge = .16f;
            _glitchEdge = _random.Randf();
        }
        // Turns processing off once nothing is animating, after this last redraw.
        if (Energy == StatusEnergy.None && _pulse <= 0) SetProcess(false);
        QueueRedraw();
    }

    /// <summary>
    /// t wraps into [0,1) as a fraction of the loop, and inset pulls the path inward. With Size
    /// 100x60 and inset 10, bounds are 80x40 and the perimeter is 240. At t=0.5, p=120 falls in the
    /// third branch and gives (80,40)+(10,10) = (90,50), the bottom-right corner.
    /// </summary>
    private Vector2 Edge(float t, float inset)
    {
        if (Surface.GetParent()?.GetParent()?.GetParent() is EnemyView)
        {
            float angle = Mathf.PosMod(t, 1f) * Mathf.Tau;
            // The ellipse is centred slightly above the middle, and each radius stays at least 1.
            return Size * new Vector2(.5f, .47f) + new Vector2(
                Mathf.Cos(angle) * Mathf.Max(1, Size.X * .43f - inset),
                Mathf.Sin(angle) * Mathf.Max(1, Size.Y * .43f - inset));
        }
        var bounds = (Size - Vector2.One * inset * 2).Max(Vector2.One);
        float perimeter = 2f * (bounds.X + bounds.Y), p = Mathf.PosMod(t, 1) * perimeter;
        return (p < bounds.X ? new Vector2(p, 0)
            : p < bounds.X + bounds.Y ? new Vector2(bounds.X, p - bounds.X)
            : p < bounds.X * 2 + bounds.Y ? new Vector2(bounds.X * 2 + bounds.Y - p, bounds.Y)
            : new Vector2(0, perimeter - p)) + Vector2.One * inset;
    }

    /// <summary>
    /// Gives a repeatable value in [0,1), so an arc keeps the same shape for a given seed across
    /// frames.
    /// </summary>
    private static float ArcNoise(float seed) => Mathf.PosMod(Mathf.Sin(seed * 127.1f + 311.7f) * 43758.5453f, 1f);

    private void DrawParalysis()
    {
        for (int channel = 0; channel < 2; channel++)
        {
            // Two channels run half an 0.86 s cycle apart. At VisualTime 1.0, channel 0 has age
            // 0.14 and draws, while channel 1 has age 0.57 and is skipped.
            float time = (float)VisualTime + channel * .43f;
            int cycle = (int)Mathf.Floor(time / .86f);
            float age = Mathf.PosMod(time, .86f);
            if (age > .32f) continue;
            // The seed changes with each cycle, so every flash takes a new position and direction.
            float seed = cycle * 17 + channel * 53, fade = Mathf.Sin(age / .32f * Mathf.Pi);
            var start = Size * new Vector2(.36f + ArcNoise(seed + 1) * .28f, .29f + ArcNoise(seed + 2) * .32f);
            var direction = Vector2.FromAngle(ArcNoise(seed + 3) * Mathf.Tau);
            var side = direction.Orthogonal();
            float length = Mathf.Clamp(Size.Y * .11f, 15f, 26f);
            // The jitter changes 24 times a second, so the arc flickers in steps rather than
            // sliding.
            float quantized = Mathf.Floor(age * 24f);
            var from = start;
            for (int step = 1; step <= 8; step++)
            {
                float p = step / 8f;
                // Each point is offset sideways by up to 2 px.
                float jitter = (ArcNoise(seed + step * 3.7f + quantized * 11f) - .5f) * 4f;
                var to = start + direction * (length * p) + side * jitter;
                DrawLine(from, to, new(.1f, .55f, .9f, fade * .26f), 4f, true);
                DrawLine(from, to, new(.66f, .92f, 1f, fade * .95f), 1.25f, true);
                if (step == 5)
                {
                    var branch = to - direction * 3 + side * (ArcNoise(seed + 9) > .5f ? 5 : -5);
                    DrawLine(to, branch, new(.45f, .82f, 1f, fade * .65f), .9f, true);
                }
                from = to;
            }
        }
    }

    public override void _Draw()
    {
        if (Energy.HasFlag(StatusEnergy.Strengthened))
            for (int i = 0; i < _sparks.Length; i++)
            {
                Spark spark = _sparks[i];
                // Skips sparks that have not yet spawned.
                if (spark.Age < 0 || spark.Life <= 0) continue;
                float p = spark.Age / spark.Life, fade = Mathf.Sin(p * Mathf.Pi) * .65f;
                var start = Edge(spark.Edge + spark.Speed * p, 11);
                // The end point sits slightly further along the loop, and its inset shrinks from 7
                // to 4 over the spark's life.
                var end = Edge(spark.Edge + spark.Speed * p + .003f, 4 + 3 * (1 - p));
                DrawLine(start, end, new(1, .28f, .03f, fade * .4f), spark.Size + 5, true);
                DrawLine(start, end, new(1f, .65f, .16f, fade), spark.Size + 1, true);
                if (i % 3 == 0) DrawLine(start, Edge(spark.Edge + spark.Speed * p + .014f, 10), new(1, .4f, .06f, fade * .65f), 2, true);
                if (i % 4 == 0) DrawCircle(end, spark.Size * .6f, new(1, .86f, .5f, fade));
            }
        if (Energy.HasFlag(StatusEnergy.Weakened) && _glitchAge > 0)
            for (int i = 0; i < 3; i++)
            {
                // Three short bars, spaced 0.17 of the loop apart, start from the random glitch
                // position.
                Vector2 a = Edge(_glitchEdge + i * .17f, 9), b = Edge(_glitchEdge + i * .17f + .012f, 9);
                DrawLine(a, b, new(.005f, .01f, .02f, .85f), 7, false);
                DrawLine(a + new Vector2(2, 1), b + new Vector2(2, 1), new(.1f, .6f, .7f, .55f), 2, false);
                DrawLine(a - new Vector2(2, 1), b - new Vector2(2, 1), new(.8f, .15f, .35f, .5f), 1, false);
            }
        if (Energy.HasFlag(StatusEnergy.Paralysed)) DrawParalysis();
        if (Energy.HasFlag(StatusEnergy.Confused))
        {
            for (int i = 0; i < 5; i++)
            {
                var center = Edge(.08f + i * .19f, 15) + new Vector2(0, -7 * Mathf.Sin((float)VisualTime + i));
                // 28 points trace 1.6 turns while the radius grows from 3 to 10 and the spiral
                // slowly rotates.
                Vector2 Point(int step) { float t = step / 27f, angle = t * Mathf.Tau * 1.6f + (float)VisualTime * .5f; return center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (3 + 7 * t); }
                for (int n = 1; n < 28; n++) { DrawLine(Point(n - 1), Point(n), new(.64f, .4f, 1, .22f), 4, true); DrawLine(Point(n - 1), Point(n), new(.86f, .72f, 1, .78f), 1.5f, true); }
            }
        }
        if (TauntTarget || _pulse > 0)
        {
            // The outline is brighter and thicker while a pulse is running.
            float alpha = _pulse > 0 ? .95f : .55f;
            for (int i = 0; i < 4; i++) { DrawCircle(Edge(i * .25f, 16), 3, new(.45f, .95f, 1, alpha)); }
            // 48 segments approximate the loop at inset 16.
            for (int i = 1; i <= 48; i++) DrawLine(Edge((i - 1) / 48f, 16), Edge(i / 48f, 16), new(.45f, .95f, 1, alpha), _pulse > 0 ? 2 : 1, true);
        }
    }

    /// <summary>
    /// _Process updates spark slots through ref so the array elements change in place.
    /// </summary>
    private struct Spark
    {
        public float Edge;
        public float Age;
        public float Life;
        public float Speed;
        public float Size;
    }
}
