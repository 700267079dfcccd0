/*
 * A rich-text label shows a plain description and turns the keywords RETAIN, EXILE and RECYCLE
 * into clickable links. It shows each keyword's definition in a floating tooltip. _Ready must run
 * before Display or ShowKeyword because it builds the tooltip and its label. Display fills the
 * keyword list that keyboard input moves through. A hover tooltip hides when the hover ends. A
 * tooltip opened by a click or a key stays pinned until Escape is pressed or focus leaves.
 */
using System.Collections.Generic;
using System;
using System.Text.RegularExpressions;
using System.Linq;
using Godot;

namespace CyberHacker.UI.Help;

/// <summary>Focusable source description with compact outlined component keywords.</summary>
public partial class ProgramKeywordDescription : RichTextLabel
{
    /// <summary>
    /// Keys are uppercase and callers uppercase the word first. The regex below must name the same
    /// words so that every link has a definition.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Definitions = new Dictionary<string, string>()
    {
        ["RETAIN"] = "Remains in RAM between turns until executed or moved. Retained Programs do not reduce your normal draw count.",
        ["EXILE"] = "Removed from the current Combat. Owned copies return next Combat; this does not uninstall.",
        ["RECYCLE"] = "Follow the Program's stated movement. Data Recovery moves one Trash copy to the top of Deck for the next draw."
    };
    /// <summary>
    /// The word boundaries stop a match inside longer words, so "RETAINED" is not linked. Because
    /// the match ignores case, "Exile" is linked.
    /// </summary>
    public static readonly Regex Keywords = new(@"\b(RETAIN|EXILE|RECYCLE)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// _words holds the distinct uppercase keywords in order of first appearance, and _index is the
    /// keyboard cursor into it.
    /// </summary>
    string[] _words = System.Array.Empty<string>();
    int _index; bool _pinned; PanelContainer _tooltip; Label _text;

    public override void _Ready()
    {
        Name = "ProgramDescription"; BbcodeEnabled = true; FitContent = true; ScrollActive = false;
        SizeFlagsHorizontal = SizeFlags.ExpandFill; AddThemeFontSizeOverride("normal_font_size", 16);
        AddThemeFontSizeOverride("bold_font_size", 16); AddThemeFontOverride("normal_font", ThemeDB.FallbackFont);
        AddThemeFontOverride("bold_font", new FontVariation { BaseFont = ThemeDB.FallbackFont, VariationEmbolden = .6f });
        AddThemeColorOverride("default_color", new("dfedf1")); MouseFilter = MouseFilterEnum.Pass;
        // TopLevel places the tooltip in global coordinates, apart from the label's own layout.
        _tooltip = new() { Name = "KeywordTooltip", TopLevel = true, ZIndex = 200, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_tooltip); _tooltip.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        { BgColor = new("0b202a"), BorderColor = new("67dce4"), BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
          ContentMarginLeft = 14, ContentMarginRight = 14, ContentMarginTop = 12, ContentMarginBottom = 12 });
        _text = HelpVisuals.Text("", 16); _text.CustomMinimumSize = new(292, 0); _tooltip.AddChild(_text); _tooltip.Hide();
        // Hovering opens the tooltip unpinned and clicking opens it pinned.
        MetaHoverStarted += meta => ShowKeyword(meta.AsString(), false);
        MetaHoverEnded += _ => { if (!_pinned) _tooltip.Hide(); };
        MetaClicked += meta => ShowKeyword(meta.AsString(), true);
        FocusExited += () => { _pinned = false; _tooltip.Hide(); };
    }

    public void Display(string plain)
    {
        // For example, "exile, RETAIN, EXILE" gives [EXILE, RETAIN].
        _words = Keywords.Matches(plain).Select(m => m.Value.ToUpperInvariant()).Distinct().ToArray();
        _index = 0;
        // The label can take focus, and so keyboard browsing, only when the text has a keyword.
        FocusMode = _words.Length == 0 ? FocusModeEnum.None : FocusModeEnum.All;
        // Inherited source text is untrusted for BBCode, and [lb] is Godot's literal escape for '['.
        string escaped = plain.Replace("[", "[lb]");
        // The replacement runs on the escaped text, which is fine because no keyword contains '['.
        // The link meta is uppercase so the definition lookup succeeds, while the visible text
        // keeps its original case.
        Text = Keywords.Replace(escaped, m => $"[url={m.Value.ToUpperInvariant()}][b][color=#67dce4]{m.Value}[/color][/b][/url]");
        TooltipText = _words.Length == 0 ? "" : "Focus this description; Left/Right selects a keyword, Enter reads it, Escape dismisses.";
    }

    public void ShowKeyword(string word, bool pinned)
    {
        // Unknown words return without touching the tooltip.
        if (!Definitions.TryGetValue(word.ToUpperInvariant(), out string description)) return;
        _pinned = pinned; _text.Text = word.ToUpperInvariant() + "\n" + description;
        // A width of 320 fits the 292-pixel minimum of the label plus the 14-pixel side margins. A
        // height of 0 lets the container shrink to fit its content.
        _tooltip.Size = new(320, 0); _tooltip.Show();
        // Positioning is deferred so it runs after the current call, once the new text has had a
        // chance to resize the tooltip.
        Callable.From(() => {
            if (!IsInsideTree()) return;
            Vector2 viewport = GetViewportRect().Size;
            Vector2 target = pinned ? GetGlobalRect().Position + new Vector2(0, Size.Y + 8)
                : GetGlobalMousePosition() + new Vector2(12, 18);
            // Math.Max keeps the upper bound at least 8, because Math.Clamp throws when min is
            // greater than max. For example, on a 1280-wide viewport with a 320-wide tooltip, X is
            // held within 8 to 952.
            _tooltip.GlobalPosition = new(Math.Clamp(target.X, 8, Math.Max(8, viewport.X - _tooltip.Size.X - 8)),
                Math.Clamp(target.Y, 8, Math.Max(8, viewport.Y - _tooltip.Size.Y - 8)));
        }).CallDeferred();
    }

    public override void _GuiInput(InputEvent input)
    {
        // Releases, non-key events and text without keywords are ignored.
        if (input is not InputEventKey key || !key.Pressed || _words.Length == 0) return;
        if (key.Keycode == Key.Escape) { _pinned = false; _tooltip.Hide(); AcceptEvent(); return; }
        // Adding Length minus 1 steps back with wraparound: with 3 words and index 0, Left gives
        // (0+2)%3 = 2.
        if (key.Keycode is Key.Left or Key.Right) { _index = (_index + (key.Keycode == Key.Right ? 1 : _words.Length - 1)) % _words.Length;
            ShowKeyword(_words[_index], true); AcceptEvent(); return; }
        // Space or Enter reopens the current keyword as pinned.
        if (key.Keycode is Key.Space or Key.Enter) { ShowKeyword(_words[_index], true); AcceptEvent(); }
    }
}
