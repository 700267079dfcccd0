/*
 * Fills the base dialog's custom content area with text labels, link buttons and a version line,
 * then links the close action and the four link buttons into a keyboard focus loop. _Ready must
 * run before Open, which only presents the dialog with a heading and a close action that always
 * accepts. Each link opens its URL through the system and logs a warning if that fails.
 */
using CyberHacker.Game;
using Godot;

namespace CyberHacker.UI;

public partial class AboutDialog : StandardDialog
{
	public override void _Ready()
	{
		base._Ready(); UseCustomContent = true;
		AddText("Cyberspace Hacker is created by PRIBEDOR.\nA hobby project built for the love of making games.", 19);
		Button website = AddLink("VISIT PRIBEDOR", "https://pribedor.example");
		AddText("Found a bug, have an idea, or just want to say hello?\nWe would love to hear from you.", 17);
		Button contact = AddLink("FEEDBACK / CONTACT", "https://pribedor.example/contact?topic=cyberspacehacker");
		AddText("MORE GAMES BY PRIBEDOR", 20);
		AddText("Enjoying Cyberspace Hacker? Discover our other games.", 17);
		// The game links sit in one horizontal row, so this container is passed to AddLink as
		// their parent in place of the content area.
		HBoxContainer games = new(); games.AddThemeConstantOverride("separation", 12); CustomContent.AddChild(games);
		Button slicer = AddLink("SLICER", "https://pribedor.example/slicer", games);
		Button lootEmpire = AddLink("LOOT EMPIRE", "https://second-game.example", games);
		Label version = AddText(BetaBuild.Version, 14); version.Modulate = new Color("99bac5");
		Control[] focusable = [PrimaryAction, website, contact, slicer, lootEmpire];
		// Modulo wraps both directions: with five controls, index 4 moves next to (4+1)%5 = 0, and
		// index 0 moves previous to (0+5-1)%5 = 4.
		for (int i = 0; i < focusable.Length; i++) { focusable[i].FocusNext = focusable[(i + 1) % focusable.Length].GetPath(); focusable[i].FocusPrevious = focusable[(i + focusable.Length - 1) % focusable.Length].GetPath(); }
	}
	private Label AddText(string text, int size) { Label l = new() { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart }; l.AddThemeFontSizeOverride("font_size", size); CustomContent.AddChild(l); return l; }
	private Button AddLink(string text, string url, Container? parent = null)
	{ SharedButton b = new() { Text = text, Kind = SharedButtonKind.Secondary, TooltipText = url, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; (parent ?? CustomContent).AddChild(b); b.Pressed += () => { if (OS.ShellOpen(url) != Error.Ok) GD.PushWarning("Could not open " + url); }; return b; }
	public void Open() { Present(DialogVariant.Information, "ABOUT CYBERSPACE HACKER", "", "", "CLOSE", null, () => true, null); }
}
