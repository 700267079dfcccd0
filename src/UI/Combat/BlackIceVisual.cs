/*
 * Animates an enemy from layered textures: a static body, ten fragment layers that drift and
 * rotate around their own centers, and a tinted glow layer with stacked circles at a fixed source
 * point. The textures are loaded once into static fields that every instance shares. If any layer
 * is missing or its size differs from the original, processing stops and this class's _Draw draws
 * nothing. Each frame _Process advances the signature, attack, hit and random-flash ages and
 * queues a redraw. _Draw turns those ages into envelopes that move the fragments and brighten the
 * glow. Starting an effect sets its age to 0, and an age of 10 reads as idle.
 */
using Godot;
using System;

namespace CyberHacker.UI.Combat;

public partial class BlackIceVisual : EnemyAnimationVisual
{
    private const string Folder = "res://Assets/Images/Enemies/BlackIce/";
    private static Texture2D _original, _body, _glow;
    private static readonly Texture2D[] Fragments = new Texture2D[10];
    private static readonly Vector2[] FragmentCenters = new Vector2[10];
    private static bool _loaded, _valid;
    private Rect2 _crop;
    /// <summary>
    /// Ages start at 10 because that is past every window checked later (2.4, 0.78, 0.36 and 0.12
    /// seconds), so nothing plays until it is started.
    /// </summary>
    private float _signatureAge = 10f, _time, _attackAge = 10, _hitAge = 10, _flashAge = 10, _nextFlash = 2.7f;
    private readonly Random _random = new Random();
    [Export(PropertyHint.Range, "0,8,0.1")] public float FragmentMotionPixels { get; set; } = 3.2f;
    [Export(PropertyHint.Range, "0,20,0.1")] public float BurstPixels { get; set; } = 8;
    [Export(PropertyHint.Range, "0,10,0.1")] public float HitShakePixels { get; set; } = 4.5f;
    [Export(PropertyHint.Range, "0,3,0.05")] public float CoreIntensity { get; set; } = 1.0f;
    public override bool SupportsSignature => _valid;
    public override bool SignatureActive => _signatureAge < 2.4f;
    protected override EnemyReactionPolicy ReactionPolicy => EnemyReactionPolicy.IndependentChannels;
    protected override void StartSignature() => _signatureAge = 0f;
    protected override void StopSignature() { _signatureAge = 10f; QueueRedraw(); }
    public bool LayersAvailable => _valid;
    public Vector2 SourceCanvasSize => _original?.GetSize() ?? Vector2.Zero;
    public override bool ReactionActive => _attackAge < 0.78f || _hitAge < 0.36f;

    public override void _Ready()
    {
        base._Ready();
        // The first random flash comes 2 to 4 seconds after the node is ready.
        _nextFlash = 2.0f + 2.0f * (float)_random.NextDouble();
        MouseFilter = MouseFilterEnum.Ignore; FocusMode = FocusModeEnum.None;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        if (!_loaded)
        {
            // The flag is set before loading, so a failed load is not retried by later instances.
            _loaded = true;
            _original = Load("black_ice_original");
            _body = Load("black_ice_body");
            _glow = Load("core_glow");
            for (int i = 0; i < Fragments.Length; i++)
            {
                Fragments[i] = Load($"fragment_{i + 1:00}");
                // Each center is the middle of the fragment's non-transparent rectangle, in
                // source-image pixels.
                if (Fragments[i] is Texture2D fragment)
                    using (Image image = fragment.GetImage())
                        FragmentCenters[i] = image.GetUsedRect().GetCenter();
            }
            // Every layer must match the original's size, because _Draw draws all of them into the
            // same rectangle.
            _valid = _original != null && _body != null && _glow != null
                && _body.GetSize() == _original.GetSize() && _glow.GetSize() == _original.GetSize()
                && Array.TrueForAll(Fragments, t => t != null && t.GetSize() == _original.GetSize());
            if (!_valid) GD.PushWarning("Black ICE animation layers missing or mismatched; using static artwork.");
        }
        // Each instance crops to the original's used area by default, and SetCrop can replace that
        // crop.
        if (_original != null) using (Image image = _original.GetImage()) _crop = image.GetUsedRect();
        if (!_valid) SetProcess(false);
    }

    private static Texture2D Load(string name)
    {
        string path = Folder + name + ".png";
        // A missing file returns null, which later makes _valid false.
        return ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
    }

    public void SetCrop(Rect2 region) { _crop = region; QueueRedraw(); }
    protected override void StartAttack() { if (_valid && IsInsideTree() && !IsQueuedForDeletion()) _attackAge = 0f; }
    protected override void StartHit() { if (_valid && IsInsideTree() && !IsQueuedForDeletion()) _hitAge = 0f; }
    protected override void ResetReactions() { _attackAge = _hitAge = _flashAge = 10f; QueueRedraw(); }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!CanAnimate) return;
        // Ages are capped at 10, which keeps every effect window closed while idle.
        _signatureAge = Mathf.Min(10f, _signatureAge + (float)delta);
        float step = (float)delta; _time += step;
        _attackAge = Mathf.Min(10f, _attackAge + step);
        _hitAge = Mathf.Min(10f, _hitAge + step);
        _flashAge = Mathf.Min(10f, _flashAge + step);
        _nextFlash -= step;
        if (_nextFlash <= 0)
        {
            _flashAge = 0f;
            _nextFlash = 2.0f + 2.0f * (float)_random.NextDouble();
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        // This guard prevents a division by zero when scale is computed on the next line.
        if (!_valid || _crop.Size.X <= 0 || _crop.Size.Y <= 0) return;
        // The scale maps crop pixels to control pixels, and source is the point fragments move
        // away from and the core circles are drawn on.
        Vector2 scale = Size / _crop.Size, source = new Vector2(645, 614);
        Vector2 sourceOffset = (source - _crop.Position) * scale - Size / 2f;
        float signature = SignatureActive ? Mathf.Pow(Mathf.Sin(_signatureAge / 2.4f * Mathf.Pi), 2f) : 0f;
        // The burst ramps from 0 to 1 over the first 0.24 s of an attack, then drops to 0.
        float burst = _attackAge < 0.24f ? Mathf.SmoothStep(0f, 1f, _attackAge / 0.24f) : 0f;
        float recovery = _attackAge >= 0.24f && _attackAge < 0.78f ? (_attackAge - 0.24f) / 0.54f : 1f;
        // Recovery runs from 0 to 1 over 0.54 s. At an attack age of 0.33, recovery is 1/6, so
        // release is sin(pi/2)·5/6 ≈ 0.83, about 6.7 px outward with BurstPixels at 8.
        float release = _attackAge >= 0.24f && _attackAge < 0.78f
            ? Mathf.Sin(Mathf.Pi * Mathf.Min(1f, recovery * 3f)) * (1f - recovery) : 0f;
        float hitFlash = _attackAge >= 0.24f && _attackAge < 0.32f
            ? 1f - (_attackAge - 0.24f) / 0.08f : 0f;
        // The hit envelope decays quadratically, for example to 0.25 at 0.18 s.
        float hit = _hitAge < 0.36f ? Mathf.Pow(1f - _hitAge / 0.36f, 2f) : 0f;
        float shockFlash = hit * (0.30f + 0.70f * Mathf.Abs(Mathf.Cos(_hitAge * 80f)));
        float flash = _flashAge < 0.12f ? Mathf.Pow(1f - _flashAge / 0.12f, 2f) : 0f;
        Vector2 globalSway = new Vector2(0, 0.8f * Mathf.Sin(_time * 1.1f));
        Vector2 hitShake = new Vector2(hit * HitShakePixels * Mathf.Sin(_hitAge * 95f),
            hit * HitShakePixels * 0.35f * Mathf.Sin(_hitAge * 71f));
        Vector2 center = Size / 2f + globalSway + hitShake;
        DrawSetTransform(center, 0, null);
        // The whole original is placed so the crop's top-left lands at the control's top-left,
        // relative to the centered transform.
        Rect2 drawRect = new Rect2(-_crop.Position * scale - Size / 2f, _original.GetSize() * scale);
        DrawTextureRect(_body, drawRect, false);
        for (int i = 0; i < Fragments.Length; i++)
        {
            // The transform is moved to home so each fragment rotates about its own center, and
            // the rect is shifted by -home to cancel that move.
            Vector2 fragmentCenter = FragmentCenters[i], home = (fragmentCenter - _crop.Position) * scale - Size / 2f;
            Vector2 outward = (fragmentCenter - source).Normalized();
            // Phases and speeds differ by index so fragments don't move in step. Signature and
            // burst pull fragments inward, while release and hit push them out.
            Vector2 motion = new Vector2(Mathf.Sin(_time * (0.8f + i * 0.081f) + i),
                Mathf.Sin(_time * (1.07f + i * 0.067f) + i * 1.7f)) * FragmentMotionPixels * (1f - 0.65f * burst)
                + outward * (-5f * signature - 3.2f * burst + BurstPixels * release
                    + BurstPixels * 0.65f * hit * Mathf.Cos(_hitAge * 15f));
            float rotation = 0.075f * Mathf.Sin(_time * (0.7f + i * 0.039f) + i * 2f) + outward.X * 0.12f * hit;
            DrawSetTransform(center + home + motion, rotation, null);
            DrawTextureRect(Fragments[i], new Rect2(drawRect.Position - home, drawRect.Size), false);
        }
        DrawSetTransform(center, 0, null);
        float pulse = 0.5f + 0.5f * Mathf.Sin(_time * Mathf.Tau / 2.8f);
        float glow = CoreIntensity * (0.15f + 0.40f * pulse + 0.85f * signature + 0.65f * burst
            + 1.60f * hitFlash + 1.30f * flash + 0.9f * shockFlash);
        // A red value of 3 overbrightens the glow layer, and its alpha is capped at 1.
        DrawTextureRect(_glow, drawRect, false, new Color(3f, 0.35f, 0.15f,
           Mathf.Min(1f, glow)));
        // Ten faint circles with radii from 11 down to 3.35 px stack into a soft halo.
        for (int i = 10; i >= 1; i--) DrawCircle(sourceOffset, 2.5f + i * 0.85f, new Color(1f, 0.025f, 0.005f, Mathf.Min(0.18f, glow * 0.065f)));
        DrawCircle(sourceOffset, 2.3f, new Color(1f, 0.08f, 0.015f, Mathf.Clamp(glow * 0.55f, 0f, 1f)));
        // The bright core follows whichever of the three flashes is strongest.
        float brightCore = CoreIntensity * Mathf.Max(flash, Mathf.Max(hitFlash, shockFlash));
        DrawCircle(sourceOffset, 1.5f, new Color(1f, 0.65f, 0.30f, Mathf.Clamp(brightCore * 0.9f, 0f, 1f)));
        // The transform is reset so later drawing on this canvas isn't offset.
        DrawSetTransform(Vector2.Zero, 0, null);
    }
}
