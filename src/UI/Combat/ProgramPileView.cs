/*
 * Shows a pile of programs as artwork above a "title count" label and can play a brief
 * scale-and-tint pulse. _Ready builds the child nodes, so a Display call made before it only
 * stores the count and tooltip, and the label picks up Count when it is built. Title must be set
 * before _Ready, because mouse filter, focus, cursor and texture are chosen once there. Only a
 * pile titled "TRASH" takes input, and with CanInspect set a left click or ui_accept raises
 * InspectRequested.
 */
using Godot;
using System;

namespace CyberHacker.UI.Combat;

public partial class ProgramPileView : Control
{
    public event Action InspectRequested;
    public string Title { get; set; } = "DECK";
    public bool CanInspect { get; set; }
    public int Count { get; private set; }
    Label _countLabel;
    Tween _feedback;

    public void Pulse()
    {
        // Kills any running pulse so repeated calls restart from the enlarged, tinted state
        // instead of running two tweens on the same properties.
        _feedback?.Kill();
        // Centers the pivot so the 1.04 scale grows from the middle, using Size as it is at call
        // time.
        PivotOffset = Size / 2;
        Scale = new(1.04f, 1.04f);
        Modulate = new(.5f, 1, 1);
        // SetParallel runs both tweens together, so scale and tint return to normal over the same
        // 0.2 seconds.
        _feedback = CreateTween().SetParallel();
        _feedback.TweenProperty(this, "scale", Vector2.One, .2);
        _feedback.TweenProperty(this, "modulate", Colors.White, .2);
    }
    public override void _Ready()
    {
        MouseFilter = Title == "TRASH" ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        FocusMode = Title == "TRASH" ? FocusModeEnum.All : FocusModeEnum.None;
        MouseDefaultCursorShape = Title == "TRASH" ? CursorShape.PointingHand : CursorShape.Arrow;
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(center);
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        center.OffsetTop = 4; center.OffsetBottom = -4;
        var stack = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 3);
        center.AddChild(stack);
        var art = new TextureRect(); art.Name="Artwork"; art.Texture=GD.Load<Texture2D>(Title == "TRASH" ? "res://Assets/Images/Combat/trash.png" : "res://Assets/Images/Combat/stack.png"); art.CustomMinimumSize=new(64,64); art.ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize; art.StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered; art.TextureFilter=CanvasItem.TextureFilterEnum.LinearWithMipmaps; art.MouseFilter=MouseFilterEnum.Ignore; stack.AddChild(art);
        _countLabel = new() { Text = $"{Title} {Count}", HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        _countLabel.AddThemeFontSizeOverride("font_size", 12);
        _countLabel.AddThemeColorOverride("font_color", new("67dce4"));
        _countLabel.AddThemeColorOverride("font_outline_color", new("06101b"));
        _countLabel.AddThemeConstantOverride("outline_size", 4);
        stack.AddChild(_countLabel);
    }
    public void Display(int count)
    {
        Count = count;
        TooltipText = $"{Title}: {count} Programs";
        // The label is null until _Ready has built it.
        if (_countLabel != null)
        {
            _countLabel.Text = $"{Title} {count}";
        }
    }
    public override void _GuiInput(InputEvent input)
    {
        // Both CanInspect and the TRASH title are required, even though _Ready already makes other
        // piles ignore the mouse.
        if (CanInspect && Title == "TRASH" && ((input is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left && mouse.Pressed) || input.IsActionPressed("ui_accept")))
        {
            AcceptEvent();
            GrabFocus();
            InspectRequested?.Invoke();
        }
    }
    public override void _Draw()
    {
    }
}
