/*
 * Provides shared art helpers for the loadout screen. Panel builds a padded, framed container from
 * an image under Root, and Duration turns a loot duration into label text. LoadoutTab is a toggle
 * button with a nine-patch texture drawn behind its label. SetSelected swaps that texture, and
 * _Draw brightens and underlines the tab while it is focused.
 */
using CyberHacker.Data;
using Godot;

namespace CyberHacker.UI.Loadout;

public static class LoadoutArtwork
{
    public const string Root = "res://Assets/Images/loadout/";

    public static PanelContainer Panel(string file, float horizontal = 20, float vertical = 16)
    {
        var panel = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        panel.AddThemeStyleboxOverride("panel", SharedArtwork.Padding(horizontal, vertical));
        // Only section_header.png passes true as the last Frame argument; every other file passes
        // false.
        SharedArtwork.Frame(panel, Root + file, 24, file == "section_header.png");
        return panel;
    }

    public static string Duration(LootDuration duration)
        => duration == LootDuration.OneBattle ? "Consumable / One battle" : duration == LootDuration.Always ? "Permanent / Equip to activate" : "Consumable / Single use";
}

public partial class LoadoutTab : Button
{
    private NinePatchRect? _surface;

    public override void _Ready()
    {
        ToggleMode = true;
        CustomMinimumSize = new(210, 48);
        // Padding-only boxes hide the theme's button art but keep the label inset; the nine-patch
        // supplies the visuals.
        foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" })
            AddThemeStyleboxOverride(state, SharedArtwork.Padding(24, 10));
        // ShowBehindParent draws the texture under the label, and Ignore lets clicks reach the
        // tab.
        _surface = new NinePatchRect
        {
            ShowBehindParent = true,
            MouseFilter = MouseFilterEnum.Ignore,
            PatchMarginLeft = 24,
            PatchMarginRight = 24,
            PatchMarginTop = 16,
            PatchMarginBottom = 16,
            TextureFilter = TextureFilterEnum.LinearWithMipmaps
        };
        AddChild(_surface);
        _surface.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    /// <summary>
    /// Must be called after _Ready, because _surface is created there.
    /// </summary>
    public void SetSelected(bool selected)
    {
        ButtonPressed = selected;
        _surface!.Texture = GD.Load<Texture2D>("res://Assets/Images/loadout/" + (selected ? "tab_selected.png" : "tab.png"));
        QueueRedraw();
    }
    public override void _Draw()
    {
        if (_surface is not null) _surface.Modulate = IsHovered() || HasFocus() ? new Color(1.15f, 1.15f, 1.15f) : Colors.White;
        if (HasFocus())
        {
            // The underline sits 7 px above the bottom edge, inset 24 px on each side like the
            // patch margins.
            DrawLine(new(24, Size.Y - 7), new(Size.X - 24, Size.Y - 7), new Color("75e6ed"), 2);
        }
    }
}
