/*
 * Builds the optional gameplay-statistics consent dialog on the shared dialog base. _Ready styles
 * the heading and adds three wrapped text labels through Copy, then sets a footer. It adds a
 * privacy-policy link only when the project setting holds an absolute https URL, and joins the
 * buttons and any link into one focus ring. Open presents the two choices, and each one records
 * the answer on the WindowModeController looked up in _Ready, so _Ready must run before Open.
 */
using Godot;

namespace CyberHacker.UI;

/// <summary>Required optional-statistics disclosure. Dismissal cannot accept it.</summary>
public partial class StatisticsPrivacyDialog : StandardDialog
{
	private WindowModeController _settings = null!;
	public LinkButton? PolicyLink { get; private set; }
	public override void _Ready()
	{
		base._Ready();
		RequireExplicitChoice = true;
		UseCustomContent = true;
		// Open's callbacks use this field, and it is only assigned here, so until _Ready runs it
		// is still the null-forgiven placeholder.
		_settings = GetNode<WindowModeController>("/root/WindowModeController");
		DialogPanel.CustomMinimumSize = new Vector2(680, 0);
		((VBoxContainer)Heading.GetParent()).AddThemeConstantOverride("separation", 14);
		Heading.AddThemeFontSizeOverride("font_size", 32);
		Heading.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
		Heading.HorizontalAlignment = HorizontalAlignment.Center;
		CustomContent.AddThemeConstantOverride("separation", 12);
		Copy("Invitation", "We're a small indie studio, and we'd love to know if players are enjoying Cyberspace Hacker.\n\nWould you share a few gameplay statistics to help us make the game better?", 19, "dceff2");
		Copy("PrivacyExplanation", "We collect your game version and platform, approximate playtime, progress and run results, with random installation, session and run IDs plus start/end times. No account, name, email or location data is requested.", 16, "a9c5ce");
		Copy("ChoiceHint", "Change your choice anytime in Settings. Basic daily launch counts are separate.", 16, "a9c5ce");
		FooterText.Text = "Your choice won't affect gameplay.";
		FooterText.HorizontalAlignment = HorizontalAlignment.Center;
		FooterText.Visible = true;
		FooterText.Modulate = new Color("99bac5");
		var choices = new System.Collections.Generic.List<Control> { SecondaryAction, PrimaryAction };
		// When the setting is absent, the empty default fails TryCreate, so no link is added and
		// PolicyLink stays null.
		string policy = ProjectSettings.GetSetting("game_statistics/privacy_policy_url", "").AsString();
		// Relative, non-https or malformed values are rejected the same way, leaving the dialog
		// with only its two buttons.
		if (System.Uri.TryCreate(policy, System.UriKind.Absolute, out var uri)
			&& uri.Scheme == System.Uri.UriSchemeHttps)
		{
			PolicyLink = new LinkButton {
				Name = "PrivacyPolicy", Text = "Privacy Policy",
				FocusMode = Control.FocusModeEnum.All,
				SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
				MouseDefaultCursorShape = Control.CursorShape.PointingHand
			};
			PolicyLink.AddThemeFontSizeOverride("font_size", 16);
			CustomContent.AddChild(PolicyLink);
			// The shell is handed the original setting string, not the parsed Uri.
			PolicyLink.Pressed += () => OS.ShellOpen(policy);
			choices.Add(PolicyLink);
		}
		// With three controls, index 0 gets next 1 and previous (0+3-1)%3=2, and index 2 wraps its
		// next to 0; arrow keys reuse the same ring, with left and up going back and right and
		// down going forward.
		for (int i = 0; i < choices.Count; i++)
		{
			choices[i].FocusNext = choices[i].GetPathTo(
				choices[(i + 1) % choices.Count]);
			choices[i].FocusPrevious = choices[i].GetPathTo(
				choices[(i + choices.Count - 1) % choices.Count]);
			choices[i].FocusNeighborLeft = choices[i].FocusPrevious;
			choices[i].FocusNeighborRight = choices[i].FocusNext;
			choices[i].FocusNeighborTop = choices[i].FocusPrevious;
			choices[i].FocusNeighborBottom = choices[i].FocusNext;
		}
	}
	/// <summary>
	/// Labels are appended to CustomContent in call order, so the order of the Copy calls sets
	/// their on-screen order; ignoring the mouse lets clicks pass through the text.
	/// </summary>
	private void Copy(string name, string text, int size, string color)
	{var label=new Label{Name=name,Text=text,AutowrapMode=TextServer.AutowrapMode.WordSmart,MouseFilter=Control.MouseFilterEnum.Ignore};
		label.AddThemeFontSizeOverride("font_size",size);label.AddThemeColorOverride("font_color",new Color(color));CustomContent.AddChild(label);}
	/// <summary>
	/// Accepting stores true and returns true to the dialog, while declining only stores false.
	/// </summary>
	public void Open()
	{
		Present(DialogVariant.Information,"Help us get better","","",
			"YES, I'LL HELP!","NO THANKS",() => {
				_settings.SetShareGameplayStatistics(true);return true;
			},() => _settings.SetShareGameplayStatistics(false));
		((SharedButton)PrimaryAction).SetKind(SharedButtonKind.Success);
		PrimaryAction.GetNode<NinePatchRect>("Surface").SelfModulate=
			new Color(.7f,.82f,.74f);
		PrimaryAction.SizeFlagsHorizontal=SecondaryAction.SizeFlagsHorizontal=
			Control.SizeFlags.ExpandFill;
	}
}
