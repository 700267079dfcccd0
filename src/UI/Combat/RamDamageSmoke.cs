using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// Dark smoke rising from the RAM row after integrity hits and while integrity is critical.
/// Strength runs from 0 (nothing) to 1.2 (a heavy, ember-lit plume).
/// </summary>
public sealed class RamDamageSmoke
{
    private const int Puffs = 14;
    private const float Rise = 2.4f;
    private GradientTexture2D? _texture;
    private Gradient? _gradient;

    /// <summary>
    /// Created lazily and shared by every puff, so Draw recreates it after Release.
    /// </summary>
    private Texture2D Texture => _texture ??= new GradientTexture2D
    {
        Width = 64,
        Height = 64,
        Gradient = _gradient = new Gradient { Offsets = new[] { 0f, .45f, 1f }, Colors = new[] { Colors.White, new Color(1, 1, 1, .55f), new Color(1, 1, 1, 0) } },
        Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(.5f, .5f),
        FillTo = new Vector2(1, .5f)
    };

    public void Release() { _texture?.Dispose(); _texture = null; _gradient?.Dispose(); _gradient = null; }

    public void Draw(Control canvas, Rect2 ramBounds, float phase, float strength)
    {
        if (strength <= 0f || ramBounds.Size.X <= 0f) return;
        var texture = Texture;
        for (var i = 0; i < Puffs; i++)
        {
            // Each puff rises from its own spot along the row's top edge on a Rise-second cycle,
            // offset so the puffs do not rise in step.
            var t = (phase / Rise + i * .37f) % 1f;
            var x = ramBounds.Position.X + ramBounds.Size.X * ((i * .61f + .05f) % 1f) + Mathf.Sin(phase * .9f + i) * 14f;
            var center = new Vector2(x, ramBounds.Position.Y + 10f - t * (40f + 50f * strength));
            var size = (26f + 44f * t) * (.7f + .3f * strength);
            // Fades in over the first 15% of its rise and out over the rest.
            var alpha = Mathf.Min(1f, t / .15f) * (1f - t) * .42f * Mathf.Min(1f, strength);
            canvas.DrawTextureRect(texture, new Rect2(center - Vector2.One * size / 2f, Vector2.One * size), false, new Color(.08f, .07f, .07f, alpha));
            // Above full strength, the lowest part of each plume glows like embers.
            if (strength > 1f && t < .3f) canvas.DrawTextureRect(texture, new Rect2(center - Vector2.One * size / 4f, Vector2.One * size / 2f), false, new Color(1f, .32f, .08f, (strength - 1f) * 5f * (1f - t / .3f) * .35f));
        }
    }
}
