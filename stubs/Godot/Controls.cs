// Stands in for the Godot engine (GodotSharp 4.4.1): controls keep their values and draw nothing.
namespace Godot;

public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
}

public class Control : Node
{
    public enum LayoutPreset : long { FullRect = 15 }
    public Vector2 CustomMinimumSize { get; set; }
    public NodePath? FocusNext { get; set; }
    public NodePath? FocusPrevious { get; set; }
    public NodePath? FocusNeighborLeft { get; set; }
    public NodePath? FocusNeighborRight { get; set; }
    public NodePath? FocusNeighborTop { get; set; }
    public NodePath? FocusNeighborBottom { get; set; }
    /// <summary>
    /// Does nothing here, where Godot moves the anchors and offsets to the preset.
    /// </summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset) { }
    public void GrabFocus() { }
}

public class ColorRect : Control
{
    public Color Color { get; set; }
}

public class CenterContainer : Control { }
public class VBoxContainer : Control { }

public class Label : Control
{
    public string Text { get; set; } = "";
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public class BaseButton : Control
{
    public event Action? Pressed;
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";
}

public class TextServer : GodotObject
{
    public enum AutowrapMode : long { Off, Arbitrary, Word, WordSmart }
}
