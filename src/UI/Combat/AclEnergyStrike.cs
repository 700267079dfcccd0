/*
 * Draws five padlock projectiles that fly outward from their own source points, each launching
 * 0.02 s after the previous one, inside a clipped overlay. Configure loads the lock texture, crops
 * it to its used pixels and assigns the lighting shader. SetPose then supplies the age, the
 * sources and the bounds, and _Draw renders trail streaks, the lock and a brief flare on the lead
 * lock. Stop pushes the age past the active window so nothing is drawn.
 */
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// Five transparent ACL padlocks, with forward motion blur and a launch flare.
/// </summary>
public partial class AclEnergyStrike : Control
{
    /// <summary>
    /// Travel offsets in pixels per lock; index 0 is the lead lock and moves straight down.
    /// </summary>
    private static readonly Vector2[] Directions = new[]
    {
        new Vector2(0, 105), new Vector2(-160, -55), new Vector2(160, -55),
        new Vector2(-135, 80), new Vector2(135, 80),
    };
    private Texture2D _lock;
    private float _aspect = 1;
    private bool _available;
    /// <summary>
    /// Starts outside the 0.23 to 1.1 window, so nothing draws before SetPose.
    /// </summary>
    private float _age = 10;
    private readonly Vector2[] _sources = new Vector2[5];

    public bool CanProject => _available && _lock != null && new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
    public bool Active => CanProject && _age >= 0.23f && _age < 1.1f;
    public float Depth => Progress(0);
    public Vector2 Centre => ProjectileCentre(0);
    public float Length => ProjectileSize(0);
    public Vector2 Source(int index) => _sources[index];
    /// <summary>
    /// Lock i starts at 0.23 + 0.02 * i seconds and arrives 0.55 s later; for example, index 4 at
    /// age 0.5 gives (0.5 - 0.31) / 0.55, about 0.35.
    /// </summary>
    public float Progress(int index) =>
        Mathf.Clamp((_age - (0.23f + index * 0.02f)) / 0.55f, 0, 1);
    public Vector2 ProjectileCentre(int index) =>
        _sources[index] + Directions[index] * Mathf.Pow(Progress(index), 1.65f);
    public float ProjectileSize(int index) =>
        Mathf.Lerp(5, index == 0 ? 110 : 92, Mathf.Pow(Progress(index), 1.6f));

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        ZIndex = 10;
        TextureFilter = TextureFilterEnum.Linear;
    }

    public void Configure(bool available)
    {
        _available = available;
        var atlas = GD.Load<Texture2D>(
            "res://Assets/Images/Effects/ACL/lockdown_lock.png");
        using var image = atlas.GetImage();
        var used = image.GetUsedRect();
        _lock = new AtlasTexture { Atlas = atlas, Region = used };
        // Keeps the cropped lock's proportions when it is drawn at a given height.
        _aspect = (float)used.Size.X / used.Size.Y;
        Material = new ShaderMaterial
        {
            Shader = GD.Load<Shader>(
                "res://Assets/Shaders/AclLockLighting.gdshader")
        };
    }

    /// <summary>
    /// Expects at least five sources in parent space and converts them to local space by
    /// subtracting the new Position.
    /// </summary>
    public void SetPose(float age, Vector2[] sources, Rect2 bounds)
    {
        Position = bounds.Position;
        Size = bounds.Size;
        for (var i = 0; i < 5; i++)
        {
            _sources[i] = sources[i] - Position;
        }
        _age = age;
        QueueRedraw();
    }

    public void Stop() { _age = 10; QueueRedraw(); }

    public override void _Draw()
    {
        if (!Active || _lock == null) return;
        // Lock 0 is drawn last, so the lead lock sits on top.
        for (var index = 4; index >= 0; index--)
        {
            var age = _age - (0.23f + index * 0.02f);
            if (age < 0 || age > 0.76f) continue;
            // Fades in over the first 0.06 s and out between 0.55 and 0.76 s.
            var lifetime = Mathf.SmoothStep(0, 0.06f, age) *
                           (1 - Mathf.SmoothStep(0.55f, 0.76f, age));
            var centre = ProjectileCentre(index);
            var direction = Directions[index].Normalized();
            var size = ProjectileSize(index);
            // The farthest echo is faintest and thinnest: alpha is lifetime * 0.12 for echo 3 and
            // lifetime * 0.36 for echo 1.
            for (var echo = 3; echo >= 1; echo--)
            {
                var offset = echo * size * 0.23f;
                DrawLine(
                    centre - direction * offset,
                    centre - direction * (offset + size * 0.22f),
                    new Color(0.04f, 0.7f, 1f, lifetime * 0.12f * (4 - echo)),
                    Mathf.Max(1, size * 0.035f * (4 - echo)),
                    true);
            }
            // Side locks tilt toward their horizontal heading, by up to 0.12 radians at full
            // progress.
            DrawSetTransform(
                centre,
                index == 0 ? 0 : Mathf.Sign(Directions[index].X) * 0.12f * Progress(index));
            DrawTextureRect(_lock,
                new Rect2(new Vector2(-size * _aspect / 2, -size / 2),
                          new Vector2(size * _aspect, size)),
                false, new Color(1, 1, 1, lifetime));
            DrawSetTransform(Vector2.Zero);
            if (index == 0 && age < 0.065f)
            {
                // The flare fades linearly from 1 to 0 over the first 0.065 s.
                var flare = 1 - age / 0.065f;
                DrawLine(
                    _sources[0] - new Vector2(6, 0), _sources[0] + new Vector2(6, 0),
                    new Color(0.8f, 1f, 1f, flare), 2, true);
            }
        }
    }
}
