using Godot;

namespace CyberHacker.UI;

/// <summary>A running-bright tick under a HUD button while it holds keyboard focus.</summary>
public partial class FocusUnderline : Control
{
    private Button? _button;

    public FocusUnderline() { }
    public FocusUnderline(Button button) => _button = button;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // This needs the Button constructor. With the parameterless one, _button is null here.
        _button!.FocusEntered += QueueRedraw;
        _button.FocusExited += QueueRedraw;
    }

    public override void _Draw()
    {
        if (_button != null && _button.HasFocus())
            DrawLine(new Vector2(20, Size.Y - 8), new Vector2(Size.X - 20, Size.Y - 8), new Color("75e6ed"), 2);
    }

    public override void _ExitTree()
    {
        // Unsubscribing stops the button calling QueueRedraw on this control after it leaves the
        // tree.
        _button!.FocusEntered -= QueueRedraw;
        _button!.FocusExited -= QueueRedraw;
    }
}

/// <summary>
/// Negative expand margins pull the border 18 px in from each side and 8 px in from top and bottom.
/// </summary>
public static class HudFocus
{
    /// <summary>
    /// A focus stylebox: a running-bright bottom border pulled inside the button
    /// by negative expand margins.
    /// </summary>
    public static StyleBoxFlat Style() => new()
    {
        BgColor = Colors.Transparent,
        BorderColor = new Color("75e6ed"),
        BorderWidthBottom = 2,
        ExpandMarginLeft = -18,
        ExpandMarginRight = -18,
        ExpandMarginTop = -8,
        ExpandMarginBottom = -8
    };
}
