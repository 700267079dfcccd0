/*
 * Draws a centred row of four white dots: the first Filled are solid and the rest are outlines, so
 * any Filled of 4 or more fills them all.
 */
using Godot;

namespace CyberHacker.Subnet;

public partial class DifficultyIndicators : Label
{
    public int Filled { get; set; }
    public const float Diameter = 9f;
    public const float Spacing = 15f;

    public override void _Draw()
    {
        for (var index = 0; index < 4; index++)
        {
            // Offsets of (index − 1.5) × 15 put the centres at −22.5, −7.5, 7.5 and 22.5 from the
            // middle.
            var center = new Vector2(Size.X / 2f + (index - 1.5f) * Spacing, Size.Y / 2f);
            if (index < Filled) DrawCircle(center, 4.5f, Colors.White);
            else DrawArc(center, 4f, 0f, Mathf.Tau, 32, Colors.White, 1f, true);
        }
    }
}
