/*
 * Builds and restyles a clickable card for one server in the subnet view. Configure creates every
 * child node in code: a card surface, artwork with a state badge, a label plate with a compact
 * index, difficulty dots and a hidden status line, plus a selection ring. Refresh then restyles
 * those children from the server's state and the selection flag. _Process and _Draw animate a
 * pulse on an exposed mainframe. Configure must run before Refresh, FitBadge's layout or the
 * read-only properties, because the child fields are unset until then. A single click emits
 * ServerSelected, and a double click emits ServerSelected followed by HackRequested.
 */
using System.Linq;
using Godot;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI;

namespace CyberHacker.Subnet;

public partial class ServerNode : Button
{
    /// <summary>
    /// Both signals carry the definition's Id, not a node reference.
    /// </summary>
    [Signal] public delegate void ServerSelectedEventHandler(string serverId);
    [Signal] public delegate void HackRequestedEventHandler(string serverId);
    public Server? Server { get; private set; }
    public ServerDefinition? Definition => Server!.Definition;
    public bool IsSelected { get; private set; }
    public string StatusText => _status.Text;
    public string ArtworkPath => _artwork.Texture.ResourcePath;
    /// <summary>
    /// A badge flag is true only when the badge is shown and the server is in the matching state.
    /// </summary>
    public bool LockBadgeVisible => _badge.Visible && Server!.State == ServerState.Locked;
    public bool ControlledBadgeVisible => _badge.Visible && Server!.State == ServerState.Hacked;
    private Label _identity = null!, _difficulty = null!, _status = null!;
    private TextureRect _artwork = null!;
    private TextureRect _badge = null!;
    private Panel _card = null!, _selection = null!;
    private float _phase;
    private bool _exposed;

    /// <summary>
    /// Subscribed here and removed in _ExitTree, so the handler does not stay attached to a node
    /// that has left the tree.
    /// </summary>
    public override void _Ready() => Pressed += OnPressed;
    public override void _ExitTree() => Pressed -= OnPressed;
    private void OnPressed() => EmitSignal(SignalName.ServerSelected, Definition!.Id);
    public override void _GuiInput(InputEvent input)
    {
        // Matches only the left-button press that the engine flags as a double click.
        if (IsInsideTree() && input is InputEventMouseButton {
            ButtonIndex: MouseButton.Left,
            Pressed: true,
            DoubleClick: true
        })
        {
            // Selection is emitted before the hack request so listeners see the server selected
            // first; AcceptEvent stops the event from propagating further.
            EmitSignal(SignalName.ServerSelected, Definition!.Id);
            EmitSignal(SignalName.HackRequested, Definition.Id);
            AcceptEvent();
        }

    }

    public void Configure(Server server, int displayIndex = 1)
    {
        Server = server;
        var mainframe = Definition!.Kind == ServerKind.Mainframe;
        Text = string.Empty;
        // Mainframes get a 180×160 card and every other kind gets 130×128; the selection ring
        // offsets below are derived from these sizes.
        Size = mainframe ? new(180, 160) : new(130, 128);
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        // For example "name / role / label" for an ordinary server; mainframes omit the difficulty
        // part.
        TooltipText = $"{server.IdentityName} / {server.DisplayRole}" +
            (mainframe ? "" : $" / {Definition.DifficultyLabel}");
        // Empty styleboxes for every button state stop the Button drawing its own frame, so only
        // the child panels give the look.
        foreach (var style in new[] {
            "normal", "hover", "pressed", "hover_pressed", "disabled", "focus"
        }) AddThemeStyleboxOverride(style, new StyleBoxEmpty());
        // Every child ignores the mouse so clicks and hover fall through to the Button itself.
        _card = new Panel { Name = "CardSurface", Visible = false,
            MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_card); _card.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(column); column.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The offsets are zeroed after the preset so the column fills the button exactly.
        column.OffsetLeft = 0; column.OffsetRight = 0;
        column.OffsetTop = 0; column.OffsetBottom = 0;
        column.AddThemeConstantOverride("separation", 0);
        _artwork = new TextureRect { Name = "Artwork", MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new(0, mainframe ? 116 : 76) };
        column.AddChild(_artwork);
        var plate = new PanelContainer { Name = "LabelPlate",
            CustomMinimumSize = new(0, 28),
            MouseFilter = MouseFilterEnum.Ignore };
        plate.AddThemeStyleboxOverride("panel", SharedArtwork.Padding(10, 4));
        column.AddChild(plate);
        SharedArtwork.Frame(plate,
            "res://Assets/Images/UI/Hud/node_label.png", 28);
        var stack = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 0);
        plate.AddChild(stack);
        // displayIndex is zero-padded to two digits, e.g. 3 on a store gives "03 STORE", and the
        // default 1 on a plain server gives "01".
        var compactLabel = mainframe ? "MAINFRAME" :
            Definition.Kind == ServerKind.Store ? $"{displayIndex:00} STORE" :
            Definition.Kind == ServerKind.CodeSmith ? $"{displayIndex:00} SMITH" :
                $"{displayIndex:00}";
        _identity = AddLabel(stack, compactLabel, 13);
        _identity.Name = "CompactIndex";
        // The filled-segment count drives the dots, out of four slots: for example 2 gives "● ● ○
        // ○".
        int difficulty = ServerPresentation.SecuritySegments(Definition.Difficulty);
        _difficulty = new DifficultyIndicators {
            Filled = difficulty,
            Text = mainframe ? "" : string.Join(" ",
                Enumerable.Range(0, 4).Select(i => i < difficulty ? "●" : "○")),
            CustomMinimumSize = new(60, 20),
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _difficulty.AddThemeFontSizeOverride("font_size", 15);
        // An alpha of 0 keeps the dot text laid out but not visible as text.
        _difficulty.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0));
        stack.AddChild(_difficulty);
        _difficulty.Name = "DifficultyIndicators"; _difficulty.Visible = !mainframe;
        // The status label stays hidden, but StatusText still reads its text.
        _status = AddLabel(stack, "", 11);
        _status.Visible = false;
        _badge = new TextureRect { Name = "StateBadge",
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Size = new(24, 24) };
        // The badge is a child of the artwork, and Resized reruns FitBadge so the badge follows
        // the scaled image corner.
        _artwork.AddChild(_badge);
        _artwork.Resized += FitBadge;
        _selection = new Panel { Name = "SelectionHighlight",
            MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_selection);
        _selection.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The ring is 120 px wide and centred, covering the artwork area. For a 130×128 card the
        // left offset is 5, the right offset is -5 and the bottom offset is -50, leaving 78 px. A
        // mainframe gets 30, -30 and -42, leaving 118 px.
        _selection.OffsetLeft = Size.X / 2 - 60; _selection.OffsetRight = -(Size.X / 2 - 60);
        _selection.OffsetBottom = -(Size.Y - (mainframe ? 118 : 78));
        // Per-frame processing stays off until Refresh finds an exposed mainframe.
        SetProcess(false);
    }
    private static Label AddLabel(VBoxContainer parent, string text, int fontSize)
    {
        var label = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore };
        label.AddThemeFontSizeOverride("font_size", fontSize); parent.AddChild(label); return label;
    }
    public void Refresh(bool selected)
    {
        IsSelected = selected;
        bool locked = Server?.State == ServerState.Locked;
        bool controlled = Server?.State == ServerState.Hacked;
        bool mainframe = Definition?.Kind == ServerKind.Mainframe;
        // Server is dereferenced here, so Refresh requires a configured node.
        _artwork.Texture = GD.Load<Texture2D>(ServerPresentation.NodeArtwork(Server!));
        FitBadge();
        _artwork.SelfModulate = locked ? new Color(.7f, .76f, .8f) : Colors.White;
        _badge.Visible = locked || controlled; _badge.Modulate = Colors.White;
        _badge.Texture = locked
            ? GD.Load<Texture2D>(ServerPresentation.LockedOverlay)
            : controlled
                ? GD.Load<Texture2D>(ServerPresentation.ControlledOverlay)
                : null;
        // Only a mainframe that is neither locked nor hacked counts as exposed, and only then does
        // _Process run to drive the pulse.
        _exposed = mainframe && !locked && !controlled;
        SetProcess(_exposed);
        // Status precedence is controlled and usable, then controlled, then locked, then
        // mainframe, then the online line, e.g. "ONLINE / <LABEL> / +N".
        _status.Text = controlled && Server?.IsServiceUsable == true
            ? "CONTROLLED / USABLE"
            : controlled
                ? "CONTROLLED / HACKED"
                : locked
                ? "LOCKED"
                : mainframe
                    ? "EXPOSED"
                    : $"ONLINE / {Definition?.DifficultyLabel.ToUpperInvariant()} / +{Definition?.AlertIncrease}";
        if (selected) _status.Text = "> " + _status.Text;
        // Selection wins over every state, so a selected locked server still uses the selection
        // colour rather than the grey.
        var color = selected ? new Color("45d6dd") :
            locked ? new Color("7f919d") :
            controlled ? new Color("68d99b") :
            mainframe ? new Color("fca45f") :
            new Color("45d6dd");
        // Selected cards get 3 px borders all round; mainframes get 2 px top and bottom; the rest
        // get 1 px. Mainframes also get larger rounded top-left and bottom-right corners.
        var cardStyle = new StyleBoxFlat {
            BgColor = selected ? new Color("12323f") :
                locked ? new Color("0b131e") : new Color("0b202b"),
            BorderColor = selected || controlled || mainframe
                ? color : new Color("315661"),
            BorderWidthLeft = selected ? 3 : 1,
            BorderWidthRight = selected ? 3 : 1,
            BorderWidthTop = selected ? 3 : (mainframe ? 2 : 1),
            BorderWidthBottom = selected ? 3 : (mainframe ? 2 : 1),
            CornerRadiusTopLeft = mainframe ? 22 : 12,
            CornerRadiusTopRight = 2,
            CornerRadiusBottomLeft = 2,
            CornerRadiusBottomRight = mainframe ? 22 : 12,
            ShadowColor = new Color(color,
                selected ? .2f : (mainframe ? .12f : .04f)),
            ShadowSize = selected ? 10 : 4
        };
        _card.AddThemeStyleboxOverride("panel", cardStyle);
        // The duplicate lets the ring share the card's border and corners while DrawCenter false
        // leaves only the outline; editing it does not touch the card style.
        var ring = (StyleBoxFlat)cardStyle.Duplicate();
        ring.DrawCenter = false;
        _selection.AddThemeStyleboxOverride("panel", ring);
        // Focus also shows the ring, and _Draw repeats this check so focus changes between
        // refreshes are reflected.
        _selection.Visible = selected || HasFocus();
        // Locked servers stay grey in text, and their difficulty dots use the same grey.
        AddThemeColorOverride("font_color", locked ? new Color("7f919d") : color);
        _identity.Modulate = color;
        _difficulty.Modulate = locked ? new Color("7f919d") : new Color("9cbac4");
        _status.Modulate = color;
        // The redraw makes _Draw reapply hover, focus and pulse state right away.
        QueueRedraw();
    }

    public Rect2 ServerImageRect
    {
        get
        {
            // Without a texture the whole artwork area stands in for the image.
            if (_artwork.Texture == null) return new Rect2(Vector2.Zero, _artwork.Size);
            var textureSize = _artwork.Texture.GetSize();
            // Matches KeepAspectCentered by scaling the textureSize by the tighter ratio and centring
            // it. For example, a 256×128 textureSize in a 130×76 area scales by 0.508 to 130×65,
            // placed at (0, 5.5).
            float fit = Mathf.Min(_artwork.Size.X / textureSize.X, _artwork.Size.Y / textureSize.Y);
            var image = textureSize * fit;
            return new Rect2((_artwork.Size - image) / 2, image);
        }
    }

    private void FitBadge()
    {
        // Returns when the badge has not been created yet.
        if (_badge == null) return;
        var image = ServerImageRect;
        // With bottom-right anchors, offsets are measured from the artwork's right and bottom
        // edges. Using the example above, the image ends at (130, 70.5) in a 130×76 area. That
        // gives right 0, bottom -5.5, left -24 and top -29.5, so the 24 px badge hugs the image's
        // corner.
        _badge.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomRight);
        _badge.OffsetRight = image.End.X - _artwork.Size.X;
        _badge.OffsetBottom = image.End.Y - _artwork.Size.Y;
        _badge.OffsetLeft = _badge.OffsetRight - 24;
        _badge.OffsetTop = _badge.OffsetBottom - 24;
    }

    public override void _Process(double delta)
    {
        // _phase accumulates seconds only while processing is on, that is while the mainframe is
        // exposed.
        _phase += (float)delta;
        QueueRedraw();
    }
    public override void _Draw()
    {
        if (Server is null) return;
        // Hovering brightens the card by 12 percent.
        _card.Modulate = IsHovered() ? new Color(1.12f, 1.12f, 1.12f) : Colors.White;
        _selection.Visible = IsSelected || HasFocus();
        if (Definition!.Kind == ServerKind.Mainframe)
        {
            // While exposed, pulse swings between 0.4 and 0.8 with a period of about 3.14 seconds.
            // The identity label's alpha then swings between 0.6 and 1.0, and the artwork's red
            // channel between 1.072 and 1.144. Otherwise the colours set by Refresh are kept.
            float pulse = _exposed ? .6f + .2f * Mathf.Sin(_phase * 2) : .17f;
            _identity.Modulate = _exposed
                ? new Color(1.3f, .8f, .45f, .8f + .2f * Mathf.Sin(_phase * 2))
                : _identity.Modulate;
            _artwork.SelfModulate = _exposed
                ? new Color(1 + pulse * .18f, 1 + pulse * .1f, 1)
                : _artwork.SelfModulate;
        }

    }
}
