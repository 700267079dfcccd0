/*
 * Shows a release's version, optional publish date and notes in a dialog whose notes scroll and
 * whose size follows the viewport. _Ready builds the labels, a two-tone divider and the scroll
 * area. Open fills them from a BetaRelease, resets the scroll position and presents the dialog.
 * FitToViewport runs on open and on every frame while the dialog is visible. Open relies on _Ready
 * having run, since it uses the fields with the null-forgiving operator.
 */
using System.Globalization;
using CyberHacker.UI;
using Godot;

namespace CyberHacker.Updates;

public partial class ReleaseNotesDialog : StandardDialog
{
	private Label? _version, _date, _notes;
	private ScrollContainer? _scroll;

	public override void _Ready()
	{
		base._Ready();
		UseCustomContent = true;
		Heading.AddThemeColorOverride("font_color", new Color("a4f6ff"));
		_version = Copy("Version", 22, "6eeaf3"); _date = Copy("PublishedAt", 16, "91adbd");
		HBoxContainer rule = new(); rule.AddThemeConstantOverride("separation", 0);
		CustomContent.AddChild(rule);
		rule.AddChild(new ColorRect { Color = new Color("ff6679"), CustomMinimumSize = new Vector2(42, 2), MouseFilter = Control.MouseFilterEnum.Ignore });
		rule.AddChild(new ColorRect { Color = new Color("338d9d"), CustomMinimumSize = new Vector2(0, 2), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
		_scroll = new ScrollContainer { Name = "NotesScroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		CustomContent.AddChild(_scroll);
		_notes = new Label { Name = "ReleaseNotesText", AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
		_notes.AddThemeFontSizeOverride("font_size", 18);
		_notes.AddThemeColorOverride("font_color", new Color("d4e4ec"));
		_notes.AddThemeConstantOverride("line_spacing", 6);
		_scroll.AddChild(_notes);
	}
	private Label Copy(string name, int size, string color)
	{ Label l = new() { Name = name, AutowrapMode = TextServer.AutowrapMode.WordSmart }; l.AddThemeFontSizeOverride("font_size", size); l.AddThemeColorOverride("font_color", new Color(color)); CustomContent.AddChild(l); return l; }
	/// <summary>
	/// A missing publish date empties and hides the date label. Invariant culture keeps month names
	/// independent of the system locale.
	/// </summary>
	public void Open(BetaRelease release)
	{ _version!.Text = "BETA " + release.Version; _date!.Text = release.PublishedAt?.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture) ?? ""; _date.Visible = release.PublishedAt.HasValue; _notes!.Text = release.ReleaseNotes; _scroll!.ScrollVertical = 0; Present(DialogVariant.Information, "WHAT'S NEW", "", "", "CLOSE", null, () => true, null); FitToViewport(); }
	public override void _Process(double delta) { base._Process(delta); if (Visible) FitToViewport(); }
	/// <summary>
	/// Panel width is 760 or the viewport width minus 64, whichever is smaller. Scroll height
	/// follows the notes' needed height, clamped between 56 and the viewport height minus 350. For
	/// example, a 1080-pixel-tall viewport allows 730 pixels before the notes scroll, and a very
	/// short viewport still gets 56.
	/// </summary>
	private void FitToViewport()
	{ Vector2 view = GetViewportRect().Size; DialogPanel.CustomMinimumSize = new Vector2(Mathf.Min(760, view.X - 64), 0); _scroll!.CustomMinimumSize = new Vector2(0, Mathf.Clamp(_notes!.GetMinimumSize().Y, 56, Mathf.Max(56, view.Y - 350))); }
}
