/*
 * Builds a full-screen modal that lists the player's owned Programs as one tile per distinct id,
 * shows details for the tapped one, and charges a fixed credit price to remove one copy. Configure
 * builds the whole control tree, wires the tiles, buttons and keyboard focus, and hands the chosen
 * id to the caller's remove callback. Eligibility is rechecked every frame and again right before
 * each confirm step. The _closing flag is set by either cancel or removal, and it stops all later
 * selection, confirmation and key handling. As a result, at most one of the remove or close
 * callbacks ever runs for an instance.
 */
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI.Combat;
using Godot;

namespace CyberHacker.UI.Services;

/// <summary>Modal picker for uninstalling one physical copy of an owned Program.</summary>
public partial class ProgramUninstallPicker : Control
{
    private Button _cancel = null!, _confirm = null!;
    private Label _name = null!, _metadata = null!, _effect = null!, _copies = null!, _reason = null!;
    private TextureRect _art = null!;
    /// <summary>
    /// One tile per distinct owned program id, keyed by that id; Select and the focus ring
    /// enumerate this map.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, SmithOfferTile> _tiles = new();
    private GameSession _session = null!;
    /// <summary>
    /// Id of the inspected program, or null before any pick; it can stop being owned later, so
    /// checks re-test ownership rather than trusting it.
    /// </summary>
    private string? _selected;
    private System.Action _close = null!;
    /// <summary>
    /// Latched true once cancel or removal starts and never cleared.
    /// </summary>
    private bool _closing;
    public StandardDialog Confirmation { get; private set; } = null!;

    /// <summary>
    /// Needs the node already in the scene tree, because it subscribes to the viewport's focus
    /// signal and grabs focus at the end. The remove callback receives the selected id, and the
    /// close callback runs on cancel.
    /// </summary>
    public void Configure(GameSession session, System.Action<string> remove, System.Action close)
    {
        _session = session;
        _close = close;
        Name = "UninstallDialog";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // The scrim stops mouse events so nothing behind the modal can be clicked.
        var scrim = new ColorRect { Color = new Color(0f, 0f, 0f, 0.86f), MouseFilter = MouseFilterEnum.Stop };
        AddChild(scrim);
        scrim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore lets clicks on empty space reach the scrim instead of this container.
        var centered = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(centered);
        centered.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        PanelContainer surface = CodeSmithFront.Surface("management_panel.png", new Vector2(1120, 600));
        surface.Name = "UninstallSurface"; centered.AddChild(surface);
        surface.AddThemeStyleboxOverride("panel", SharedArtwork.Padding(28, 24));
        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 12); surface.AddChild(content);
        Text(content, "Header", "UNINSTALL PROGRAM", 26);
        // Counts and credits are read once here and not updated while the dialog is open.
        Text(content, "DeckRule", $"{session.State.OwnedProgramIds.Count} OWNED / MINIMUM {ServicePricing.MinimumPrograms} / {session.State.Credits:N0} CREDITS", 16);
        var body = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 20); content.AddChild(body);
        var scroll = new ScrollContainer { Name = "ProgramBrowser", CustomMinimumSize = new Vector2(600, 380), SizeFlagsVertical = SizeFlags.ExpandFill, SizeFlagsHorizontal = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true };
        body.AddChild(scroll);
        var grid = new GridContainer { Name = "ProgramGrid", Columns = 3, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 8); grid.AddThemeConstantOverride("v_separation", 8); scroll.AddChild(grid);
        PanelContainer details = CodeSmithFront.Surface("program_detail_panel.png", new Vector2(400, 380));
        details.Name = "SelectedDetails"; body.AddChild(details);
        var inner = new VBoxContainer();
        inner.AddThemeConstantOverride("separation", 10); details.AddChild(inner);
        var selection = new HBoxContainer();
        selection.AddThemeConstantOverride("separation", 12); inner.AddChild(selection);
        _art = new TextureRect { Name = "SelectedArtwork", CustomMinimumSize = new Vector2(120, 120), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps, MouseFilter = MouseFilterEnum.Ignore };
        selection.AddChild(_art);
        var identity = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        selection.AddChild(identity);
        _name = Text(identity, "SelectedName", "SELECT A PROGRAM", 21);
        _metadata = Text(identity, "SelectedMetadata", "", 15);
        _effect = Text(inner, "SelectedEffect", "Inspect a Program before uninstalling.", 16);
        _effect.SizeFlagsVertical = SizeFlags.ExpandFill;
        _copies = Text(inner, "SelectedCopy", "No selection. No copies will be removed.", 16);
        Text(inner, "UninstallCost", $"COST / {ServicePricing.UninstallPrice} CR", 20);
        _reason = Text(inner, "SelectionReason", "", 15); _reason.Modulate = new Color("ffc29a");
        var footer = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        footer.AddThemeConstantOverride("separation", 16); content.AddChild(footer);
        _cancel = new SharedButton { Name = "CancelUninstall", Text = "CANCEL", Kind = SharedButtonKind.Secondary };
        footer.AddChild(_cancel);
        _confirm = new SharedButton { Name = "ConfirmUninstall", Text = $"UNINSTALL — {ServicePricing.UninstallPrice} CR", Kind = SharedButtonKind.Destructive, Disabled = true };
        footer.AddChild(_confirm);
        Confirmation = new StandardDialog { Name = "UninstallConfirmation" };
        AddChild(Confirmation);
        // Duplicate ids collapse into one group, so owning [a, a, b] gives two tiles, with a
        // showing 2 copies.
        foreach (IGrouping<string, string> group in session.State.OwnedProgramIds.GroupBy(id => id))
        {
            string programId = group.Key;
            // _tiles.Count before the Add gives indexes 0, 1, 2 and so on; the lambda captures
            // this iteration's programId.
            var tile = new SmithOfferTile(_tiles.Count, _ => Select(programId));
            grid.AddChild(tile);
            tile.Name = "Select_" + programId;
            _tiles.Add(programId, tile);
            tile.UpdateUninstall(session.ResolveProgram(programId).Definition, group.Count(), false);
        }
        // Keyboard focus cycles through the tiles, then confirm, then cancel, and wraps around.
        // With 4 entries, i=0 gets previous (0+4-1)%4=3, which is cancel.
        Button[] focusable = _tiles.Values.Cast<Button>().Append(_confirm).Append(_cancel).ToArray();
        for (int i = 0; i < focusable.Length; i++)
        {
            focusable[i].FocusNext = focusable[i].GetPathTo(focusable[(i + 1) % focusable.Length]);
            focusable[i].FocusPrevious = focusable[i].GetPathTo(focusable[(i + focusable.Length - 1) % focusable.Length]);
        }
        _confirm.Pressed += () =>
        {
            // Re-evaluates eligibility on press, since credits, ownership or the service state may
            // have changed since the last frame.
            RefreshEligibility();
            if (_closing || _selected == null || _confirm.Disabled || Confirmation.Visible) return;
            string programId = _selected;
            // The remaining count shown is the current total minus the one copy being removed.
            Confirmation.Present(DialogVariant.Destructive, "UNINSTALL PROGRAM?", "Remove ONE copy of " + session.ResolveProgram(programId).Definition.Name + "?", $"{ServicePricing.UninstallPrice} Credits / {session.State.OwnedProgramIds.Count - 1} Programs remain. Shared level is retained.", "UNINSTALL", "CANCEL", () =>
            {
                // A callback that arrives after closing has begun does nothing more and reports
                // true.
                if (_closing) return true;
                RefreshEligibility();
                // If eligibility lapsed while the confirmation was open, it returns false without
                // removing anything.
                if (_confirm.Disabled) return false;
                // _closing is set before remove so any events triggered during or after removal
                // are ignored.
                _closing = true;
                remove(programId);
                return true;
            });
        };
        _cancel.Pressed += Cancel;
        // Sets the initial reason ("SELECT A PROGRAM" or a blocker) and keeps confirm disabled.
        RefreshEligibility();
        GetViewport().GuiFocusChanged += TrapFocus;
        _cancel.GrabFocus();
    }
    private static Label Text(Node parent, string name, string value, int size) { var l = new Label { Name = name, Text = value, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore }; l.AddThemeFontSizeOverride("font_size", size); parent.AddChild(l); return l; }
    private void Select(string id)
    {
        // Ignores picks while closing, while the confirmation is up, or for an id no longer owned.
        if (_closing || Confirmation.Visible || !_session.State.OwnedProgramIds.Contains(id)) return;
        _selected = id; GameProgram d = _session.ResolveProgram(id).Definition;
        _art.Texture = CombatArtwork.Program(d); _name.Text = d.Name; _metadata.Text = $"{d.Rarity.ToString().ToUpperInvariant()} / LEVEL {d.Level}";
        _metadata.Modulate = ServiceOfferView.RarityColor(d.Rarity); _effect.Text = ProgramText.CombatSummary(d);
        int copies = _session.State.OwnedProgramIds.Count(p => p == id); _copies.Text = $"OWNED / {copies}\nRemoves ONE physical copy.\nShared level remains unchanged.";
        // Every tile is refreshed so only the picked id is highlighted and all copy counts reflect
        // current ownership.
        foreach (KeyValuePair<string, SmithOfferTile> pair in _tiles) pair.Value.UpdateUninstall(_session.ResolveProgram(pair.Key).Definition, _session.State.OwnedProgramIds.Count(p => p == pair.Key), pair.Key == id); RefreshEligibility();
    }
    private void RefreshEligibility()
    {
        // Blockers are checked in a fixed order: service, deck minimum, credits, then selection,
        // and only the first failing one is shown. Because of <=, owning exactly MinimumPrograms
        // blocks removal even when a program is selected.
        _reason.Text = !_session.CanUseActiveService(ServerKind.CodeSmith) ? "SERVICE UNAVAILABLE / FINISH SAVE RETRY" : _session.State.OwnedProgramIds.Count <= ServicePricing.MinimumPrograms ? $"MINIMUM {ServicePricing.MinimumPrograms} PROGRAMS REQUIRED" : _session.State.Credits < ServicePricing.UninstallPrice ? "INSUFFICIENT CREDITS" : _selected == null || !_session.State.OwnedProgramIds.Contains(_selected) ? "SELECT A PROGRAM" : "";
        // An empty reason is the only state that enables confirm.
        _confirm.Disabled = _closing || _reason.Text.Length > 0;
    }
    /// <summary>
    /// The null check skips refreshing until Configure has built the buttons.
    /// </summary>
    public override void _Process(double delta) { if (_confirm != null && !_closing) RefreshEligibility(); }
    private void Cancel() { if (_closing) return; _closing = true; _close(); }
    /// <summary>
    /// If focus lands outside this picker, it is pulled back to cancel. This does not happen while
    /// closing, while the confirmation is open, or when focus moves to a control on a higher canvas
    /// layer.
    /// </summary>
    private void TrapFocus(Control focus) { if (_closing || Confirmation.Visible || (focus.GetCanvasLayerNode()?.Layer ?? 0) > (GetCanvasLayerNode()?.Layer ?? 0)) return; if (!IsAncestorOf(focus)) _cancel.GrabFocus(); }
    /// <summary>
    /// Only fresh key presses count, and echo repeats are ignored. If focus sits on a higher canvas
    /// layer, that layer keeps the key. ui_cancel is marked handled before Cancel so nothing else
    /// reacts to it.
    /// </summary>
    public override void _Input(InputEvent input) { if (_closing || Confirmation.Visible || input is not InputEventKey { Pressed: true, Echo: false }) return; Control? owner = GetViewport().GuiGetFocusOwner(); if (owner != null && (owner.GetCanvasLayerNode()?.Layer ?? 0) > (GetCanvasLayerNode()?.Layer ?? 0)) return; if (input.IsActionPressed("ui_cancel")) { GetViewport().SetInputAsHandled(); Cancel(); } }
    /// <summary>
    /// Detaches the handler so the viewport stops calling TrapFocus on this node after it leaves
    /// the tree.
    /// </summary>
    public override void _ExitTree() { GetViewport().GuiFocusChanged -= TrapFocus; }
}
