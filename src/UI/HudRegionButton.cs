using Godot;

namespace CyberHacker.UI;

/// <summary>
/// Flat text button for a top-bar region so the label sits right on top of the
/// header graphic. Every state uses an empty stylebox with a small top margin;
/// focus and hover are signposted by a 2px running-bright underline near the
/// bottom edge.
/// </summary>
public partial class HudRegionButton : Button
{
    public override void _Ready()
    {
        Flat = true;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // Smaller label so it sits inside the terminal's own header band rather
        // than reaching below the seam onto its inner edge.
        AddThemeFontSizeOverride("font_size", 13);
        // Overriding focus with an empty box replaces the default focus frame with the drawn
        // underline.
        foreach (var state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
            // Start the readable line a comfortable margin above the seam rather
            // than at the terminal's inner edge.
            AddThemeStyleboxOverride(state, new StyleBoxEmpty { ContentMarginTop = 5, ContentMarginBottom = 0 });
    }

    /// <summary>
    /// The underline is inset 10 px from each side and drawn over the empty styleboxes.
    /// </summary>
    public override void _Draw()
    {
        // The underline sits just above the bottom edge while focused or hovered.
        if (HasFocus() || IsHovered())
            DrawLine(new Vector2(10, Size.Y - 3), new Vector2(Size.X - 10, Size.Y - 3),
                new Color("75e6ed"), 2);
    }
}
