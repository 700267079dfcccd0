/*
 * Builds a loadout screen entirely in code. It has a header of summary panels for integrity,
 * credits and owned counts, two tabs for owned programs and loot, a two-column collection grid, a
 * detail pane and a back button. _Ready builds the fixed tree once and calls Render. Render
 * rebuilds the collection and details from GameSession state whenever the tab changes or loot is
 * dropped, while Select only re-highlights rows and rebuilds the details. Tab switching, selection
 * and dropping are all ignored unless Available is true and ModalOpen is false. Dropping goes
 * through a StandardDialog whose confirm callback calls the session and then picks a neighbouring
 * item to keep selected.
 */
using System;
using System.Linq;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI.Combat;
using CyberHacker.UI.Services;
using Godot;

namespace CyberHacker.UI.Loadout;

public partial class PlayerLoadoutView : Control
{
    /// <summary>
    /// Content id shown in the detail pane. Switch sets it to null, and Render then replaces a null
    /// or no-longer-owned id with the first sorted id, or leaves it null when the list is empty.
    /// </summary>
    public string SelectedId { get; private set; }
    private GameSession _session;
    /// <summary>
    /// _prose is the column inside the detail scroll. RenderDetails recreates it on every call, and
    /// AddEffect writes into it.
    /// </summary>
    private VBoxContainer _collection, _details, _prose;
    private ScrollContainer _collectionScroll, _textScroll;
    private Label _integrity, _credits, _programCount, _lootCount, _feedback;
    private Button _drop;
    private LoadoutTab _programTab, _lootTab;
    private StandardDialog _confirmation;
    /// <summary>
    /// _lootTabActive picks which owned list is shown. _leaving stays set while a scene change is
    /// pending. _dropping is set while the confirm callback runs, so re-entry is ignored.
    /// </summary>
    private bool _lootTabActive, _leaving, _dropping;

    public override void _Ready()
    {
        // InitializePrototype runs before Render reads State further down.
        _session = GetNode<GameSession>("/root/GameSession");
        _session.InitializePrototype();
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        // The background must stay child 0 and the tint child 1. The GetChild indexes below rely
        // on that order, so inserting a child earlier would anchor the wrong node.
        AddChild(new TextureRect
        {
            Name = "Background",
            Texture = GD.Load<Texture2D>("res://Assets/Images/loadout/background.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore
        });
        ((Control)GetChild(0)).SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // This is a translucent dark tint over the image. Ignore lets clicks pass through it.
        AddChild(new ColorRect { Color = new(.015f, .03f, .055f, .48f), MouseFilter = MouseFilterEnum.Ignore });
        ((Control)GetChild(1)).SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var root = new MarginContainer();
        AddChild(root);
        root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Applies a 20 px margin on every side.
        foreach (string side in new[] { "left", "right", "top", "bottom" })
            root.AddThemeConstantOverride("margin_" + side, 20);
        var screen = new VBoxContainer();
        screen.AddThemeConstantOverride("separation", 12);
        root.AddChild(screen);
        HBoxContainer header = new() { Name = "Summary", CustomMinimumSize = new(0, 88) };
        header.AddThemeConstantOverride("separation", 10);
        screen.AddChild(header);
        // The title panel's value label is hidden inside Summary, so its return value is
        // discarded.
        Summary(header, "header.png", "LOADOUT", 26);
        _integrity = Summary(header, "integrity_panel.png", "INTEGRITY", 17);
        _integrity.Name = "Integrity";
        _credits = Summary(header, "credits_panel.png", "CREDITS", 17);
        _credits.Name = "Credits";
        _programCount = Summary(header, "programs_count_panel.png", "PROGRAMS", 17);
        _programCount.Name = "ProgramsCount";
        _lootCount = Summary(header, "loot_count_panel.png", "LOOT", 17);
        _lootCount.Name = "LootCount";
        // Fits all summary panels to the view's width at a shared height. The height is
        // floor(min(88, (Size.X - 80) / sum of aspect ratios)), and each width is that height
        // times the panel's own aspect. For example, aspects summing to 20 with Size.X 1280 give a
        // height of 60, so a panel with aspect 5 becomes 300×60.
        header.Resized += () =>
        {
            var panels = header.GetChildren(false).OfType<Control>().ToArray();
            var total = panels.Sum(p =>
            {
                var source = p.GetNode<TextureRect>("SummaryAsset").Texture;
                return source.GetWidth() / (float)source.GetHeight();
            });
            var height = Mathf.Floor(Mathf.Min(88, (Size.X - 80) / total));
            foreach (var panel in panels)
            {
                var source = panel.GetNode<TextureRect>("SummaryAsset").Texture;
                panel.CustomMinimumSize = new(Mathf.Floor(height * source.GetWidth() / source.GetHeight()), height);
            }
            header.CustomMinimumSize = new(0, height);
        };
        // Runs the same sizing once after _Ready returns, so the header is sized before any
        // Resized signal fires. This copy must stay identical to the handler above.
        Callable.From(() =>
        {
            var panels = header.GetChildren(false).OfType<Control>().ToArray();
            var total = panels.Sum(p =>
            {
                var source = p.GetNode<TextureRect>("SummaryAsset").Texture;
                return source.GetWidth() / (float)source.GetHeight();
            });
            var height = Mathf.Floor(Mathf.Min(88, (Size.X - 80) / total));
            foreach (var panel in panels)
            {
                var source = panel.GetNode<TextureRect>("SummaryAsset").Texture;
                panel.CustomMinimumSize = new(Mathf.Floor(height * source.GetWidth() / source.GetHeight()), height);
            }
            header.CustomMinimumSize = new(0, height);
        }).CallDeferred();

        HBoxContainer tabs = new();
        tabs.AddThemeConstantOverride("separation", 12);
        screen.AddChild(tabs);
        _programTab = new LoadoutTab { Name = "ProgramsTab", Text = "PROGRAMS" };
        _lootTab = new LoadoutTab { Name = "LootTab", Text = "LOOT" };
        tabs.AddChild(_programTab);
        tabs.AddChild(_lootTab);
        // Tab presses go through Switch, which ignores them while unavailable or while the dialog
        // is up.
        _programTab.Pressed += () => Switch(false);
        _lootTab.Pressed += () => Switch(true);
        HBoxContainer body = new() { SizeFlagsVertical = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 18);
        screen.AddChild(body);
        var collectionBackdrop = LoadoutArtwork.Panel("collection_panel.png", 20, 16);
        collectionBackdrop.SizeFlagsStretchRatio = 1.15f;
        body.AddChild(collectionBackdrop);
        // FollowFocus scrolls the focused row into view during keyboard or gamepad navigation.
        // With horizontal scrolling off, the grid takes the panel's width.
        _collectionScroll = new()
        {
            Name = "CollectionScroll",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            FollowFocus = true
        };
        collectionBackdrop.AddChild(_collectionScroll);
        _collection = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _collection.AddThemeConstantOverride("separation", 8);
        _collectionScroll.AddChild(_collection);
        var detailsBackdrop = LoadoutArtwork.Panel("detail_panel.png", 20, 16);
        detailsBackdrop.CustomMinimumSize = new(470, 0);
        body.AddChild(detailsBackdrop);
        VBoxContainer detailColumn = new();
        detailColumn.AddThemeConstantOverride("separation", 12);
        detailsBackdrop.AddChild(detailColumn);
        _details = new() { Name = "Details", SizeFlagsVertical = SizeFlags.ExpandFill };
        _details.AddThemeConstantOverride("separation", 12);
        detailColumn.AddChild(_details);
        // Stays hidden until RenderDetails shows a loot item.
        _drop = new SharedButton
        {
            Name = "Drop",
            Compact = true,
            Text = "DROP LOOT",
            Kind = SharedButtonKind.Destructive,
            Visible = false,
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd
        };
        detailColumn.AddChild(_drop);
        _drop.Pressed += ConfirmDrop;
        HBoxContainer actions = new();
        screen.AddChild(actions);
        // Render clears this label. Drop failures and scene-change failures write their messages
        // into it.
        _feedback = ServiceOfferView.Text("", 14);
        _feedback.Name = "Feedback";
        actions.AddChild(_feedback);
        var back = new SharedButton { Name = "Back", Compact = true, Text = "BACK TO SUBNET", Kind = SharedButtonKind.Secondary };
        actions.AddChild(back);
        back.Pressed += Back;
        // Added last, so it draws above the rest of the screen.
        _confirmation = new() { Name = "DropConfirmation" };
        AddChild(_confirmation);
        // Focus starts on the programs tab so directional navigation has an entry point.
        Render();
        _programTab.GrabFocus();
    }
    /// <summary>
    /// Builds one header panel: an artwork layer plus title and value labels anchored as fractions
    /// of the panel, then returns the value label. The panel has no size of its own until the
    /// header sizing gives it a minimum.
    /// </summary>
    private static Label Summary(Node parent, string file, string text, int size)
    {
        var panel = new Control();
        parent.AddChild(panel);
        var asset = new TextureRect
        {
            Name = "SummaryAsset",
            Texture = GD.Load<Texture2D>("res://Assets/Images/loadout/" + file),
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
        };
        panel.AddChild(asset);
        asset.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The header.png panel gets a large title across most of its height. The other panels put
        // the title in the band 23–46% down and the value in 46–78%, both starting 43% from the
        // left.
        var title = ServiceOfferView.Text(text, file == "header.png" ? 26 : 12);
        panel.AddChild(title);
        title.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        title.AnchorLeft = file == "header.png" ? .22f : .43f;
        title.AnchorRight = .92f;
        title.AnchorTop = file == "header.png" ? .2f : .23f;
        title.AnchorBottom = file == "header.png" ? .8f : .46f;
        title.VerticalAlignment = VerticalAlignment.Center;
        Label value = ServiceOfferView.Text("", size);
        panel.AddChild(value);
        value.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        value.AnchorLeft = .43f;
        value.AnchorRight = .92f;
        value.AnchorTop = .46f;
        value.AnchorBottom = .78f;
        value.VerticalAlignment = VerticalAlignment.Center;
        // The header.png panel shows only its title.
        value.Visible = file != "header.png";
        // Shrinks the value font so the text fits about 49% of the panel width: clamp(size × width
        // × 0.49 / measured width at full size, 11, size). For example, size 17, a 200 px panel
        // and text measuring 100 px give (int)16.66 = 16. Max(1, …) prevents a division by zero
        // for empty text.
        panel.Resized += () =>
        {
            float measuredWidth = value.GetThemeFont("font").GetStringSize(value.Text, width: -1, fontSize: size).X;
            value.AddThemeFontSizeOverride("font_size", Mathf.Clamp(
                (int)(size * panel.Size.X * .49f / Mathf.Max(1, measuredWidth)), 11, size));
        };
        // The deferred copy runs after Render in _Ready has filled in Text, so the first
        // measurement sees real values.
        Callable.From(() =>
        {
            float measuredWidth = value.GetThemeFont("font").GetStringSize(value.Text, width: -1, fontSize: size).X;
            value.AddThemeFontSizeOverride("font_size", Mathf.Clamp(
                (int)(size * panel.Size.X * .49f / Mathf.Max(1, measuredWidth)), 11, size));
        }).CallDeferred();
        return value;
    }
    /// <summary>
    /// False once the node leaves the tree, while a scene change is pending, or whenever the
    /// session disallows the loadout.
    /// </summary>
    private bool Available => IsInsideTree() && !_leaving && _session.CanOpenLoadout;
    /// <summary>
    /// Also true while the confirm callback itself is running.
    /// </summary>
    private bool ModalOpen => _confirmation.Visible || _dropping;
    /// <summary>
    /// Clearing SelectedId and the scroll makes Render select and show the first item of the new
    /// tab.
    /// </summary>
    private void Switch(bool loot)
    {
        if (!Available || ModalOpen) return;
        _lootTabActive = loot;
        SelectedId = null;
        _collectionScroll.ScrollVertical = 0;
        Render();
    }
    /// <summary>
    /// RemoveChild detaches each child at once, while QueueFree only frees it later. Without the
    /// removal, Rows() and layout would still see the old nodes until they are freed.
    /// </summary>
    private static void Clear(Node node)
    {
        foreach (Node child in node.GetChildren(false))
        {
            node.RemoveChild(child);
            child.QueueFree();
        }
    }
    /// <summary>
    /// Orders distinct owned ids by rarity, then ordinal name, then ordinal id. For loot, permanent
    /// items (Always) come before all others first. Programs get a constant first key, so that key
    /// has no effect on them.
    /// </summary>
    private string[] SortedIds()
    {
        // Owned lists may hold duplicates. Each row shows one id with its count from the raw list.
        var ids = (_lootTabActive ? _session.State.OwnedLootIds : _session.State.OwnedProgramIds).Distinct();
        return ids
            .OrderBy(id => !_lootTabActive || _session.Content.Loot[id].Duration == LootDuration.Always ? 0 : 1)
            .ThenBy(id => _lootTabActive
                ? _session.Content.Loot[id].Rarity : _session.ResolveProgram(id).Definition.Rarity)
            .ThenBy(id => _lootTabActive
                ? _session.Content.Loot[id].Name : _session.ResolveProgram(id).Definition.Name, StringComparer.Ordinal)
            .ThenBy(id => id, StringComparer.Ordinal).ToArray();
    }
    private void Render()
    {
        Clear(_collection);
        Clear(_details);
        _drop.Visible = false;
        GameState state = _session.State;
        // The header values refresh even when the loadout is unavailable.
        _integrity.Text = $"{state.Integrity} / {state.MaxIntegrity}";
        _credits.Text = $"{state.Credits:N0}";
        _programCount.Text = $"{state.OwnedProgramIds.Count}";
        _lootCount.Text = $"{state.OwnedLootIds.Count}";
        _programTab.SetSelected(!_lootTabActive);
        _lootTab.SetSelected(_lootTabActive);
        // When unavailable, the collection and details stay empty and only this message is shown.
        if (!Available)
        {
            _feedback.Text = "Loadout is unavailable during Combat or reward review.";
            return;
        }
        string[] ids = SortedIds();
        if (SelectedId == null || !ids.Contains(SelectedId)) SelectedId = ids.FirstOrDefault();
        if (_lootTabActive)
        {
            if (ids.Length == 0)
                _collection.AddChild(ServiceOfferView.Text("No Loot acquired", 18));
            // Loot is split into a permanent section followed by a consumables section. The same
            // Always test drives the ordering in SortedIds, so the rows appear in ids order. Both
            // section headers are drawn even when no loot is owned.
            foreach (bool permanent in new[] { true, false })
            {
                PanelContainer header = LoadoutArtwork.Panel("section_header.png", 76, 8);
                _collection.AddChild(header);
                header.CustomMinimumSize = new(0, 44);
                Label label = ServiceOfferView.Text(permanent ? "PERMANENT / INVENTORY" : "CONSUMABLES", 16);
                label.VerticalAlignment = VerticalAlignment.Center;
                label.Modulate = new("70dce5");
                header.AddChild(label);
                // == is left-associative, so this reads (Duration == Always) == permanent.
                string[] section = ids.Where(id => _session.Content.Loot[id].Duration == LootDuration.Always == permanent).ToArray();
                AddItems(section);
                if (section.Length == 0)
                    _collection.AddChild(ServiceOfferView.Text(permanent ? "No permanent Loot" : "No consumables", 16));
            }
        }
        else
        {
            AddItems(ids);
            if (ids.Length == 0)
                _collection.AddChild(ServiceOfferView.Text("No Programs owned", 18));
        }
        // Focus wiring assumes two columns. Up and down move by 2, and left and right move by 1
        // across the flattened rows of every grid. For example, with 5 rows, row 2's down goes to
        // row 4, while row 3's down (index 5 ≥ 5) goes back to the active tab, as do the up moves
        // of rows 0 and 1.
        CollectionItemView[] rows = Rows();
        for (int i = 0; i < rows.Length; i++)
        {
            rows[i].FocusNeighborTop = rows[i].GetPathTo(i < 2 ? (_lootTabActive ? _lootTab : _programTab) : rows[i - 2]);
            rows[i].FocusNeighborBottom = rows[i].GetPathTo(
                i + 2 >= rows.Length ? (_lootTabActive ? _lootTab : _programTab) : rows[i + 2]);
            // Left and right are clamped at the ends, so row 0's left points at itself. Row 1's
            // right wraps to row 2 on the next line.
            rows[i].FocusNeighborLeft = rows[i].GetPathTo(rows[Math.Max(0, i - 1)]);
            rows[i].FocusNeighborRight = rows[i].GetPathTo(rows[Math.Min(rows.Length - 1, i + 1)]);
        }
        RenderDetails();
        _feedback.Text = "";
    }
    /// <summary>
    /// Each call adds a new two-column grid, even for an empty list, so the loot tab always has two
    /// grids.
    /// </summary>
    private void AddItems(string[] ids)
    {
        var grid = new GridContainer { Name = "CollectionGrid", Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        _collection.AddChild(grid);
        foreach (string id in ids)
        {
            LootItem loot = _lootTabActive ? _session.Content.Loot[id] : null;
            GameProgram card = _lootTabActive ? null : _session.ResolveProgram(id).Definition;
            // Counts duplicates in the raw owned list, which shows the stack size.
            int count = (_lootTabActive ? _session.State.OwnedLootIds : _session.State.OwnedProgramIds).Count(x => x == id);
            var item = new CollectionItemView();
            grid.AddChild(item);
            // For loot, card is null, so the power cost is null and the all-power flag is false.
            // For programs, the subtitle is just the rarity.
            item.Configure(id, loot?.Name ?? card.Name, count, loot?.Rarity ?? card.Rarity,
                loot != null ? $"{loot.Rarity} · {LoadoutArtwork.Duration(loot.Duration)}" : $"{card.Rarity}",
                Artwork(id), SelectedId == id, card?.PowerCost, card?.AllPowerMultiplier.HasValue == true);
            // The foreach variable is fresh on each iteration, so each row's handler selects its
            // own id.
            item.Pressed += () => Select(id);
        }
    }

    /// <summary>
    /// Returns rows in grid order, then child order, which is the same order that the focus indexes
    /// in Render assume.
    /// </summary>
    private CollectionItemView[] Rows() =>
        _collection.GetChildren(false).OfType<GridContainer>().SelectMany(grid =>
            grid.GetChildren(false).OfType<CollectionItemView>()).ToArray();

    /// <summary>
    /// Leaves the grid in place and only toggles row highlights before rebuilding the details.
    /// </summary>
    private void Select(string id)
    {
        if (!Available || ModalOpen) return;
        SelectedId = id;
        foreach (CollectionItemView row in Rows())
            row.SetSelected(row.ContentId == id);
        RenderDetails();
        _feedback.Text = "";
    }
    /// <summary>
    /// Loot art is looked up by the "Loot" category and id. Program art comes from the resolved
    /// definition.
    /// </summary>
    private Texture2D Artwork(string id) => _lootTabActive
        ? CombatArtwork.Definition("Loot", id) : CombatArtwork.Program(_session.ResolveProgram(id).Definition);
    /// <summary>
    /// Rebuilds the detail pane for SelectedId on the active tab. The Drop button is shown only for
    /// loot.
    /// </summary>
    private void RenderDetails()
    {
        Clear(_details);
        _drop.Visible = false;
        if (SelectedId == null)
        {
            _details.AddChild(ServiceOfferView.Text(_lootTabActive ? "No Loot selected" : "No Program selected", 22));
            return;
        }
        LootItem loot = _lootTabActive ? _session.Content.Loot[SelectedId] : null;
        GameProgram card = _lootTabActive ? null : _session.ResolveProgram(SelectedId).Definition;
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 16);
        _details.AddChild(row);
        var art = new TextureRect
        {
            Name = "DetailArtwork", Texture = Artwork(SelectedId),
            CustomMinimumSize = new(144, 144), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
        };
        CombatArtwork.ApplyLootMipmapFilter(art);
        CombatArtwork.ApplyProgramFilter(art);
        row.AddChild(art);
        var info = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddChild(info);
        var title = ServiceOfferView.Text(loot?.Name ?? card.Name, 24);
        title.Name = "DetailName";
        info.AddChild(title);
        // The count comes from the raw owned list. The equipped count appears only for loot.
        int owned = (_lootTabActive ? _session.State.OwnedLootIds : _session.State.OwnedProgramIds).Count(id => id == SelectedId);
        var meta = ServiceOfferView.Text(loot != null
            ? $"{loot.Rarity}\n{LoadoutArtwork.Duration(loot.Duration)}\nOWNED: {owned}\nEQUIPPED: {_session.State.EquippedLootIds.Count(id => id == SelectedId)}"
            : $"{card.Rarity}\nOwned ×{owned}", 16);
        meta.Name = "DetailMetadata";
        meta.Modulate = ServiceOfferView.RarityColor(loot?.Rarity ?? card.Rarity);
        info.AddChild(meta);
        // The power badge is added for programs only.
        if (card != null) info.AddChild(new PowerBadge(card.PowerCost, card.AllPowerMultiplier.HasValue));
        // The scroll and prose nodes are recreated on every call, and the previous ones are freed
        // by Clear(_details) above.
        _textScroll = new() { Name = "DetailsScroll", SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _details.AddChild(_textScroll);
        _prose = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _prose.AddThemeConstantOverride("separation", 12);
        _textScroll.AddChild(_prose);
        string description = loot?.Description ?? card.Description;
        _prose.AddChild(ServiceOfferView.Text(description, 18));
        if (loot != null)
        {
            AddEffect("BENEFITS", ServiceItemText.Benefits(loot), "76e4ac");
            AddEffect("DRAWBACKS", ServiceItemText.Drawbacks(loot), "ffb18e");
            _drop.Visible = true;
        }
        else
        {
            string effect = ProgramText.Summary(card, true);
            // Adds an EXECUTION section only when the summary differs from the description,
            // ignoring surrounding whitespace, so identical text is not shown twice.
            if (effect.Trim() != description.Trim()) AddEffect("EXECUTION", effect, "70dce5");
        }
    }
    /// <summary>
    /// Needs _prose from the current RenderDetails call. Empty text is shown as "None".
    /// </summary>
    private void AddEffect(string title, string text, string color)
    {
        var heading = ServiceOfferView.Text(title, 14);
        heading.Modulate = new(color);
        _prose.AddChild(heading);
        _prose.AddChild(ServiceOfferView.Text(text.Length == 0 ? "None" : text, 18));
    }
    /// <summary>
    /// Asks for confirmation before dropping the selected loot. The id is captured when the dialog
    /// opens, so the callback acts on that item.
    /// </summary>
    private void ConfirmDrop()
    {
        if (!Available || !_lootTabActive || SelectedId == null || ModalOpen) return;
        string id = SelectedId;
        LootItem loot = _session.Content.Loot[id];
        // Permanent loot gets an extra warning line. Other loot passes an empty string.
        _confirmation.Present(DialogVariant.Destructive,
            "DROP LOOT?", loot.Name + " will be permanently removed.\nYou will receive no Credits.",
            loot.Duration == LootDuration.Always
                ? "Dropping this installed upgrade will also remove its permanent effects." : "",
            "DROP LOOT", "CANCEL", () =>
            {
                // Re-checks Available because the session can change while the dialog is open.
                // _dropping stops a second confirm from re-entering.
                if (!Available || _dropping) return true;
                _dropping = true;
                try
                {
                    // The index is taken before the drop so the selection can move to whichever
                    // item takes that slot. For example, dropping b from [a, b, c] selects c.
                    // Dropping c from [a, b, c] clamps index 2 to 1 and selects b. If the drop
                    // fails or a copy remains, SelectedId is unchanged.
                    int droppedIndex = Array.IndexOf(SortedIds(), id);
                    LootDropResult result = _session.DropLoot(id);
                    if (result.Success && !_session.State.OwnedLootIds.Contains(id))
                    {
                        string[] remaining = SortedIds();
                        SelectedId = remaining.Length == 0 ? null : remaining[Math.Clamp(droppedIndex, 0, remaining.Length - 1)];
                    }
                    // Render clears the feedback, so the failure message must be written after it.
                    Render();
                    _feedback.Text = result.Success ? "" : result.Message;
                    // When no loot is selected afterwards, the Drop button is hidden and the rows
                    // were rebuilt, so focus moves to the loot tab on a deferred call.
                    if (!_drop.Visible) _lootTab.CallDeferred(Control.MethodName.GrabFocus);
                    return true;
                }
                finally { _dropping = false; }
            });
    }
    /// <summary>
    /// Setting _leaving first makes Available false, so input is ignored while the scene changes.
    /// On an error it is reset so the player can retry.
    /// </summary>
    private void Back()
    {
        if (ModalOpen || _leaving) return;
        _leaving = true;
        var error = GetTree().ChangeSceneToFile("res://Scenes/Subnet/Subnet.tscn");
        if (error != Error.Ok)
        {
            _leaving = false;
            _feedback.Text = $"Cannot return to Subnet: {error}";
        }
    }
}
