/*
 * Gives a panel a framed image, then hides its backing and adds a rounded inner panel inset 26
 * pixels on each side, which is resized whenever the panel is.
 */
using Godot;

namespace CyberHacker.UI;

public static class BreachArtwork
{
	public static void Apply(PanelContainer panel)
	{
		SharedArtwork.Frame(panel, "res://Assets/Images/Subnet/breach_success.png", 64, center: false, scale: 0.5f);
		Node artwork = panel.GetNode<Node2D>("FrameArtwork");
		artwork.GetNode<ColorRect>("Backing").Hide();
		Panel interior = new() { Name = "RewardInterior", Position = new Vector2(26, 26), MouseFilter = Control.MouseFilterEnum.Ignore };
		interior.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new Color("071b24"), CornerRadiusTopLeft = 18, CornerRadiusTopRight = 18, CornerRadiusBottomLeft = 18, CornerRadiusBottomRight = 18 });
		// Index 0 draws the interior beneath the other artwork children.
		artwork.AddChild(interior); artwork.MoveChild(interior, 0);
		// Subtracting 52 removes 26 from each side. Max keeps a panel smaller than 52 from giving
		// a negative size. The next line sizes it once now, because this handler runs only on
		// later resizes.
		panel.Resized += () => interior.Size = (panel.Size - new Vector2(52, 52)).Max(Vector2.Zero);
		interior.Size = (panel.Size - new Vector2(52, 52)).Max(Vector2.Zero);
	}
}
