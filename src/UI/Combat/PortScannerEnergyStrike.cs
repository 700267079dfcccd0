using Godot;

namespace CyberHacker.UI.Combat;

// A pure visual effect projected from a source point of the combat portrait: seven glowing
// filaments of energy converge on a focus just below the source, which then condenses and fires
// a bolt straight down into the level. The effect is clipped to the bounds given in SetPose.
// Usage: instantiate, Configure(), then SetPose() each tick.
public partial class PortScannerEnergyStrike : Control
{
    private bool _available;
    /// <summary>
    /// 10 lies past every threshold below, so nothing draws until SetPose gives a younger age; Stop
    /// reuses it.
    /// </summary>
    private float _age = 10f;
    private Vector2 _source;

    /// <summary>
    /// Size stays zero until SetPose, so no point passes the check before the first pose.
    /// </summary>
    public bool CanProject => _available && new Rect2(Vector2.Zero, Size).HasPoint(_source);
    public bool Active => CanProject && _age < 1.3f;
    public bool Firing => Active && _age >= 0.5f
                                && _age < 0.98f;
    /// <summary>
    /// Reaches 0 at age 0.5 and 1 at 0.95; for example, age 0.725 gives 0.5.
    /// </summary>
    public float Depth => Mathf.Clamp((_age - 0.5f) / 0.45f, 0f, 1f);
    // The focus sits just below the source, and the bolt travels straight down as it deepens.
    public Vector2 Focus => _source + new Vector2(0f, 9f);
    /// <summary>
    /// Squaring eases the descent: at Depth 1 the centre is 164 px below the source.
    /// </summary>
    public Vector2 Centre => Focus + new Vector2(0f, 155f) * Depth * Depth;
    public float Length => Mathf.Lerp(5f, 60f, Depth * Depth);
    public Vector2 Source => _source;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;   // the strike must vanish at the lens edge, not slide across the page
        ZIndex = 10;
    }

    public void Configure(bool available) => _available = available;

    public void SetPose(float age, Vector2 source, Rect2 bounds)
    {
        _age = age;
        Position = bounds.Position;
        Size = bounds.Size;
        // Position must be assigned first, since the source is converted into this control's local
        // space.
        _source = source - Position;
        QueueRedraw();
    }

    public void Stop()
    {
        _age = 10f;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!Active) return;
        // Falls from 1 at 0.95 to 0 at 1.25, so the effect has faded before Active ends at 1.3.
        float outro = 1f - Mathf.SmoothStep(0.95f, 1.25f, _age);

        // ---- The charge: filaments set in an ellipse around the source, converging on the focus.
        for (int i = 0; i < 7; i++)
        {
            float angle = i * Mathf.Tau / 7f;
            Vector2 start = _source + new Vector2(Mathf.Cos(angle) * 15f, Mathf.Sin(angle) * 12f);
            // Each filament starts 0.02 later; the last begins at 0.12 and is full by 0.24.
            float on = Mathf.SmoothStep(i * .02f, i * .02f + .12f, _age) * outro;
            DrawLine(start, Focus, new Color(.06f, .65f, 1f, on * .18f), 3f, true);
            DrawLine(start, Focus, new Color(.35f, .9f, 1f, on), .9f, true);
            // Wraps in 0..1, so each dot runs from start to focus three times a second.
            float flow = Mathf.PosMod(_age * 3f + i * .13f, 1f);
            DrawCircle(start.Lerp(Focus, flow), 1f, new Color(.85f, 1f, 1f, on * .9f));
        }

        // ---- The spread glow that the aimed bolt focuses into.
        float core = Mathf.SmoothStep(.12f, .45f, _age) * outro;
        for (int layer = 3; layer >= 1; layer--)
            DrawCircle(Focus, 2 + layer * 2,
                       new Color(.02f, .5f, 1f, core * .035f * (4 - layer)));
        DrawCircle(Focus, 2f + core * 2f, new Color(.85f, 1f, 1f, core));
        // The glow persists outside the firing window; only the bolt and its effects stop here.
        if (!Firing) return;

        // ---- The straight vertical bolt, narrow at the focus and widening toward its leading edge.
        float blast = Mathf.SmoothStep(0.5f, 0.54f, _age)
                    * (1f - Mathf.SmoothStep(0.92f, 0.98f, _age));
        Vector2 tip = Centre + new Vector2(0f, Length * 0.3f);   // the leading edge of the bolt
        float halfWidth = Mathf.Lerp(3f, 25f, Depth * Depth);
        // Concentric energy layers: three translucent ones plus a bright core.
        for (int layer = 3; layer >= 0; layer--)
        {
            // At halfWidth 25 the core is 5.5 wide and layer 3 is 20.25.
            float w = halfWidth * (layer == 0 ? 0.22f : 0.45f) + layer * 3;
            float tipHalf = layer == 0 ? 1.4f : 2 + layer;
            Vector2[] bolt =
            {
                Focus + new Vector2(-tipHalf, 0f),       // narrow end at the focus
                Focus + new Vector2(tipHalf, 0f),
                tip + new Vector2(w, 0f),                // wide leading edge
                tip - new Vector2(w, 0f),
            };
            Color tone = layer == 0 ? new Color(.9f, 1f, 1f, blast * .9f)
                                    : new Color(.02f, .6f, 1f, blast * .08f);
            DrawColoredPolygon(bolt, tone);
        }

        // ---- The impact locus is contained in the lens and advances along the bolt while
        //      retaining independent height and width rather than collapsing to a wavefront.
        DrawSetTransform(tip, 0f, new Vector2(1f, Mathf.Lerp(.25f, .8f, Depth)));
        // The scale set above is still active, so this radius is squashed vertically.
        float locusReach = halfWidth * (.65f + .8f * Depth);
        for (int layer = 3; layer >= 1; layer--)
            DrawCircle(Vector2.Zero, locusReach + layer * 3, new Color(.02f, .45f, 1f, blast * .04f * (4 - layer)));
        DrawCircle(Vector2.Zero, locusReach, new Color(.02f, .65f, 1f, blast * .22f));
        DrawArc(Vector2.Zero, locusReach * .85f, 0f, Mathf.Tau, 32,
                new Color(.45f, .95f, 1f, blast * .75f), 1.2f, true);
        DrawCircle(Vector2.Zero, halfWidth * .4f, new Color(.9f, 1f, 1f, blast));
        DrawSetTransform(Vector2.Zero, 0f, null);

        // ---- Fast concentric pulse rings expand along, and inside, the streak rather than
        //      passing as isolated circles from a distant point source.
        for (int ring = 0; ring < 2; ring++)
        {
            // Four cycles a second, and the two rings stay half a cycle apart.
            float phase = Mathf.PosMod((_age - 0.5f) * 4f + ring * .5f, 1f);
            Vector2 pos = Focus.Lerp(tip, phase);
            DrawSetTransform(pos, 0f, new Vector2(1f, .3f));
            DrawArc(Vector2.Zero, 2f + phase * halfWidth * .55f, 0f, Mathf.Tau, 24,
                    new Color(.5f, .95f, 1f, blast * .6f), 1.1f, true);
            DrawSetTransform(Vector2.Zero, 0f, null);
        }
    }
}
