/*
 * Plays a short corrupt-data animation over the whole combat screen. Its only clock is Age, which
 * _Process advances by frame time times a speed factor until Duration, then frees the node.
 * Configure must run first: it supplies the RAM and destination controls, the card picture and the
 * count, and _Draw draws nothing while any of these is missing or freed. Point and Area map other
 * controls into this node's local space, so the animation path follows those controls as they
 * move.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class CorruptDataInjection : Control
{
    public const float Duration = 0.96f;

    public float Age { get; private set; }
    public int Quantity { get; private set; }
    public CorruptInjectionDestination Destination { get; private set; }
    public Vector2 SourceNormalized { get; private set; }
    public Texture2D Illustration { get; private set; }
    public Vector2 DestinationPoint => Point(_destination);
    /// <summary>
    /// The hit spot sits 68% across the RAM control's width and 6 px below its top edge.
    /// </summary>
    public Vector2 ImpactPoint => Area(_ram).Position + new Vector2(Area(_ram).Size.X * .68f, 6);
    /// <summary>
    /// This matches the full-size card before it starts moving: 112x104, centred 60 px above the
    /// impact, so it spans from 112 to 8 px above it.
    /// </summary>
    public Rect2 ManifestationBounds => new(ImpactPoint + new Vector2(-56, -112), new(112, 104));
    private Control _ram, _destination;
    private float _speed = 1;
    private bool _backlash;
    private static readonly Color Crimson = new("ed2743");
    private static readonly Color Dark = new("14070c");
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        FocusMode = FocusModeEnum.None;
        ZIndex = 12;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        ClipContents = false;
    }
    public void Configure(Control source, Control ram, Control destination, Texture2D illustration, CorruptInjectionBatch batch, float speed)
    {
        // Enemy id 0 marks a self-inflicted batch. _Draw then skips the incoming burst and the
        // shard phase and shows only the cards and the closing ring.
        _backlash = batch.EnemyId == 0;
        _ram = ram;
        _destination = destination;
        Illustration = illustration;
        Quantity = batch.Quantity;
        Destination = batch.Destination;
        _speed = speed;
        // The source is stored as a fraction of this node's size, and _Draw multiplies it back by
        // Size, so the start point scales with the overlay. Size.Max(Vector2.One) avoids dividing
        // by zero before layout.
        SourceNormalized = source is null ? new(.5f, .25f) : Point(source) / Size.Max(Vector2.One);
    }
    private Vector2 Point(Control c) => GetGlobalTransformWithCanvas().AffineInverse() * (c.GetGlobalTransformWithCanvas() * (c.Size / 2));
    private Rect2 Area(Control c) => new(GetGlobalTransformWithCanvas().AffineInverse() * c.GlobalPosition, c.Size);
    public override void _Process(double delta)
    {
        // With speed 2, the 0.96 s sequence ends after 0.48 s of real time.
        Age += (float)delta * _speed;
        QueueRedraw();
        if (Age >= Duration) QueueFree();
    }
    public void Stop() { SetProcess(false); Hide(); QueueFree(); }
    public override void _Draw()
    {
        if (!IsInstanceValid(_ram) || !IsInstanceValid(_destination) || Illustration is null || Age >= Duration) return;
        var impact = ImpactPoint; var source = SourceNormalized * Size; var target = Point(_destination);
        // In phase one a diamond head eases quadratically from the source to the impact over 0.22
        // of Age. Five trail marks follow it, each lagging 0.014 and one px narrower.
        if (!_backlash && Age < .23f)
        {
            var travel = Mathf.Pow(Mathf.Clamp(Age / .22f, 0, 1), 2);
            var burst = source.Lerp(impact, travel);
            for (int n = 0; n < 5; n++)
            {
                float age = Mathf.Pow(Mathf.Clamp((Age - n * .014f) / .22f, 0, 1), 2); var trail = source.Lerp(impact, age); var size = new Vector2(10 - n, 5);
                DrawRect(new(trail - size / 2, size), Dark); DrawLine(trail + new Vector2(-4, -3), trail + new Vector2(3, 2), new(Crimson, 1 - n * .15f), 2);
            }
            DrawPolyline(new[] { burst + new Vector2(0, -8), burst + new Vector2(8, 0), burst + new Vector2(0, 8), burst + new Vector2(-8, 0), burst + new Vector2(0, -8) }, Crimson, 2, true);
        }
        // Phase two overlaps the end of phase one. Twelve shards in three rows spread sideways
        // from the impact and fade linearly until Age 0.43.
        if (!_backlash && Age >= .2f && Age < .43f)
        {
            float t = (Age - .2f) / .23f;
            for (int n = 0; n < 12; n++)
            {
                float sweep = (n - 5.5f) * 15; Vector2 origin = impact + new Vector2(sweep * t, (n % 3 - 1) * 6);
                DrawRect(new(origin, new(9 + n % 3 * 4, 2)), new(n % 3 == 0 ? Dark : Crimson, 1 - t));
                DrawRect(new(impact + new Vector2((n - 5.5f) * 35 * t, -(9 + n % 4 * 8) * t), new(3 + n % 3, 3)), new(Crimson, 1 - t));
            }
        }
        var start = impact + new Vector2(0, -60);
        // At most four stacked cards are drawn, so Quantity 6 gives i = 3..0. They are drawn back
        // to front, so card 0 ends on top. Each fades in from .32 + i*.025 over .08, waits at the
        // start, then flies from about Age .62 over .28, eased, while shrinking.
        if (Age >= .32f && Age < .94f)
            for (int i = Mathf.Min(Quantity - 1, 3); i >= 0; i--)
            {
                if (Age < .32f + i * .025f) continue;
                // For example, card 0 at Age .76 has p = .5: it is a quarter of the way to the
                // target at scale .56. Before Age .47, every third step of Age*70 dims the card to
                // 40%, which makes it flicker.
                float p = Mathf.Clamp((Age - .62f - i * .008f) / .28f, 0, 1); if (p >= 1) continue; var pos = start.Lerp(target, p * p); float scale = Mathf.Lerp(1, .12f, p); float alpha = Mathf.Min(1, (Age - .32f - i * .025f) / .08f) * (1 - p * .3f); if (Age < .47f && (int)(Age * 70) % 3 == 0) alpha *= .4f;
                var fragment = new Vector2(i * 5, -i * 4) * scale; var s = new Vector2(112, 104) * scale; var card = new Rect2(pos + fragment - s / 2, s);
                DrawRect(card, new(Dark, alpha * (i == 0 ? .94f : .5f))); DrawRect(card, new(Crimson, alpha * (i == 0 ? .8f : .35f)), false, 1);
                // The picture is scaled uniformly to fit within 84% of the card's width and 74% of
                // its height.
                var size = Illustration.GetSize(); float ratio = Mathf.Min(s.X * .84f / size.X, s.Y * .74f / size.Y); var glyph = size * ratio;
                DrawTextureRect(Illustration, new(pos + fragment - glyph / 2 - new Vector2(0, 5) * scale, glyph), false, new(1, 1, 1, alpha));
                if (i == 0 && scale > .55f)
                {
                    var font = ThemeDB.FallbackFont;
                    // At scale .9 and above the full label shows; between .55 and .9 only the
                    // count shows. The font then shrinks one step at a time, down to 7 at the
                    // smallest, until the text fits the card width minus margins.
                    var label = scale < .9f
                        ? (Quantity > 1 ? $"×{Quantity}" : "")
                        : (Quantity > 1 ? $"CORRUPT DATA ×{Quantity}" : "CORRUPT DATA");
                    int fontSize = scale < .9f ? 12 : Mathf.RoundToInt(11 * scale);
                    while (fontSize > 7 && font.GetStringSize(label, fontSize: fontSize).X > s.X - 10) fontSize--;
                    DrawString(font, card.Position + new Vector2(5, s.Y - 7), label, HorizontalAlignment.Center, s.X - 10, fontSize, new(1, .65f, .68f, alpha));
                    if (Age < .55f) for (int line = 0; line < 3; line++) DrawRect(new(card.Position + new Vector2(3, 14 + line * 22), new(s.X - 6, 2)), new(Crimson, alpha * .22f));
                }
            }
        // In the closing ring at the destination, the radius grows from 12 to 26 while it fades
        // over the last tenth of the sequence.
        if (Age >= .86f)
        {
            float p = Mathf.Clamp((Age - .86f) / .10f, 0, 1);
            DrawArc(target, 12 + 14 * p, 0, Mathf.Tau, 20, new(Crimson, 1 - p), 2, true);
        }
    }
}
