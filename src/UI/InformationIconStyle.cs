/*
 * Builds a filled stylebox with a one-pixel border and corner radii of half the given diameter, so
 * a square control of that size draws as a circle.
 */
using Godot;

namespace CyberHacker.UI;

public static class InformationIconStyle
{
    /// <summary>
    /// Integer division sets each radius: the default 20 gives 10, and an odd 21 also gives 10.
    /// </summary>
    public static StyleBoxFlat Create(int diameter = 20) => new()
    {
        BgColor = new Color("0c2935"),
        BorderColor = new Color("52bcc6"),
        BorderWidthLeft = 1,
        BorderWidthRight = 1,
        BorderWidthTop = 1,
        BorderWidthBottom = 1,
        CornerRadiusTopLeft = diameter / 2,
        CornerRadiusTopRight = diameter / 2,
        CornerRadiusBottomLeft = diameter / 2,
        CornerRadiusBottomRight = diameter / 2
    };
}
