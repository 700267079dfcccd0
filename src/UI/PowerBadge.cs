/*
 * Builds a 42x42 power badge: the power frame texture with a centred label showing the cost, and
 * mouse input ignored by both the badge and the label.
 */
using Godot;

namespace CyberHacker.UI;

public partial class PowerBadge : TextureRect
{
	public int Cost { get; }

	public PowerBadge() : this(0) { }

	public PowerBadge(int cost, bool all = false, bool combatNotation = false)
	{
		Cost = cost;
		Name = "PowerBadge";
		TooltipText = all ? "Power ALL" : $"Power {cost}";
		Texture = GD.Load<Texture2D>("res://Assets/Images/Combat/Frames/power_frame.png");
		CustomMinimumSize = new Vector2(42, 42);
		ExpandMode = ExpandModeEnum.IgnoreSize;
		StretchMode = StretchModeEnum.KeepAspectCentered;
		MouseFilter = MouseFilterEnum.Ignore;
		SizeFlagsVertical = SizeFlags.ShrinkCenter;
		SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
		var label = new Label
		{
			Text = all ? (combatNotation ? "X" : "ALL") : cost.ToString(),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore
		};
		// Only the "ALL" text uses font size 13; "X" and numbers use 18.
		label.AddThemeFontSizeOverride("font_size", all && !combatNotation ? 13 : 18);
		AddChild(label);
		// The anchors are set after AddChild so the label fills the whole badge and its text sits
		// over the frame's centre.
		label.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
	}
}
