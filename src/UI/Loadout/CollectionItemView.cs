/*
 * Builds one clickable row for a collection list. The button's own styleboxes are emptied, and a
 * framed panel child draws the row instead: artwork, title, metadata, an optional power badge and
 * a quantity label. Configure builds that tree and must run before SetSelected, which swaps the
 * frame image on the panel. _Draw brightens the panel while the row is hovered or focused.
 */
using CyberHacker.Data;
using CyberHacker.UI.Combat;
using CyberHacker.UI.Services;
using Godot;

namespace CyberHacker.UI.Loadout;

public partial class CollectionItemView : Button
{
    /// <summary>
    /// Set only by Configure, so callers can read which item and count a row shows.
    /// </summary>
    public string ContentId { get; private set; } = "";
    public int Quantity { get; private set; }
    private PanelContainer? _surface;
    /// <summary>
    /// A null power hides the badge. allPower makes the badge and tooltip say ALL instead of the
    /// number.
    /// </summary>
    public void Configure(string id, string title, int quantity, Rarity rarity, string metadata, Texture2D texture, bool selected, int? power = null, bool allPower = false, bool compactHelp = false)
    {
        ContentId = id; Quantity = quantity;
        // Compact rows are 112 px tall, and other rows are 142 px.
        CustomMinimumSize = new Vector2(0, compactHelp ? 112 : 142);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        // For example, title "Probe", quantity 3 and power 2 give "Probe ×3", the metadata, then
        // "Power 2" on separate lines. A quantity of 0 leaves out the count.
        TooltipText = title + (quantity > 0 ? $" ×{quantity}" : "") + "\n" + metadata + (power is int p ? allPower ? "\nPower ALL" : $"\nPower {p}" : "");
        // Every button state gets an empty box, so only the panel child is visible while the
        // button still takes input.
        foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" }) AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        _surface = LoadoutArtwork.Panel("item_row.png", compactHelp ? 24 : 18, compactHelp ? 18 : 10);
        // Ignore lets clicks pass through to the button, and FullRect stretches the frame over the
        // whole row.
        _surface.MouseFilter = Control.MouseFilterEnum.Ignore; AddChild(_surface); _surface.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore }; row.AddThemeConstantOverride("separation", 8); _surface.AddChild(row);
        var art = new TextureRect { Name = "Artwork", Texture = texture, CustomMinimumSize = new Vector2(60, 60), TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = Control.MouseFilterEnum.Ignore };
        CombatArtwork.ApplyLootMipmapFilter(art); CombatArtwork.ApplyProgramFilter(art); row.AddChild(art);
        var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore }; row.AddChild(text);
        var name = ServiceOfferView.Text(title, 16); name.Name = "ItemName"; name.MaxLinesVisible = compactHelp ? 1 : 2; name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; name.MouseFilter = Control.MouseFilterEnum.Ignore; text.AddChild(name);
        var detailRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore }; text.AddChild(detailRow);
        var info = ServiceOfferView.Text(metadata, 12); info.Modulate = compactHelp ? new Color("b8d4dd") : ServiceOfferView.RarityColor(rarity); if (compactHelp) { info.Name = "EffectSummary"; info.MaxLinesVisible = 2; info.CustomMinimumSize = new Vector2(0, 32); info.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; } info.MouseFilter = Control.MouseFilterEnum.Ignore; detailRow.AddChild(info);
        // In compact rows the badge sits beside the whole text column; in other rows it sits next
        // to the metadata.
        if (power is int badgePower) (compactHelp ? (Node)row : detailRow).AddChild(new PowerBadge(badgePower, allPower, compactHelp));
        // A quantity of 0 or less shows DISCOVERED instead of a count.
        var count = new Label { Name = "Quantity", Text = quantity > 0 ? $"×{quantity}" : "DISCOVERED", MouseFilter = Control.MouseFilterEnum.Ignore }; count.AddThemeFontSizeOverride("font_size", 13); text.AddChild(count);
        AddChild(new FocusUnderline(this));
        SetSelected(selected);
    }
    public void SetSelected(bool selected)
    {
        // The null-forgiving access relies on Configure having created _surface first.
        SharedArtwork.Frame(_surface!, "res://Assets/Images/loadout/" + (selected ? "item_row_selected.png" : "item_row.png"), 24, false);
        // Queuing a redraw makes _Draw apply the hover tint again after the frame changes.
        QueueRedraw();
    }
    /// <summary>
    /// A 1.15 tint brightens the frame while the row is hovered or focused. Otherwise White clears
    /// the tint.
    /// </summary>
    public override void _Draw() { if (_surface is not null) _surface.Modulate = IsHovered() || HasFocus() ? new Color(1.15f,1.15f,1.15f) : Colors.White; }
}
