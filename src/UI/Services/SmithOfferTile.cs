/*
 * A Godot button tile that shows one program in a slot as a priced offer, an owned copy, an
 * uninstall entry or a disabled empty slot. _Ready builds the child controls (frame, artwork,
 * title, meta label and focus underline) and must run before any Update or Clear call, because
 * those calls write to the child fields. Pressing an enabled tile sends its slot number to the
 * callback given at construction.
 */
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI.Combat;
using Godot;
using System;

namespace CyberHacker.UI.Services;

public partial class SmithOfferTile : Button
{
    readonly Action<int> _select;
    NinePatchRect _frame = null!;
    TextureRect _art = null!;
    Label _title = null!;
    Label _meta = null!;
    public ServiceOffer? Offer { get; private set; }
    public int Slot { get; }
    /// <summary>
    /// Uses slot 0 and a callback that does nothing.
    /// </summary>
    public SmithOfferTile() : this(0, _ => { }) { }
    public SmithOfferTile(int slot, Action<int> select) { Slot = slot; _select = select; }

    public override void _Ready()
    {
        Name = $"ProgramSlot{Slot}"; Flat = true; CustomMinimumSize = new Vector2(0, 142); SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Empty styleboxes for every state hide the default button look, so only the frame texture
        // is drawn.
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" }) AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        _frame = new NinePatchRect { MouseFilter = MouseFilterEnum.Ignore, PatchMarginLeft = 18, PatchMarginRight = 18, PatchMarginTop = 18, PatchMarginBottom = 18, TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps };
        AddChild(_frame); _frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var content = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore }; AddChild(content); content.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Insets keep the content 18 pixels from the top and bottom edges, inside the frame's
        // patch margins, and 12 pixels from the sides.
        content.OffsetLeft = 12; content.OffsetRight = -12; content.OffsetTop = 18; content.OffsetBottom = -18;
        content.AddThemeConstantOverride("separation", 0);
        _art = new TextureRect { Name = "Artwork", CustomMinimumSize = new Vector2(0, 52), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps, MouseFilter = MouseFilterEnum.Ignore };
        content.AddChild(_art);
        _title = ServiceOfferView.Text("", 15); _title.HorizontalAlignment = HorizontalAlignment.Center; _title.CustomMinimumSize = new Vector2(0, 34);
        _title.MaxLinesVisible = 2; _title.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; _title.MouseFilter = MouseFilterEnum.Ignore; content.AddChild(_title);
        _title.VerticalAlignment = VerticalAlignment.Bottom;
        _meta = ServiceOfferView.Text("", 12); _meta.HorizontalAlignment = HorizontalAlignment.Center; _meta.MouseFilter = MouseFilterEnum.Ignore; content.AddChild(_meta);
        AddChild(new FocusUnderline(this));
        // Empty slots are disabled by ClearOffer, so pressing them sends nothing.
        Pressed += () => { if (!Disabled) _select(Slot); };
    }

    public void UpdateOffer(ServiceOffer offer, GameProgram program, bool selected)
    {
        // The art and texts are rebuilt only when the offer id changes. Calling again with the
        // same offer only swaps the frame, for example to show it as selected.
        if (Offer?.OfferId != offer.OfferId) { Offer = offer; _art.Texture = CombatArtwork.Program(program); _title.Text = program.Name;
            _meta.Text = $"{program.Rarity.ToString().ToUpperInvariant()} / {ServicePricing.ProgramPrice(program.Rarity)} CR"; _meta.Modulate = ServiceOfferView.RarityColor(program.Rarity);
            // The power shows ALL when AllPowerMultiplier has a value, and the numeric PowerCost
            // otherwise.
            TooltipText = $"{program.Name} / POWER {(program.AllPowerMultiplier.HasValue ? "ALL" : program.PowerCost.ToString())}"; }
        Disabled = false;
        _frame.Texture = GD.Load<Texture2D>("res://Assets/Images/codesmith/" + (selected ? "program_slot_selected.png" : "program_slot.png"));
        QueueRedraw();
    }

    public void ClearOffer()
    {
        Offer = null; Disabled = true; _art.Texture = null; _title.Text = "EMPTY SLOT"; _meta.Text = ""; TooltipText = "";
        _frame.Texture = GD.Load<Texture2D>("res://Assets/Images/codesmith/program_slot.png");
    }

    public void UpdateOwned(GameProgram program, int copies, bool selected)
    {
        // With Offer cleared, the next UpdateOffer call always rebuilds the texts.
        Offer = null;
        Disabled = false;
        _art.Texture = CombatArtwork.Program(program);
        _title.Text = program.Name;
        _meta.Text = $"LEVEL {program.Level} / ×{copies}";
        _meta.Modulate = ServiceOfferView.RarityColor(program.Rarity);
        TooltipText = "";
        _frame.Texture = GD.Load<Texture2D>("res://Assets/Images/codesmith/" + (selected ? "program_slot_selected.png" : "program_slot.png"));
    }

    public override void _Draw()
    {
        // Skips the tint if _Ready has not built the frame yet.
        if (_frame is null) return;
        // A factor of 1.15 above white brightens the frame while the tile is hovered or focused.
        _frame.Modulate = IsHovered() || HasFocus() ? new Color(1.15f, 1.15f, 1.15f) : Colors.White;
    }
    public void UpdateUninstall(GameProgram program, int copies, bool selected)
    { UpdateOwned(program, copies, selected); _title.Text = program.Name + (copies > 1 ? $" ({copies})" : ""); _meta.Text = program.Rarity.ToString().ToUpperInvariant(); }
}
