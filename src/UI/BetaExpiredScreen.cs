/*
 * Fills the screen with a backdrop and a centered message above an exit button that quits the
 * game. The button takes focus at once, so a key or gamepad press can leave.
 */
using Godot;

namespace CyberHacker.UI;

public partial class BetaExpiredScreen : Control
{
	public override void _Ready()
	{
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		ColorRect bg = new() { Color = new Color("071019") }; AddChild(bg); bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		CenterContainer center = new(); AddChild(center); center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// The 320-pixel minimum width on the box and the label gives the wrapped message a width
		// to wrap against inside the CenterContainer.
		VBoxContainer box = new() { CustomMinimumSize = new Vector2(320, 0) }; box.AddThemeConstantOverride("separation", 24); center.AddChild(box);
		Label message = new() { Name = "Message", Text = "The beta has expired. Please get the release version instead.", CustomMinimumSize = new Vector2(320, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart, HorizontalAlignment = HorizontalAlignment.Center }; box.AddChild(message);
		Button exit = new() { Name = "Exit", Text = "EXIT" }; box.AddChild(exit);
		exit.Pressed += () => GetTree().Quit(); exit.GrabFocus();
	}
}
