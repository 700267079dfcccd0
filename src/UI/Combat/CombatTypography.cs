using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// The combat font set: a condensed heading family (used at weight 600, stretch 75) for labels and
/// buttons, and a monospace secondary font for running text.
/// </summary>
public static class CombatTypography
{
    public static readonly string[] HeadingFamilies = ["Bahnschrift", "Roboto Condensed", "Arial Narrow", "DejaVu Sans Condensed", "sans-serif"];
    static Font? _heading, _secondary;
    static Font Heading() => _heading ??= new SystemFont { FontNames = HeadingFamilies, FontWeight = 600, FontStretch = 75 };
    public static Font SecondaryFont() => _secondary ??= new SystemFont { FontNames = ["Consolas", "Menlo", "DejaVu Sans Mono", "monospace"] };
    /// <summary>
    /// Gives every label and button under root the heading font, and every rich text label the
    /// secondary font. Fonts a node already overrides are kept.
    /// </summary>
    public static void Apply(Control root)
    {
        if (root is RichTextLabel rich) { if (!rich.HasThemeFontOverride("normal_font")) rich.AddThemeFontOverride("normal_font", SecondaryFont()); }
        else if ((root is Label or Button) && !root.HasThemeFontOverride("font")) root.AddThemeFontOverride("font", Heading());
        foreach (var child in root.GetChildren()) if (child is Control control) Apply(control);
    }
}
