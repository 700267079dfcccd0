using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// The power frame in a RAM card's top-right corner. Unlike UI.PowerBadge it makes no label of its
/// own: it adopts the card's %Cost label, whose text the card keeps setting.
/// </summary>
public partial class RamPowerBadge : TextureRect
{
	Label? _value;

	public RamPowerBadge()
	{
		Texture = GD.Load<Texture2D>("res://Assets/Images/Combat/Frames/power_frame.png");
		ExpandMode = ExpandModeEnum.IgnoreSize;
		StretchMode = StretchModeEnum.KeepAspectCentered;
		MouseFilter = MouseFilterEnum.Ignore;
	}
	public override void _Ready()
	{
		// 42×42 at the top-right corner of the image, 5 px in from the right edge.
		SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
		OffsetLeft = -47; OffsetRight = -5; OffsetTop = 0; OffsetBottom = 42;
	}
	public void Attach(Label cost)
	{
		_value = cost;
		cost.Reparent(this, false);
		cost.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		cost.HorizontalAlignment = HorizontalAlignment.Center;
		cost.VerticalAlignment = VerticalAlignment.Center;
		cost.MouseFilter = MouseFilterEnum.Ignore;
		FitValue();
	}
	/// <summary>
	/// "X", "?" and one digit use 18, like UI.PowerBadge; two digits 15; longer values 12.
	/// </summary>
	public void FitValue()
	{
		if (_value == null) return;
		_value.AddThemeFontSizeOverride("font_size", _value.Text.Length <= 1 ? 18 : _value.Text.Length == 2 ? 15 : 12);
	}
}
