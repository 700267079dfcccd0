/*
 * Builds one purchasable offer card. Configure records the offer and content ids, gives the panel
 * a dark background with a top border in the rarity color, and lays out the artwork, title,
 * rarity-tinted metadata and description. It then adds a buy button whose label and enabled state
 * are worked out from price and credits. Each call to Configure appends a new layout tree and
 * subscribes another Pressed handler. Text and RarityColor are public static helpers that callers
 * outside the card can use.
 */
using CyberHacker.Data;
using CyberHacker.UI.Combat;
using Godot;
using System;

namespace CyberHacker.UI.Services;

public partial class ServiceOfferView : PanelContainer
{
    public Button BuyButton { get; private set; } = null!;
    public Guid OfferId { get; private set; }
    public string ContentId { get; private set; } = "";

    public void Configure(Guid offerId, string contentId, string title,
        string description, string metadata, Rarity rarity, Texture2D? artwork,
        int price, int credits, Action buy)
    {
        OfferId = offerId;
        ContentId = contentId;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var style = new StyleBoxFlat { BgColor = new Color("0b1b29"), BorderColor = RarityColor(rarity), BorderWidthTop = 2, ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 10, ContentMarginBottom = 10 };
        AddThemeStyleboxOverride("panel", style);
        var root = new VBoxContainer();
        AddChild(root);
        var header = new HBoxContainer();
        root.AddChild(header);
        // IgnoreSize with KeepAspectCentered lets any artwork size fit the fixed 60x60 slot
        // without distortion; a null artwork leaves the slot empty.
        var icon = new TextureRect { Name = "Artwork", Texture = artwork, CustomMinimumSize = new Vector2(60, 60), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
        CombatArtwork.ApplyProgramFilter(icon);
        header.AddChild(icon);
        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        header.AddChild(col);
        col.AddChild(Text(title, 17));
        var meta = Text(metadata, 12); meta.Modulate = RarityColor(rarity); col.AddChild(meta);
        root.AddChild(Text(description, 14));
        // A negative price marks the offer unavailable; otherwise the player can buy when credits
        // >= price. For example, price 1200 and credits 900 gives "1,200 CR / INSUFFICIENT
        // CREDITS" and a disabled button.
        BuyButton = new Button { Name = "Buy", Text = price < 0 ? "UNAVAILABLE" : credits >= price ? $"BUY / {price:N0} CR" : $"{price:N0} CR / INSUFFICIENT CREDITS", Disabled = price < 0 || credits < price, CustomMinimumSize = new Vector2(0, 36) };
        BuyButton.AddThemeFontSizeOverride("font_size", 14);
        root.AddChild(BuyButton);
        // Tree membership and Disabled are checked again when the button is pressed, so buy only
        // runs while the card is shown and the button is enabled.
        BuyButton.Pressed += () => { if (IsInsideTree() && !BuyButton.Disabled) buy(); };
    }
    public static Label Text(string text, int size)
    {
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        l.AddThemeFontSizeOverride("font_size", size);
        return l;
    }
    /// <summary>
    /// Any rarity value without its own case falls back to the Common color.
    /// </summary>
    public static Color RarityColor(Rarity rarity) => rarity switch
    {
        Rarity.Common => new Color("a6bac1"), Rarity.Uncommon => new Color("68d99b"), Rarity.Rare => new Color("75b9f2"),
        Rarity.Epic => new Color("bb98e4"), Rarity.Legendary => new Color("eeb870"), Rarity.Mythic => new Color("e398c7"),
        _ => new Color("a6bac1")
    };
}
