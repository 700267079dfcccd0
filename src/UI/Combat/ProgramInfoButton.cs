using Godot;
using System.Linq;

namespace CyberHacker.UI.Combat;

public partial class ProgramInfoButton : Button
{
	public string Details { get; set; } = "";
	// The hover detail is stored as a child of a higher-layer CanvasLayer
	// rather than as a sibling of the slot Button. Both Buttons draw at z=0, so
	// otherwise a later-loaded panel could cover another card's text until that
	// card was refreshed. The layer keeps the card panel/text below the detail.
	private CanvasLayer _layer;
	private TextureRect _effectIcon;
	public PanelContainer DetailsPanel { get; private set; }
	private Label _text;
	
	// HUD coloring mode: the detail's first line, its second line, and its stat line receive distinct colors
	public bool HudHierarchy { get; set; } = false;
	private Control _textBounds;
	private ScrollContainer _scroll;
	public Texture2D EffectIcon { get; set; }
	public Control Card { get; set; }
	private RichTextLabel _formatted;

	public override void _Ready()
	{
		Text = "i"; MouseFilter = MouseFilterEnum.Stop; FocusMode = FocusModeEnum.All;
		AddThemeFontSizeOverride("font_size", 13);
		foreach (string state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
			AddThemeStyleboxOverride(state, InformationIconStyle.Create(20));
		_layer = new CanvasLayer { Layer = 60 };
		AddChild(_layer);
		DetailsPanel = new PanelContainer { Name = "ProgramDetails", Visible = false, MouseFilter = MouseFilterEnum.Ignore };
		_layer.AddChild(DetailsPanel);
		DetailsPanel.AddThemeStyleboxOverride("panel", new StyleBoxFlat {
			BgColor = new Color(.02f,.07f,.09f,.97f), BorderColor = new Color("3c8a94"), BorderWidthLeft=1,BorderWidthRight=1,BorderWidthTop=1,BorderWidthBottom=1,
			ContentMarginLeft=12,ContentMarginRight=12,ContentMarginTop=10,ContentMarginBottom=10});
		// The mouse-transparent layout container provides a stable inner width
		_text = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
		_scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, VerticalScrollMode = ScrollContainer.ScrollMode.Auto, FollowFocus = true };
		DetailsPanel.AddChild(_scroll);
		_textBounds = new Control { MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_scroll.AddChild(_textBounds);
		_text.AddThemeFontSizeOverride("font_size", 13);
		_text.AddThemeConstantOverride("line_spacing", 0);
		_effectIcon = new TextureRect { Size = new Vector2(16, 16), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
		_textBounds.AddChild(_effectIcon);
		_textBounds.AddChild(_text);
		_text.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Highlighted version: first rows, keyword labels and their values receive distinct colors
		_formatted = new RichTextLabel { Name = "FormattedDetails", BbcodeEnabled = true, ScrollActive = false, MouseFilter = MouseFilterEnum.Ignore };
		_formatted.AddThemeFontSizeOverride("normal_font_size", 13);
		_formatted.AddThemeFontSizeOverride("bold_font_size", 13);
		_textBounds.AddChild(_formatted); _formatted.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// The plain Label stays hidden. It supplies the font for measuring, and the RichTextLabel
		// shows the text.
		_text.Hide();
		// Mouse hover, focus and pressing all open the panel; leaving the button with
		// the mouse closes it only when the button does not hold focus, so gamepads
		// and the keyboard use the same path as the mouse.
		MouseEntered += ShowDetails; FocusEntered += ShowDetails;
		MouseExited += () => { if (!HasFocus()) HideDetails(); };
		FocusExited += HideDetails; Pressed += ShowDetails;
	}
	public void ShowDetails()
	{
		// With empty Details no panel opens, even on press.
		if (!Visible || Disabled || Details.Length == 0) return;
		Vector2 viewport = GetViewportRect().Size;
		float width = Mathf.Min(290f, viewport.X - 16f);
		// The text is measured at the same 13 px size and at the width the labels get. With a 1920
		// px wide viewport, width is 290 and text wraps at 250.
		Vector2 textSize = _text.GetThemeFont("font").GetMultilineStringSize(Details, HorizontalAlignment.Left, width - 40, 13);
		_textBounds.CustomMinimumSize = new Vector2(width - 40f, textSize.Y + 2f);
		_textBounds.Size = _textBounds.CustomMinimumSize;
		_text.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_text.Text = Details;
		// In HUD mode the first line is the highlighted name, the second the attack type
		// and the third the stat; other "label: value" lines color label and value apart
		_formatted.Text = string.Join("\n", Details.Split('\n').Select((line, index) => {
			// Each "[" becomes "[lb]" so brackets in the text show literally instead of being read
			// as BBCode.
			int colon = line.IndexOf(':'); string escaped = line.Replace("[", "[lb]");
			if (HudHierarchy && index < 1) return "[b][color=#b3f7ff]" + escaped + "[/color][/b]"; // highlighted name
			if (HudHierarchy && index == 1) return "[color=#74a8b2]" + escaped + "[/color]"; // attack type
			if (HudHierarchy && index == 2) return "[b][color=#e2fbff]" + escaped + "[/color][/b]"; // stat
			// Only a colon at positions 1 to 14 counts as a label. A colon at the start or far
			// into a sentence leaves the line plain.
			if (colon > 0 && colon < 15) return "[color=#74a8b2]" + line[..(colon+1)] + "[/color] [b][color=#e2fbff]" + line[(colon+1)..].Trim().Replace("[", "[lb]") + "[/color][/b]";
			return escaped; }));
		_effectIcon.Texture = EffectIcon; _effectIcon.Visible = false;
		string heading = string.Join("\n", Details.Split('\n').Take(2));
		_effectIcon.Position = new Vector2(0, _text.GetThemeFont("font").GetMultilineStringSize(heading,HorizontalAlignment.Left,width - 40,13).Y + 2);
		// Width minus 24 is the panel width minus its 12 + 12 side margins, which leaves 16 px
		// beside the 250 px text area.
		_scroll.CustomMinimumSize = new Vector2(width - 24, Mathf.Min(
			textSize.Y + 2, viewport.Y - 40));
		// Height is text plus 2 plus the 10 + 10 content margins, capped so 8 px stays free above
		// and below. Longer text scrolls inside.
		DetailsPanel.Size = new Vector2(width,Mathf.Min(textSize.Y + 22, viewport.Y - 16));
		Rect2 card = Card.GetGlobalRect();
		float top = card.Position.Y - DetailsPanel.Size.Y - 8;
		// Above the card with an 8 px gap. If that would come within 8 px of the screen top, it
		// goes below the card.
		if (top < 8) top = card.End.Y + 8;
		DetailsPanel.Position = new Vector2(Mathf.Clamp(GetGlobalRect().GetCenter().X - width / 2, 8, viewport.X - width - 8),
			 Mathf.Clamp(top, 8, Mathf.Max(8, viewport.Y - DetailsPanel.Size.Y - 8)));
		DetailsPanel.Show();
	}
	/// <summary>
	/// This can run before _Ready has created the panel.
	/// </summary>
	public void HideDetails() { if (DetailsPanel != null) DetailsPanel.Hide(); }
	public override void _UnhandledInput(InputEvent input)
	{
		// This closes on Cancel when the button lacks focus but the panel was opened by mouse
		// hover.
		if (input.IsActionPressed("ui_cancel") && DetailsPanel.Visible)
		{ HideDetails(); GetViewport().SetInputAsHandled(); }
	}
	// The latest Godot focus owner (typically this small icon) receives UI cancel
	// before the card's BattleUI.CancelTargeting so Details are not selection input
	public override void _GuiInput(InputEvent input)
	{
		if (input.IsActionPressed("ui_cancel") && DetailsPanel.Visible)
		{
			HideDetails();
			// Return focus to the card when it can take it, otherwise drop it
			if (Card.FocusMode != FocusModeEnum.None) Card.GrabFocus(); else ReleaseFocus();
			AcceptEvent(); // Do not let Cancel continue to BattleUI.CancelTargeting
		}
	}
}
