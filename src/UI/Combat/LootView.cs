/*
 * Builds a loot card's layout once it is ready and relays its Use button as a signal. _Ready lifts
 * the title above the header, then adds a stretching spacer and an info button to the header.
 * Hovering the artwork or the Use button shows the info details. Pressing Use emits UseRequested
 * with the current LootId, and SetInteraction enables or disables that button.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class LootView : VBoxContainer {
    [Signal] public delegate void UseRequestedEventHandler(string lootId);
    public string LootId { get; private set; } = "";
    public ProgramInfoButton Info { get; private set; }

    public override void _Ready() {
        GetNode<Button>("%Use").Pressed += Use;
        Label title = GetNode<Label>("%Title");
        // The title is moved into this container and placed at index 0, so it sits above the
        // header row.
        title.Reparent(this);
        MoveChild(title, 0);
        Control spacer = new() {SizeFlagsHorizontal = SizeFlags.ExpandFill};
        GetNode<HBoxContainer>("Header").AddChild(spacer);
        // The spacer takes index 1 and expands, which pushes the Info button added next to the
        // right end of the header.
        GetNode<HBoxContainer>("Header").MoveChild(spacer, 1);
        Info = new() {Name = "Info", Card = this, HudHierarchy = true, CustomMinimumSize = new (20, 20), SizeFlagsVertical = SizeFlags.ShrinkCenter};
        GetNode<HBoxContainer>("Header").AddChild(Info);
        GetNode<TextureRect>("%Artwork").MouseEntered += Info.ShowDetails;
        GetNode<TextureRect>("%Artwork").MouseExited += Info.HideDetails;
        GetNode<Button>("%Use").MouseEntered += Info.ShowDetails;
        GetNode<Button>("%Use").MouseExited += Info.HideDetails;
    }
    public override void _ExitTree() => GetNode<Button>("%Use").Pressed -= Use;
    void Use() => EmitSignal(SignalName.UseRequested, LootId);

    public void SetInteraction(bool enabled) => GetNode<Button>("%Use").Disabled = !enabled;
}
