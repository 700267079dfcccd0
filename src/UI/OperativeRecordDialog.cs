/*
 * Shows a player's stored run statistics in a dialog with two tabbed sections, career totals and
 * run history. Open copies the store's runs into a private snapshot, sets a notice when the store
 * reports a diagnostic, selects the career section, presents the dialog and links a focus ring.
 * Each call to SelectSection empties the body and rebuilds it from that snapshot through Career or
 * History. Those two methods build their rows with the Text, Value, Figure and Record helpers.
 * Record finds its container by node name, so it works only while Career is building. Arrow and
 * page keys scroll the list only in run history.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Globalization;
using Godot;
using CyberHacker.Persistence;
using CyberHacker.UI.Loadout;

namespace CyberHacker.UI;

public partial class OperativeRecordDialog : StandardDialog {
    private ScrollContainer _scroll = null!;
    private VBoxContainer _body = null!;
    private Label _note = null!;
    /// <summary>
    /// Holds the copy taken in Open; until then it is an empty document, so a section built earlier
    /// shows its empty state.
    /// </summary>
    private PlayerStatsDocument _snapshot = new();
    private LoadoutTab[] _tabs = Array.Empty<LoadoutTab>();
    /// <summary>
    /// Only the two known titles are ever assigned, because SelectSection ignores anything else.
    /// </summary>
    public string Section { get; private set; } = "CAREER";
    public override void _Ready() {
        base._Ready();
        UseCustomContent = true;
        CustomContent!.CustomMinimumSize = new Vector2(920f, 394f);
        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", 12);
        CustomContent.AddChild(tabs);
        // The lambda captures each title, so pressing a tab passes its display text to
        // SelectSection, which compares that text against each tab's Text to mark it selected;
        // node names drop the space, giving "RUNHISTORY".
        _tabs = new[] { "CAREER", "RUN HISTORY" }.Select(title => {
            var tab = new LoadoutTab { Name = title.Replace(" ", ""), Text = title };
            tabs.AddChild(tab);
            tab.Pressed += () => SelectSection(title);
            return tab;
        }).ToArray();
        _scroll = new ScrollContainer {
            Name = "RecordScroll", CustomMinimumSize = new Vector2(0f, 284f),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            FollowFocus = true, FocusMode = Control.FocusModeEnum.All
        };
        CustomContent.AddChild(_scroll);
        // The bar takes no focus, so focus lands on the container itself, where ScrollInput reads
        // the keys.
        _scroll.GetVScrollBar().FocusMode = Control.FocusModeEnum.None;
        _scroll.GuiInput += ScrollInput;
        _body = new VBoxContainer { Name = "RecordBody", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _body.AddThemeConstantOverride("separation", 20);
        _scroll.AddChild(_body);
        _note = Text(CustomContent!, "", 14, "RecordNote");
        _note.Modulate = new Color("91b5bf");
    }
    public void Open(PlayerStatsStore? store) {
        // While the dialog is already visible, a repeated call keeps the current snapshot and
        // view.
        if (Visible) {
            return;
        }
        // A new dictionary with ordinal keys, so adding or removing store entries later does not
        // change what is listed; a null store gives an empty one.
        _snapshot = new PlayerStatsDocument {
            Runs = store?.Runs.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal) ?? new()
        };
        // With a null store the lifted comparison is false, so no note appears.
        _note.Text = store?.Diagnostic.Length > 0 ? "Some records are unavailable. Existing data has been preserved." : "";
        _note.Visible = _note.Text.Length > 0;
        SelectSection("CAREER");
        Present(DialogVariant.Information, "OPERATIVE RECORD", "", "", "BACK / MAIN MENU", null, () => true);
        FocusCycle();
    }
    /// <summary>
    /// An empty name falls back to "Text"; the label ignores the mouse and wraps on words.
    /// </summary>
    private static Label Text(Node parent, string text, int size = 17, string name = "") {
        var label = new Label { Name = name.Length > 0 ? name : "Text", Text = text, MouseFilter = Control.MouseFilterEnum.Ignore, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        label.AddThemeFontSizeOverride("font_size", size);
        parent.AddChild(label);
        return label;
    }
    /// <summary>
    /// Groups digits with the invariant culture, e.g. 1234567 gives "1,234,567".
    /// </summary>
    public static string Number(long value) => value.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Hours are not wrapped at 24: 3725.9 floors to 3725, giving 1 hour, 62 % 60 = 2 minutes and 5
    /// seconds, so "1h 02m 05s".
    /// </summary>
    public static string Duration(double seconds) {
        var total = Math.Floor(seconds); var hours = Math.Floor(total / 3600d);
        return $"{hours.ToString("N0", CultureInfo.InvariantCulture)}h {Math.Floor(total / 60d) % 60d:00}m {total % 60d:00}s";
    }
    /// <summary>
    /// When incomplete, 42 shows as "42+" and 0 as "UNKNOWN".
    /// </summary>
    public static string ObservedNumber(long value, bool incomplete) => !incomplete ? Number(value) : value != 0 ? Number(value) + "+" : "UNKNOWN";
    /// <summary>
    /// When partial, a zero shows as a dash instead of a possibly wrong 0.
    /// </summary>
    private static string CareerNumber(long value, bool partial) => !partial ? Number(value) : value != 0 ? Number(value) : "—";
    /// <summary>
    /// Keeps a figure on one line, trimmed with an ellipsis, and puts the full text in the tooltip;
    /// the mouse filter is Pass so that tooltip can show.
    /// </summary>
    private static Label Value(Node parent, string value, int size, string name = "Value") {
        var label = Text(parent, value, size, name); label.AutowrapMode = TextServer.AutowrapMode.Off; label.ClipText = true;
        label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; label.TooltipText = value; label.MouseFilter = Control.MouseFilterEnum.Pass;
        return label;
    }
    private void Figure(Node parent, string label, string value, string key, int size) {
        var column = new VBoxContainer { Name = key, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 6);
        parent.AddChild(column);
        Value(column, value, size);
        Text(column, label, 14).Modulate = new Color("91b5bf");
    }
    /// <summary>
    /// Requires a "PersonalRecords" child in the body, so it can run only after Career has added
    /// that container.
    /// </summary>
    private void Record(string label, string value, string key) {
        var row = new HBoxContainer { Name = key }; row.AddThemeConstantOverride("separation", 24);
        _body.GetNode<VBoxContainer>("PersonalRecords").AddChild(row);
        Text(row, label, 16).Modulate = new(0x9c / 255f, 0xbc / 255f, 0xc5 / 255f);
        var record = Value(row, value, 19);
        record.CustomMinimumSize = new(200f, 0f); record.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        record.HorizontalAlignment = HorizontalAlignment.Right;
    }
    public void SelectSection(string section) {
        if (section != "CAREER" && section != "RUN HISTORY") {
            return;
        }
        Section = section;
        foreach (var tab in _tabs) {
            tab.SetSelected(tab.Text == section);
        }
        // Children are removed before the new ones are added, so the rebuilt nodes keep their
        // exact names, which Record depends on.
        foreach (var child in _body.GetChildren(false)) {
            _body.RemoveChild(child);
            child.Free();
        }
        _scroll.ScrollVertical = 0;
        // Career fits without scrolling, while run history can grow to any length.
        _scroll.VerticalScrollMode = section == "CAREER" ? ScrollContainer.ScrollMode.Disabled : ScrollContainer.ScrollMode.Auto;
        _body.AddThemeConstantOverride("separation", section == "CAREER" ? 20 : 12);
        if (section == "CAREER") {
            Career();
        }
        else {
            History();
        }
    }
    private void Career() {
        var lifetime = _snapshot.Lifetime;
        // A single run with incomplete history makes every career counter treat zero as unknown.
        var anyPartial = _snapshot.Runs.Values.Any(r => r.IncompleteHistory);
        var heroFigures = new HBoxContainer { Name = "HeroFigures" }; heroFigures.AddThemeConstantOverride("separation", 28);
        _body.AddChild(heroFigures);
        Figure(heroFigures, "ACTIVE PLAYTIME", anyPartial && lifetime.ActiveSeconds == 0.0 ? "—" : Duration(lifetime.ActiveSeconds), "ActivePlaytime", 28);
        // Zero means no subnet reached; 7 shows as "07".
        Figure(heroFigures, "DEEPEST SUBNET", lifetime.HighestSubnet == 0 ? "—" : $"{lifetime.HighestSubnet:00}", "DeepestSubnet", 32);
        Figure(heroFigures, "ENEMIES DEFEATED", CareerNumber(lifetime.Kills, anyPartial), "EnemiesDefeated", 32);
        Figure(heroFigures, "CREDITS EARNED", CareerNumber(lifetime.CreditsEarned, anyPartial), "CreditsEarned", 32);
        var runCounters = new HBoxContainer { Name = "SecondaryFigures" }; runCounters.AddThemeConstantOverride("separation", 28);
        _body.AddChild(runCounters);
        Figure(runCounters, "RUNS STARTED", CareerNumber(lifetime.RunsStarted, anyPartial), "RunsStarted", 21);
        Figure(runCounters, "RUNS WON", CareerNumber(lifetime.RunsWon, anyPartial), "RunsWon", 21);
        Figure(runCounters, "BATTLES WON", CareerNumber(lifetime.BattlesWon, anyPartial), "BattlesWon", 21);
        var records = new VBoxContainer { Name = "PersonalRecords" }; records.AddThemeConstantOverride("separation", 8);
        _body.AddChild(records);
        Text(records, "PERSONAL RECORDS", 18).Modulate = new(0x67 / 255f, 0xdc / 255f, 0xe4 / 255f);
        // Only runs whose start was observed, whose history is complete and which ended as
        // victory, defeat or abandonment count toward records.
        var counted = _snapshot.Runs.Values
            .Where(r => r.StartObserved && !r.IncompleteHistory && r.Outcome is "Victory" or "Defeated" or "Abandoned")
            .ToArray();
        // Max throws on an empty sequence, so the length is checked first.
        Record("MOST KILLS / COMPLETED RUN", counted.Length == 0 ? "—" : Number(counted.Max(r => r.Collected.EnemiesDefeated)), "RecordKills");
        Record("MOST CREDITS EARNED / COMPLETED RUN", counted.Length == 0 ? "—" : Number(counted.Max(r => r.Collected.CreditsEarned)), "RecordCredits");
        // Victories with no recorded time are left out, so the fastest time cannot be zero.
        var wins = counted.Where(r => r.Outcome == "Victory" && r.ActiveSeconds > 0).ToArray();
        Record("FASTEST VICTORY", wins.Length == 0 ? "—" : Duration(wins.Min(r => r.ActiveSeconds)), "RecordVictory");
        // The hint appears only when there are no runs at all, not merely no counted ones.
        if (_snapshot.Runs.Count == 0) {
            Text(_body, "Your career starts with your first intrusion.", 14, "EmptyCareer").Modulate = new Color("91b5bf");
        }
    }
    private void History() {
        if (_snapshot.Runs.Count == 0) {
            Text(_body, "NO RUN HISTORY YET", 22, "EmptyState");
            return;
        }
        // Runs are shown in reverse of the snapshot's enumeration order, which the heading calls
        // newest recorded first; active runs are grouped above past ones.
        var runs = _snapshot.Runs.Values.Reverse().ToArray();
        var active = runs.Where(r => r.Outcome == "Active").ToArray();
        if (active.Length > 0) {
            Text(_body, "IN PROGRESS", 18).Modulate = new Color("67dce4");
            foreach (var run in active) {
                RunRow(run);
            }
        }
        var past = runs.Where(r => r.Outcome != "Active").ToArray();
        if (past.Length > 0) {
            Text(_body, "PAST RUNS / NEWEST RECORDED FIRST", 18).Modulate = new Color("91b5bf");
            foreach (var run in past) {
                RunRow(run);
            }
        }
        else {
            Text(_body, "NO PAST RUNS YET", 16);
        }
    }
    private void RunRow(PlayerRunStats run) {
        // Each row is named from its run id.
        var panel = new PanelContainer { Name = "Run_" + run.RunId, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat {
            BgColor = new("10242d"), BorderColor = new("28434b"), BorderWidthBottom = 1,
            ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 10, ContentMarginBottom = 10
        });
        _body.AddChild(panel);
        var line = new HBoxContainer(); line.AddThemeConstantOverride("separation", 16); panel.AddChild(line);
        var summaryParts = new List<string> { $"Subnet {run.HighestSubnet:00}" };
        var collected = run.Collected;
        // With incomplete history a zero value is dropped instead of shown. 45 seconds floors to 0
        // minutes and shows "<1 min"; 0 seconds with complete history shows "0 min"; 600 seconds
        // shows "10 min".
        if (run.ActiveSeconds > 0 || !run.IncompleteHistory) {
            var minutes = Math.Floor(run.ActiveSeconds / 60d);
            summaryParts.Add(minutes == 0 && run.ActiveSeconds > 0 ? "<1 min" : minutes.ToString("N0", CultureInfo.InvariantCulture) + " min");
        }
        if (collected.CreditsEarned > 0 || !run.IncompleteHistory) {
            summaryParts.Add(Number(collected.CreditsEarned) + " CR");
        }
        if (collected.EnemiesDefeated > 0 || !run.IncompleteHistory) {
            summaryParts.Add(Number(collected.EnemiesDefeated) + " kills");
        }
        // Parts join as, e.g., "Subnet 03 · 12 min · 1,500 CR · 40 kills".
        var summary = Value(line, string.Join(" · ", summaryParts), 17, "Summary");
        if (run.IncompleteHistory || run.IncompleteEventHistory) {
            summary.TooltipText += "\nPARTIAL HISTORY";
        }
        // Any outcome outside the four known strings shows as UNAVAILABLE in grey.
        var (text, color) = run.Outcome switch {
            "Victory" => ("COMPLETED", "8ac9a0"), "Defeated" => ("FLATLINE", "dd8d91"),
            "Active" => ("IN PROGRESS", "67dce4"), "Abandoned" => ("ABANDONED", "a5adb5"), _ => ("UNAVAILABLE", "a5adb5")
        };
        var outcome = Text(line, text, 16, "Outcome"); outcome.AutowrapMode = TextServer.AutowrapMode.Off;
        outcome.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd; outcome.HorizontalAlignment = HorizontalAlignment.Right;
        outcome.Modulate = new Color(color);
    }
    private void FocusCycle() {
        // Tabs, scroll area and primary action form a ring: with two tabs there are four controls,
        // so the last one's next is index 0 and the first one's previous is (0 + 4 - 1) % 4 = 3.
        var controls = _tabs.Cast<Control>().Append(_scroll).Append(PrimaryAction).ToArray();
        for (var i = 0; i < controls.Length; i++) {
            controls[i].FocusNext = controls[(i + 1) % controls.Length].GetPath();
            controls[i].FocusPrevious = controls[(i + controls.Length - 1) % controls.Length].GetPath();
        }
    }
    private void ScrollInput(InputEvent input) {
        // Only key presses act, and only in run history, where vertical scrolling is enabled.
        if (Section != "RUN HISTORY" || input is not InputEventKey key || !key.Pressed) {
            return;
        }
        // Arrows move 36 pixels and page keys 240; any other key gives 0 and falls through to the
        // Home and End check.
        var scrollStep = key.Keycode switch { Key.Down => 36, Key.Up => -36, Key.Pagedown => 240, Key.Pageup => -240, _ => 0 };
        if (scrollStep != 0) {
            _scroll.ScrollVertical += scrollStep;
            // Accepting the event keeps the key from also being handled elsewhere, such as moving
            // focus.
            _scroll.AcceptEvent();
        }
        else if (key.Keycode is Key.Home or Key.End) {
            // End sets the largest int so the view goes to the bottom, the scroll range limiting
            // the value.
            _scroll.ScrollVertical = key.Keycode == Key.Home ? 0 : int.MaxValue;
            _scroll.AcceptEvent();
        }
    }
}
