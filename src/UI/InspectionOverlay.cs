/*
 * Shows a modal overlay that dims the screen, blocks clicks to controls behind it, and stacks
 * caller-supplied content in a scroll area above a row of action buttons ending in a close button.
 * Callers fill Content, through Text or directly, then call Open, which remembers the focused
 * control, sizes the scroll area and focuses close. Close hides the overlay, raises Closed, then
 * returns focus when that control is still usable. While visible, a viewport focus hook and _Input
 * keep keyboard focus and scrolling inside the overlay.
 */
using Godot;
using System;

namespace CyberHacker.UI;

public partial class InspectionOverlay : Control
{
    public event Action Closed;
    private Button _close;
    private Control _previousFocus;
    public VBoxContainer Content { get; private set; }
    public HBoxContainer Actions { get; private set; }
    private ScrollContainer _scroll;

    public bool SelectionMode { get; set; }
    public void SetCloseText(string text) => _close.Text = text;

    public override void _Ready()
    {
        ZIndex = 100;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        Hide();
        var shade = new ColorRect { Color = new Color(0.005f, 0.012f, 0.025f, 0.88f), MouseFilter = MouseFilterEnum.Stop };
        AddChild(shade);
        shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(center);
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(900, 0), MouseFilter = MouseFilterEnum.Stop };
        center.AddChild(panel);
        panel.AddThemeStyleboxOverride("panel", SharedArtwork.Padding(36, 30));
        SharedArtwork.Frame(panel, "res://Assets/Images/UI/Dialogs/standard_dialog.png", 32, false, 0.5f);
        var outer = new VBoxContainer();
        outer.AddThemeConstantOverride("separation", 16);
        panel.AddChild(outer);
        _scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(828, 120),
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            FollowFocus = true,
        };
        outer.AddChild(_scroll);
        Content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        Content.AddThemeConstantOverride("separation", 12);
        _scroll.AddChild(Content);
        // Re-fits the scroll height whenever the content's minimum size changes, so content added
        // after Open still resizes the box.
        Content.MinimumSizeChanged += FitContent;
        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        Actions = actions;
        actions.AddThemeConstantOverride("separation", 14);
        outer.AddChild(actions);
        _close = new SharedButton { Name = "Close", Text = "CLOSE", Compact = true, Kind = SharedButtonKind.Secondary };
        actions.AddChild(_close);
        _close.Pressed += Close;
        GetViewport().GuiFocusChanged += TrapFocus;
    }

    public Label Text(string value, int size = 18)
    {
        var label = new Label { Text = value, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
        label.AddThemeFontSizeOverride("font_size", size);
        Content.AddChild(label);
        return label;
    }

    public void Clear()
    {
        foreach (Node child in Content.GetChildren())
        {
            // Detaching before QueueFree shrinks the combined minimum size at once instead of at
            // frame end.
            Content.RemoveChild(child);
            child.QueueFree();
        }
    }

    public void Open()
    {
        // Returning early keeps a second Open from overwriting the remembered focus with the
        // overlay's own close button.
        if (Visible) return;
        _previousFocus = GetViewport().GuiGetFocusOwner();
        FitContent();
        MoveToFront();
        Show();
        _close.GrabFocus();
    }

    /// <summary>
    /// The height follows the content, clamped to 120–480: content 300 tall gives 300, while
    /// content 900 tall gives 480 and scrolls.
    /// </summary>
    private void FitContent() => _scroll.CustomMinimumSize = new Vector2(
        828, Mathf.Clamp(Content.GetCombinedMinimumSize().Y, 120, 480));

    public void Close()
    {
        if (!Visible) return;
        Hide();
        Closed?.Invoke();
        // Focus is restored only to a control that still exists, is in the tree and is visible;
        // otherwise nothing is focused.
        if (GodotObject.IsInstanceValid(_previousFocus) && _previousFocus.IsInsideTree() && _previousFocus.IsVisibleInTree())
            _previousFocus.GrabFocus();
    }

    private void TrapFocus(Control focused)
    {
        if (!Visible) return;
        int ownLayer = GetCanvasLayerNode()?.Layer ?? 0;
        // Focus moving outside the overlay on the same or a lower canvas layer returns to close; a
        // missing layer counts as 0, and higher layers are allowed.
        if ((focused.GetCanvasLayerNode()?.Layer ?? 0) <= ownLayer && !IsAncestorOf(focused)) _close.GrabFocus();
    }

    public override void _Input(InputEvent input)
    {
        if (!Visible) return;
        if (input.IsActionPressed("ui_cancel"))
        {
            GetViewport().SetInputAsHandled();
            Close();
            return;
        }
        // In selection mode, up/down pass through to move focus between items, and FollowFocus
        // scrolls instead.
        if (SelectionMode && (input.IsActionPressed("ui_down", true) || input.IsActionPressed("ui_up", true))) return;
        var bar = _scroll.GetVScrollBar();
        // Content that fits its page gives no scroll range, so the keys stay unhandled.
        if (bar.MaxValue <= bar.Page) return;
        // Page keys move 360 pixels and arrows 44; the true argument also accepts key-repeat
        // echoes.
        int delta = input.IsActionPressed("ui_page_down", true) ? 360
            : input.IsActionPressed("ui_page_up", true) ? -360
            : input.IsActionPressed("ui_down", true) ? 44
            : input.IsActionPressed("ui_up", true) ? -44
            : 0;
        if (delta != 0)
        {
            _scroll.ScrollVertical += delta;
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _ExitTree()
    {
        // Detaches the focus handler so the viewport stops calling it after the overlay leaves the
        // tree.
        GetViewport().GuiFocusChanged -= TrapFocus;
    }
}
