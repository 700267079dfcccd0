/*
 * Draws an enemy as one body layer plus ten fragment layers, and animates them with an idle float,
 * a signature pulse, an attack charge-and-burst and a hit recoil. The textures are loaded once
 * into static fields that every instance shares. _Process advances the effect timers and _Draw
 * reads them, mapping 800x800 source-space positions into the control through the crop that
 * Configure sets. Until Configure runs, the crop is empty and nothing is drawn. If any layer is
 * missing or is not 800x800, animation and signature support stay off.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class IceVisual : EnemyAnimationVisual
{
    const string Folder = "res://Assets/Images/Enemies/Ice/";
    static Texture2D _body;
    static readonly Texture2D[] Fragments = new Texture2D[10];
    static readonly Vector2[] Centers = new Vector2[10];
    static bool _loaded, _valid;
    Rect2 _crop;
    /// <summary>
    /// The timers start at 10, past every threshold, so no effect plays until a Start method sets
    /// one to zero; _Process caps them at 10.
    /// </summary>
    float _time, _signature = 10f, _attack = 10f, _hit = 10f;
    IceCoreFlash _flash;

    [Export] public float FloatPixels { get; set; } = 3.5f;
    [Export] public float CrystalMotionPixels { get; set; } = 2.8f;
    [Export] public float BurstPixels { get; set; } = 8f;
    [Export] public float LightStrength { get; set; } = 1f;
    public bool LayersAvailable => _valid;
    public override bool SupportsSignature => _valid;
    public override bool SignatureActive => _signature < 1.4f;
    public override bool ReactionActive => _attack < .62f || _hit < .42f;

    public override void _Ready()
    {
        base._Ready(); MouseFilter = MouseFilterEnum.Ignore; TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        _flash = new IceCoreFlash { MouseFilter = MouseFilterEnum.Ignore };
        // _loaded is static, so loading happens once for all instances, while each instance still
        // adds its own flash child.
        AddChild(_flash); if (_loaded) return; _loaded = true; _body = Load("ice_body");
        for (var i = 0; i < Fragments.Length; i++)
        {
            Fragments[i] = Load($"fragment_{i + 1:00}");
            // Each center is the middle of the fragment's opaque area in source pixels; it serves
            // as the fragment's pivot and gives its direction away from the core.
            if (Fragments[i] != null) using (var img = Fragments[i].GetImage())
                Centers[i] = img.GetUsedRect().GetCenter();
        }
        // The null-conditional size check makes any missing texture fail validation instead of
        // throwing.
        _valid = _body?.GetSize() == new Vector2(800, 800) && System.Array.TrueForAll(Fragments, t => t?.GetSize() == new Vector2(800, 800));
        if (!_valid) GD.PushWarning("ICE layers missing or mismatched; original static artwork retained.");
    }

    static Texture2D Load(string name) => ResourceLoader.Exists(Folder + name + ".png") ? GD.Load<Texture2D>(Folder + name + ".png") : null;
    /// <summary>
    /// For an atlas texture only its region is shown: a region at (100,50) puts source pixel
    /// (100,50) at the control's top-left corner.
    /// </summary>
    public void Configure(Texture2D texture) { _crop = texture is AtlasTexture a ? a.Region : new Rect2(Vector2.Zero, texture.GetSize()); QueueRedraw(); }
    protected override void StartSignature() => _signature = 0;
    protected override void StopSignature() { _signature = 10; QueueRedraw(); }
    protected override void StartAttack() { if (_valid) _attack = 0; }
    protected override void StartHit() { if (_valid) _hit = 0; }
    protected override void ResetReactions() { _attack = _hit = 10; QueueRedraw(); }
    public override void _Process(double delta)
    {
        base._Process(delta); if (!CanAnimate || !_valid) return;
        var d = (float)delta; _time += d;
        _signature = Mathf.Min(10, _signature + d); _attack = Mathf.Min(10, _attack + d); _hit = Mathf.Min(10, _hit + d);
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!_valid || _crop.Size.X <= 0 || _crop.Size.Y <= 0) return;
        var scale = Size / _crop.Size; var center = Size / 2f;
        // The core point is in source pixels; corePos is relative to the control center because
        // drawing later happens around pos.
        var core = new Vector2(410, 384); var corePos = (core - _crop.Position) * scale - center;
        var pulse = SignatureActive ? Mathf.Pow(Mathf.Sin(_signature / 1.4f * Mathf.Pi), 2) : 0;
        // Attack timeline: from 0 to 0.14 s the core charges (chargeDim rises), from 0.14 to 0.62
        // s the burst plays, and from 0.14 to 0.26 s the flash fades.
        var chargeDim = _attack < .14f ? Mathf.SmoothStep(0, 1, _attack / .14f) : 0;
        var attackT = _attack >= .14f && _attack < .62f ? (_attack - .14f) / (.62f - .14f) : 1;
        // Burst peaks a third of the way in: at attackT 1/6 it is sin(π/2)·5/6 ≈ 0.83, and it
        // reaches zero by attackT 1.
        var burst = attackT < 1 ? Mathf.Sin(Mathf.Pi * Mathf.Min(1, attackT * 3)) * (1 - attackT) : 0;
        var flash = _attack >= .14f && _attack < .26f ? Mathf.Pow(1 - (_attack - .14f) / (.26f - .14f), 2) : 0;
        // The hit rises to full within 0.055 s, then fades by 0.42 s.
        var hit = _hit < .42f ? Mathf.Sin(Mathf.Min(1, _hit / .055f) * Mathf.Pi / 2) * Mathf.Pow(1 - _hit / .42f, 1.5f) : 0;
        // Idle motion is scaled down by the strongest active effect, so a hit value of 0.6 leaves
        // 40% idle amplitude.
        var still = 1 - Mathf.Max(pulse, Mathf.Max(chargeDim, Mathf.Max(burst, hit)));
        var pos = center + new Vector2(-5.5f * hit - 1.2f * burst, FloatPixels * Mathf.Sin(_time * .85f) * still + 3.8f * hit);
        var rot = .012f * Mathf.Sin(_time * .6f) * still - .055f * hit;
        // The full 800x800 layer is placed so that the crop fills the control, offset by -center
        // because the transform origin is pos.
        var rect = new Rect2(-_crop.Position * scale - center, new Vector2(800, 800) * scale);
        DrawSetTransform(pos, rot); DrawTextureRect(_body, rect, false);

        for (var i = 0; i < Fragments.Length; i++)
        {
            var local = (Centers[i] - _crop.Position) * scale - center;
            var outward = (Centers[i] - core).Normalized();
            var drift = new Vector2(Mathf.Sin(_time * (.55f + i * .035f) + i * 1.7f), Mathf.Sin(_time * (.7f + i * .027f) + i * 2.3f)) * CrystalMotionPixels + outward * (Mathf.Sin(_time * (.5f + i * .023f) + i * 1.3f) * CrystalMotionPixels * .55f);
            var hitKick = new Vector2(i % 2 == 0 ? -3.8f : 1.1f, 1.3f + i % 3 * 1.2f) * hit;
            var burstMove = outward * (-4f * pulse - 3.5f * chargeDim + BurstPixels * burst);
            var offset = drift * still + burstMove + hitKick;
            var rotationOffset = .055f * Mathf.Sin(_time * (.6f + i * .02f) + i * 2) * still + (i % 2 == 0 ? -.13f : .035f) * hit;
            DrawSetTransform(pos + local.Rotated(rot) + offset, rot + rotationOffset);
            // The rect is shifted by -local because the origin now sits at the fragment center, so
            // with zero offset the fragment lines up with the body.
            DrawTextureRect(Fragments[i], new Rect2(rect.Position - local, rect.Size), false);
        }
        DrawSetTransform(pos, rot);
        var glow = .5f + .5f * Mathf.Sin(_time * Mathf.Pi * 2 / 3.4f);
        var strength = LightStrength * (.1f + .35f * glow + .8f * pulse + .7f * chargeDim);
        var radius = 42 * scale.X;
        if (hit > 0) DrawCircle(corePos, radius * .9f, new Color(.005f, .06f, .16f, hit * (.2f + .5f * Mathf.Abs(Mathf.Sin(_hit * 85)))));
        // Five rings are drawn from largest to smallest, each with alpha capped at 0.15 so they
        // stack into a soft glow.
        for (var i = 5; i >= 1; i--) DrawCircle(corePos, radius * (.6f + i * .12f), new Color(.02f, .65f, 1, Mathf.Clamp(strength * .07f, 0, .15f)));
        DrawCircle(corePos, radius * .42f, new Color(.65f, 1, 1, Mathf.Clamp(strength * .5f, 0, .85f)));
        _flash.SetFlash(pos + corePos.Rotated(rot), flash * LightStrength, Mathf.Max(7f, radius * 1.5f));
        // A shockwave ring grows from the core radius to 48% of the shorter side between 0.3 and
        // 1.15 s of the signature, fading in and out.
        if (SignatureActive && _signature >= .3f && _signature < 1.15f)
        {
            var t = (_signature - .3f) / .85f;
            var wave = Mathf.Lerp(radius, Mathf.Min(Size.X, Size.Y) * .48f, t);
            var alpha = Mathf.Sin(Mathf.Pi * t) * LightStrength;
            DrawArc(corePos, wave, 0, Mathf.Tau, 96, new Color(.01f, .4f, 1, alpha * .18f), 7, true);
            DrawArc(corePos, wave, 0, Mathf.Tau, 96, new Color(.03f, .8f, 1, alpha * .8f), 3, true);
            DrawArc(corePos, wave, 0, Mathf.Tau, 96, new Color(.65f, 1, 1, alpha * .7f), 1.2f, true);
        }
        // Resets the transform so later drawing on this canvas item is not offset.
        DrawSetTransform(Vector2.Zero, 0);
    }
}
