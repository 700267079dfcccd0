/*
 * Builds and runs the Code Smith service screen: a six-tile program offer grid that can swap to a
 * grid of upgradable owned programs, an inspector with one buy or upgrade button, three integrity
 * repair buttons, and an uninstall picker. The host calls Render with the session and a
 * transaction callback. Purchases, upgrades, repairs and uninstalls each reach that callback
 * through Activate as a function that changes state for a server. SelectedSlot, _selectedUpgrade
 * and IsUpgradeMode decide what the inspector shows and what Buy does. _Ready must build the
 * controls before Render, Details or RefreshUpgradeGrid run.
 */
using System;
using System.ComponentModel;
using System.Linq;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI.Combat;
using Godot;
using GameSession = CyberHacker.Game.GameSession;

namespace CyberHacker.UI.Services;

/// <summary>
/// Code Smith: three repair offers, program offers and program upgrades.
/// Repairs, prices and management are separate bounded states on one
/// service-room canvas.
/// </summary>
public partial class CodeSmithFront : MarginContainer
{
    /// <summary>
    /// Folder prefix joined to every artwork file name passed to Surface and HeaderArtwork.
    /// </summary>
    public const string ArtRoot = "res://Assets/Images/codesmith/";
    private GameSession _session;
    private Label _owned;
    /// <summary>
    /// Id of the program shown in the inspector, or null when none is shown; _Process recounts
    /// owned copies of it every frame.
    /// </summary>
    private string _inspectedProgram;
    public SmithOfferTile[] Tiles { get; private set; } = Array.Empty<SmithOfferTile>();
    public SharedButton BuyButton { get; private set; }
    /// <summary>
    /// Set by Render; each action hands it a function that takes a server string and returns the
    /// ServiceResult of one state change.
    /// </summary>
    private Action<Func<string, ServiceResult>> _transaction;
    private TextureRect _art;
    private Label _name, _metadata, _summary, _description, _price, _count, _managementReason;
    private SharedButton _uninstall;
    /// <summary>
    /// Repair buttons and their status labels, indexed in the same order as
    /// ServicePricing.RepairIds.
    /// </summary>
    private readonly SharedButton[] _repairs = new SharedButton[3];
    private readonly Label[] _effective = new Label[3];
    private ProgramUninstallPicker _picker;
    private GridContainer _grid;
    private ScrollContainer _gridScroll;
    private SharedButton _programsMode;
    /// <summary>
    /// Distinct upgradable owned ids in the order their tiles were last built; a fresh list is
    /// compared with this one to decide whether the tiles must be rebuilt.
    /// </summary>
    private string[] _upgradeIds = Array.Empty<string>();
    private SmithOfferTile[] _upgradeTiles = Array.Empty<SmithOfferTile>();
    private string _selectedUpgrade;
    private Label _emptyUpgrades;
    private SharedButton _upgrade;
    /// <summary>
    /// Set while an action runs and until the deferred reset in Activate; Buy, repairs and
    /// uninstall do nothing while it is set.
    /// </summary>
    private bool _activating;
    /// <summary>
    /// Engine tick in milliseconds of the last accepted Buy press; zero means no press has been
    /// accepted yet.
    /// </summary>
    private ulong _lastPurchase;
    public bool IsUpgradeMode { get; private set; }
    /// <summary>
    /// True exactly while the uninstall picker exists; most input handlers return early while it
    /// does.
    /// </summary>
    public bool ModalOpen => _picker != null;
    public int SelectedSlot { get; private set; }

    public override void _Process(double delta)
    {
        // Owned is visible in every mode and driven only by the open ledger,
        // so switching grids cannot strand a stale count on a shuttered
        // surface.
        if (_session != null && _owned != null)
            _owned.Text = _inspectedProgram == null
                ? "" : $"OWNED: {_session.State.OwnedProgramIds.Count(id => id == _inspectedProgram)}";
    }

    /// <summary>
    /// Builds the whole control tree once: header row, offers and inspector row, repair and
    /// management row, and footer. Labels made through Text are registered so that Render and
    /// Details can reach them as %Title, %Integrity, %Credits and %Scroll, and %Back is registered
    /// the same way.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        foreach (var edge in new[] { "left", "right", "top", "bottom" })
            AddThemeConstantOverride($"margin_{edge}", 16);

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 8);
        AddChild(column);

        // Top header leads with the CODE SMITH identity, followed by
        // the two status panels (integrity / credits).
        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 12);
        column.AddChild(top);

        var header = Surface("header.png", new Vector2(0, 80));
        header.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        top.AddChild(header);
        header.AddThemeStyleboxOverride("panel", new StyleBoxEmpty
        {
            ContentMarginLeft = 110, ContentMarginRight = 24,
            ContentMarginTop = 14, ContentMarginBottom = 14,
        });
        var titles = new VBoxContainer();
        header.AddChild(titles);
        Text(titles, "Title", "CODE SMITH", 24).TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        // The subtitle stays fixed, while Render replaces the title with the active server's
        // identity name.
        Text(titles, "Subtitle", "CODE SMITH", 13);

        var integrity = Surface("integrity_panel.png", new Vector2(290, 80));
        top.AddChild(integrity);
        Text(integrity, "Integrity", "", 20);
        var credits = Surface("credits_panel.png", new Vector2(260, 80));
        top.AddChild(credits);
        Text(credits, "Credits", "", 20);
        // HeaderArtwork reframes each top panel and replaces its padding. For the title panel, the
        // left 220 pixels of the frame art stay unstretched and the text starts 110 pixels in.
        HeaderArtwork(header, "header.png", 220, 110);
        HeaderArtwork(integrity, "integrity_panel.png", 120, 68);
        HeaderArtwork(credits, "credits_panel.png", 100, 60);

        var status = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        status.AddThemeConstantOverride("separation", 14);
        column.AddChild(status);

        // Holds the PROGRAMS and UPGRADES buttons; the UPGRADES button is added near the end of
        // _Ready, so it sits after PROGRAMS.
        var programNavigation = new HBoxContainer { Name = "ProgramNavigation" };
        _programsMode = new SharedButton { Name = "ProgramsMode", Text = "PROGRAMS", Compact = true };
        programNavigation.AddChild(_programsMode);
        _programsMode.Pressed += () => SetMode(false);

        var offers = Surface("offers_panel.png", new Vector2(0, 350));
        offers.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        offers.SizeFlagsStretchRatio = 1.4f;
        status.AddChild(offers);
        var offerColumn = new VBoxContainer { Name = "Offers" };
        offers.AddChild(offerColumn);
        Register(offerColumn);
        offerColumn.AddChild(programNavigation);
        _gridScroll = new ScrollContainer { Name = "ProgramGridScroll", SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true };
        offerColumn.AddChild(_gridScroll);
        _grid = new GridContainer { Name = "ProgramGrid", Columns = 3, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _gridScroll.AddChild(_grid);
        _grid.AddThemeConstantOverride("h_separation", 8);
        _grid.AddThemeConstantOverride("v_separation", 6);
        // Six offer tiles, each given its index and Select as its click callback; the index is
        // matched against an offer's DisplaySlot, not against a position in the stock list.
        Tiles = Enumerable.Range(0, 6).Select(i => new SmithOfferTile(i, Select)).ToArray();
        foreach (var tile in Tiles) _grid.AddChild(tile);
        // Focus wraps over the three-column grid: right goes to i+1 mod 6, left to i+5 mod 6, and
        // up and down both go to i+3 mod 6, the same column in the other row. For example, right
        // of tile 2 is tile 3, left of tile 0 is tile 5, and up or down from tile 4 is tile 1.
        for (var i = 0; i < Tiles.Length; i++)
        {
            Tiles[i].FocusNeighborRight = Tiles[i].GetPathTo(Tiles[(i + 1) % 6]);
            Tiles[i].FocusNeighborLeft = Tiles[i].GetPathTo(Tiles[(i + 5) % 6]);
            Tiles[i].FocusNeighborTop = Tiles[i].FocusNeighborBottom = Tiles[i].GetPathTo(Tiles[(i + 3) % 6]);
        }

        var detail = Surface("program_detail_panel.png", new Vector2(465, 350));
        detail.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        status.AddChild(detail);
        var inspector = new VBoxContainer();
        inspector.AddThemeConstantOverride("separation", 4);
        detail.AddChild(inspector);
        var topInfo = new HBoxContainer();
        inspector.AddChild(topInfo);
        _art = new TextureRect { Name = "ProgramArtwork", CustomMinimumSize = new Vector2(128, 128), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps };
        topInfo.AddChild(_art);
        var info = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        topInfo.AddChild(info);
        _name = Text(info, "ProgramName", "", 23); _name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _metadata = Text(info, "ProgramMetadata", "", 15); _owned = Text(info, "ProgramOwned", "", 14);
        _summary = Text(inspector, "ProgramSummary", "", 16); _summary.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        var scroll = new ScrollContainer { Name = "Scroll", CustomMinimumSize = new Vector2(0, 32), SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        inspector.AddChild(scroll); Register(scroll);
        _description = Text(scroll, "Description", "", 14);
        _description.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        var purchase = new HBoxContainer();
        inspector.AddChild(purchase);
        _price = Text(purchase, "Price", "", 21);
        BuyButton = new SharedButton { Name = "BuyProgram", Text = "BUY PROGRAM", Disabled = true };
        purchase.AddChild(BuyButton); BuyButton.Pressed += Buy;

        var lower = new HBoxContainer();
        lower.AddThemeConstantOverride("separation", 14);
        column.AddChild(lower);
        var repair = Surface("repair_panel.png", new Vector2(0, 158));
        repair.SizeFlagsHorizontal = SizeFlags.ExpandFill; repair.SizeFlagsStretchRatio = 1.4f;
        lower.AddChild(repair);
        var repairColumn = new VBoxContainer(); repair.AddChild(repairColumn);
        Section(repairColumn, "SYSTEM REPAIR");
        var buttons = new HBoxContainer(); repairColumn.AddChild(buttons);
        for (var i = 0; i < 3; i++)
        {
            // Each iteration captures its own id, so each handler repairs with the id of its own
            // button.
            var id = ServicePricing.RepairIds[i];
            var repairCell = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            buttons.AddChild(repairCell);
            _effective[i] = Text(repairCell, $"Effective{i}", "", 13);
            _repairs[i] = new SharedButton { Name = id, Compact = true };
            repairCell.AddChild(_repairs[i]);
            _repairs[i].Pressed += () =>
            {
                // The handler finds its button by the id's position in RepairIds and runs only
                // while that button is enabled; the repair then goes through Activate and the
                // transaction as RepairIntegrity.
                if (!_repairs[Array.IndexOf(ServicePricing.RepairIds.ToArray(), id)].Disabled)
                    Activate(() => _transaction(server => _session.State.RepairIntegrity(server, id, _session.Content)));
            };
        }
        Text(repairColumn, "RepairRule", "Full listed price applies, including partial repairs.", 13);

        var management = Surface("management_panel.png", new Vector2(465, 158));
        management.SizeFlagsHorizontal = SizeFlags.ExpandFill; lower.AddChild(management);
        var managementColumn = new VBoxContainer(); management.AddChild(managementColumn);
        Section(managementColumn, "PROGRAM MANAGEMENT");
        _count = Text(managementColumn, "OwnedCount", "", 16);
        _managementReason = Text(managementColumn, "ManagementReason", "", 13);
        var actions = new HBoxContainer(); managementColumn.AddChild(actions);
        _uninstall = new SharedButton { Name = "Uninstall", Text = $"UNINSTALL / {ServicePricing.UninstallPrice} CR", Kind = SharedButtonKind.Destructive, Compact = true };
        actions.AddChild(_uninstall); _uninstall.Pressed += OpenPicker;
        // The empty-upgrades label lives inside the offer grid and is shown only in upgrade mode
        // when no owned program can be upgraded.
        _emptyUpgrades = new Label { Name = "NoUpgrades", Text = "NO AVAILABLE PROGRAM UPGRADES", Visible = false };
        _grid.AddChild(_emptyUpgrades);
        _upgrade = new SharedButton { Name = "RunUpgrades", Text = "UPGRADES", Compact = true };
        programNavigation.AddChild(_upgrade);
        _upgrade.Pressed += () => SetMode(true);
        var footer = new HBoxContainer(); column.AddChild(footer);
        Text(footer, "Feedback", "", 14);
        var back = new SharedButton { Name = "Back", Compact = true, Text = "BACK TO SUBNET", Kind = SharedButtonKind.Secondary };
        // Back is registered so Render can focus it as %Back; no press handler is attached to it
        // here.
        footer.AddChild(back); Register(back);
    }

    /// <summary>
    /// Makes the parent the node's owner and marks its name unique, so %Name paths can find it.
    /// Godot requires an owner to be an ancestor, so callers add the node to the tree before
    /// calling this.
    /// </summary>
    private void Register(Node node)
    {
        node.Owner = GetParent();
        node.UniqueNameInOwner = true;
    }

    /// <summary>
    /// Reframes the panel with its artwork, keeps protectedLeft pixels of the frame's left edge
    /// from stretching, and replaces the padding with textInset on the left and fixed margins
    /// elsewhere.
    /// </summary>
    private static void HeaderArtwork(PanelContainer panel, string file, int protectedLeft, int textInset)
    {
        SharedArtwork.Frame(panel, ArtRoot + file, 40, true);
        panel.GetNode<NinePatchRect>("FrameArtwork/Frame").PatchMarginLeft = protectedLeft;
        panel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty { ContentMarginLeft = textInset, ContentMarginRight = 20, ContentMarginTop = 14, ContentMarginBottom = 14 });
    }

    /// <summary>
    /// Creates a label that fills the width, is centred vertically and has the given font size,
    /// then adds it to the parent and registers it.
    /// </summary>
    private Label Text(Node parent, string name, string text, int size)
    {
        var label = new Label { Name = name, Text = text, SizeFlagsHorizontal = SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center };
        label.AddThemeFontSizeOverride("font_size", size);
        parent.AddChild(label);
        Register(label);
        return label;
    }

    /// <summary>
    /// Creates a panel with the given minimum size, padding of 20 by 14, and a frame drawn from the
    /// file under ArtRoot.
    /// </summary>
    public static PanelContainer Surface(string file, Vector2 minimum)
    {
        var panel = new PanelContainer { CustomMinimumSize = minimum };
        panel.AddThemeStyleboxOverride("panel", SharedArtwork.Padding(20, 14));
        SharedArtwork.Frame(panel, ArtRoot + file, 28);
        return panel;
    }

    /// <summary>
    /// Adds a 26-pixel-high section strip with tighter padding; top and bottom patch margins of 20
    /// keep the strip art's edges from stretching.
    /// </summary>
    private void Section(Node parent, string title)
    {
        var header = Surface("section_header.png", new Vector2(0, 26));
        header.AddThemeStyleboxOverride("panel", SharedArtwork.Padding(22, 2));
        parent.AddChild(header);
        var frame = header.GetNode<NinePatchRect>("FrameArtwork/Frame");
        frame.PatchMarginTop = frame.PatchMarginBottom = 20;
        var label = ServiceOfferView.Text(title, 14);
        header.AddChild(label);
    }

    /// <summary>
    /// Refreshes the whole screen from the session. The session and transaction are stored for
    /// later button handlers. The title falls back to CODE SMITH when no server matches
    /// ActiveServiceServerId.
    /// </summary>
    public void Render(GameSession session, Action<Func<string, ServiceResult>> transaction)
    {
        _session = session; _transaction = transaction;
        GetNode<Label>("%Title").Text = session.State.Servers.FirstOrDefault(s => s.Id == session.ActiveServiceServerId)?.IdentityName.ToUpperInvariant() ?? "CODE SMITH";
        GetNode<Label>("%Integrity").Text = $"INTEGRITY  {session.State.Integrity} / {session.State.MaxIntegrity}";
        GetNode<Label>("%Credits").Text = $"CREDITS  {session.State.Credits:N0}";
        var available = session.CanUseActiveService(ServerKind.CodeSmith);
        // If the selected slot holds no offer, the first stock offer's slot is chosen instead;
        // with empty stock, SelectedSlot keeps its old value.
        if (OfferAt(SelectedSlot) == null) // empty/unavailable selection
        {
            var fallback = session.State.CodeSmithStock.FirstOrDefault();
            if (fallback != null) SelectedSlot = fallback.DisplaySlot;
        }
        for (var i = 0; i < Tiles.Length; i++)
        {
            // When the service can't be used, every tile is cleared even if stock exists.
            if (!available) { Tiles[i].ClearOffer(); continue; }
            var offer = OfferAt(i);
            if (offer == null) { Tiles[i].ClearOffer(); continue; }
            Tiles[i].UpdateOffer(offer, session.ResolveProgram(offer.ContentId).Definition, i == SelectedSlot);
        }
        // The upgrade grid is rebuilt even when the service is unavailable, so its tiles still
        // track owned programs.
        RefreshUpgradeGrid();
        if (available) Details();
        else
        {
            _inspectedProgram = null;
            _owned.Text = "";
            BuyButton.Disabled = true;
            _name.Text = "SERVICE UNAVAILABLE";
        }
        for (var i = 0; i < 3; i++)
        {
            var id = ServicePricing.RepairIds[i];
            var loot = session.Content.Loot[id];
            var price = ServicePricing.RepairPrice(id);
            // Effective healing is the lesser of the item's healing and the missing integrity. For
            // example, healing 30 at 85 / 100 gives 15; at 100 / 100 it gives 0, the label shows
            // INTEGRITY FULL and the button is disabled. The credit check still uses the full
            // listed price.
            var effective = Math.Min(loot.Benefits.Healing.Value, session.State.MaxIntegrity - session.State.Integrity);
            _effective[i].Text = effective == 0 ? "INTEGRITY FULL" : session.State.Credits < price ? "INSUFFICIENT CREDITS" : "";
            _effective[i].Visible = true;
            _effective[i].CustomMinimumSize = new Vector2(0, 20);
            _effective[i].Text = effective == 0 ? "INTEGRITY FULL" : "";
            _repairs[i].TooltipText = session.State.Credits < price ? "INSUFFICIENT CREDITS" : "";
            _repairs[i].Text = $"+{loot.Benefits.Healing.Value} / {price} CR";
            _repairs[i].Disabled = !available || effective == 0 || session.State.Credits < price;
        }
        // The reason checks the program minimum before credits. With owned programs at or below
        // ServicePricing.MinimumPrograms, the reason shows the minimum and uninstall stays
        // disabled, whatever the credits.
        var owned = session.State.OwnedProgramIds.Count;
        _count.Text = $"{owned} OWNED PROGRAMS / MINIMUM {ServicePricing.MinimumPrograms}";
        _managementReason.Text = owned <= ServicePricing.MinimumPrograms ? $"MINIMUM {ServicePricing.MinimumPrograms} / UNINSTALL UNAVAILABLE" : session.State.Credits < ServicePricing.UninstallPrice ? $"INSUFFICIENT CREDITS / {ServicePricing.UninstallPrice} REQUIRED" : $"Remove one owned copy for {ServicePricing.UninstallPrice} Credits.";
        _uninstall.Disabled = !available || owned <= ServicePricing.MinimumPrograms || session.State.Credits < ServicePricing.UninstallPrice;
        _upgrade.Disabled = !available;
        // Focus is taken only when nothing holds it, so re-renders do not steal focus. The target
        // is Back when the service is unavailable, the selected tile in program mode, and the
        // UPGRADES button in upgrade mode.
        if (GetViewport().GuiGetFocusOwner() == null)
            ((Control)(!available ? GetNode<Button>("%Back") : !IsUpgradeMode
                ? Tiles[SelectedSlot]
                : _upgrade)).GrabFocus();
    }

    /// <summary>
    /// Click callback of the offer tiles. It is ignored in upgrade mode, while the picker is open,
    /// before the first Render, or for an empty slot. Otherwise it redraws every tile's highlight
    /// and refreshes the inspector.
    /// </summary>
    public void Select(int slot)
    {
        // Mouse hover must not drag the authoritative selection along or the
        // Buy target would silently change under the pointer. Clicking the
        // tile is the explicit selection act.
        if (IsUpgradeMode || ModalOpen || _session == null || OfferAt(slot) == null) return;
        SelectedSlot = slot;
        for (var i = 0; i < Tiles.Length; i++)
            if (OfferAt(i) is { } offer) Tiles[i].UpdateOffer(offer, _session.ResolveProgram(offer.ContentId).Definition, i == slot);
        Details();
    }

    /// <summary>
    /// Fills the inspector for the selected offer, or for the first stock offer when the slot is
    /// empty. It writes that offer's DisplaySlot back into SelectedSlot, so Buy always targets the
    /// offer on display.
    /// </summary>
    private void Details()
    {
        if (IsUpgradeMode) { UpgradeDetails(); return; }
        var offer = OfferAt(SelectedSlot) ?? _session.State.CodeSmithStock.FirstOrDefault();
        if (offer == null)
        {
            _inspectedProgram = null;
            _owned.Text = "";
            _art.Texture = null;
            _name.Text = "NO PROGRAM OFFERS";
            _metadata.Text = _summary.Text = _description.Text = _price.Text = "";
            BuyButton.Disabled = true;
            return;
        }
        SelectedSlot = offer.DisplaySlot;
        var program = _session.ResolveProgram(offer.ContentId).Definition;
        _inspectedProgram = program.Id;
        _owned.Text = $"OWNED: {_session.State.OwnedProgramIds.Count(id => id == program.Id)}";
        _art.Texture = CombatArtwork.Program(program);
        _name.Text = program.Name;
        // Levels 1 to 3 show as I, II and III, and higher levels as digits, so level 4 shows LEVEL
        // 4. Power shows ALL whenever AllPowerMultiplier has a value.
        _metadata.Text = $"{program.Rarity.ToString().ToUpperInvariant()} / LEVEL {(program.Level == 1 ? "I" : program.Level == 2 ? "II" : program.Level == 3 ? "III" : program.Level.ToString())}\nPOWER {(program.AllPowerMultiplier.HasValue ? "ALL" : program.PowerCost.ToString())}";
        _metadata.Modulate = ServiceOfferView.RarityColor(program.Rarity);
        _summary.Text = ProgramText.Summary(program, true);
        // Avoid showing the same authored sentence twice. Show the description
        // only when it differs from the summary line.
        _description.Text = _summary.Text.Trim() == program.Description.Trim()
            ? "" : program.Description;
        _price.Text = $"{ServicePricing.ProgramPrice(program.Rarity)} CR";
        // Buy is disabled when credits are below the rarity price, and its text then changes to
        // INSUFFICIENT CREDITS.
        BuyButton.Disabled = _session.State.Credits < ServicePricing.ProgramPrice(program.Rarity);
        BuyButton.Text = BuyButton.Disabled ? "INSUFFICIENT CREDITS" : "BUY PROGRAM";
        // Resets the description scroll, so each newly shown program starts at the top.
        GetNode<ScrollContainer>("%Scroll").ScrollVertical = 0;
    }

    /// <summary>
    /// Finds an offer by DisplaySlot. It returns null before Render has stored a session, or when
    /// no offer has that slot.
    /// </summary>
    private ServiceOffer OfferAt(int slot) => _session?.State.CodeSmithStock.FirstOrDefault(o => o.DisplaySlot == slot);

    private void Buy()
    {
        var now = Time.GetTicksMsec();
        // A press is rejected while disabled, modal, mid-action, or within 300 ms of the last
        // accepted press. For example, with a press accepted at tick 1000, a press at 1250 is
        // ignored and one at 1300 is accepted. The zero check lets the first press through even at
        // very low tick counts.
        if (BuyButton.Disabled || ModalOpen || _activating || (_lastPurchase != 0 && now - _lastPurchase < 300)) return;
        // The debounce window starts here, before the mode checks, so a press that then finds
        // nothing to buy still starts the 300 ms window.
        _lastPurchase = now;
        if (IsUpgradeMode)
        {
            if (_selectedUpgrade == null) return;
            var id = _selectedUpgrade;
            // The current level is read at press time and passed to UpgradeProgram with the id.
            var level = _session.ResolveProgram(id).Level;
            Activate(() => _transaction(server => _session.State.UpgradeProgram(server, id, level, _session.Content)));
            return;
        }
        var offer = OfferAt(SelectedSlot);
        if (offer == null) return;
        // The transaction names the offer by its OfferId, read here, rather than by slot.
        var offerId = offer.OfferId;
        Activate(() => _transaction(server => _session.State.PurchaseProgram(server, offerId, _session.Content)));
    }

    /// <summary>
    /// Runs the action at once and clears the guard only at idle time through a deferred call. The
    /// finally block releases the guard even when the action throws, but not before the current
    /// frame's input has been handled.
    /// </summary>
    private void Activate(Action action)
    {
        if (_activating || ModalOpen) return;
        _activating = true;
        try { action(); }
        finally
        {
            // Unlock only after the rendered state and disabled controls
            // have committed this purchase.
            Callable.From(() => _activating = false).CallDeferred();
        }
    }

    /// <summary>
    /// Adds the picker next to this screen under the same parent. On confirm, the picker is closed
    /// before Activate runs, because Activate returns early while ModalOpen is true; cancel only
    /// closes it.
    /// </summary>
    private void OpenPicker()
    {
        if (ModalOpen || _uninstall.Disabled) return;
        _picker = new ProgramUninstallPicker();
        GetParent().AddChild(_picker);
        _picker.Configure(_session, id =>
        {
            ClosePicker();
            Activate(() => _transaction(server => _session.State.UninstallProgram(server, id)));
        }, ClosePicker);
    }

    /// <summary>
    /// Clears the field first, so ModalOpen is false at once, then detaches the picker immediately
    /// and frees it later. Focus returns to the uninstall button.
    /// </summary>
    private void ClosePicker()
    {
        if (_picker == null) return;
        var closing = _picker;
        _picker = null;
        closing.GetParent().RemoveChild(closing);
        closing.QueueFree();
        _uninstall.GrabFocus();
    }

    /// <summary>
    /// Ignored while the picker is open, before Render, or while the upgrade button is disabled;
    /// the last of these also blocks switching back to PROGRAMS. It resets the grid scroll, swaps
    /// tile visibility, refills the inspector and focuses the active mode button.
    /// </summary>
    private void SetMode(bool upgrades)
    {
        if (ModalOpen || _session == null || _upgrade.Disabled) return;
        IsUpgradeMode = upgrades;
        _gridScroll.ScrollVertical = 0;
        RefreshUpgradeGrid();
        Details();
        (upgrades ? _upgrade : _programsMode).GrabFocus();
    }

    /// <summary>
    /// Collects distinct owned ids whose definition has a next level. Tiles are rebuilt only when
    /// that list changes in content or order. Upgrade tiles share the grid with the six offer tiles
    /// and the empty label, and visibility decides which set shows.
    /// </summary>
    private void RefreshUpgradeGrid()
    {
        var ids = _session.State.OwnedProgramIds.Distinct()
            .Where(id => _session.ResolveProgram(id).Definition.HasNextLevel(_session.ResolveProgram(id).Level)).ToArray();
        if (!ids.SequenceEqual(_upgradeIds))
        {
            foreach (var old in _upgradeTiles)
            {
                _grid.RemoveChild(old);
                old.QueueFree();
            }
            _upgradeIds = ids;
            _upgradeTiles = Enumerable.Range(0, ids.Length)
                .Select(i => new SmithOfferTile(i, SelectUpgrade)).ToArray();
            for (var i = 0; i < ids.Length; i++)
            {
                _grid.AddChild(_upgradeTiles[i]);
                _upgradeTiles[i].Name = $"UpgradeTile_{ids[i]}";
            }
        }
        // The upgrade selection falls back to the first upgradable id, or to null when there is
        // none.
        if (_selectedUpgrade == null || !ids.Contains(_selectedUpgrade)) _selectedUpgrade = ids.FirstOrDefault();
        foreach (var tile in Tiles) tile.Visible = !IsUpgradeMode;
        for (var i = 0; i < ids.Length; i++)
        {
            _upgradeTiles[i].Visible = IsUpgradeMode;
            _upgradeTiles[i].UpdateOwned(_session.ResolveProgram(ids[i]).Definition,
                _session.State.OwnedProgramIds.Count(id => id == ids[i]), ids[i] == _selectedUpgrade);
        }
        _emptyUpgrades.Visible = IsUpgradeMode && ids.Length == 0;
        // Swapping the button kinds marks the active mode as primary.
        _programsMode.SetKind(IsUpgradeMode ? SharedButtonKind.Secondary : SharedButtonKind.Primary);
        _upgrade.SetKind(IsUpgradeMode ? SharedButtonKind.Primary : SharedButtonKind.Secondary);
    }

    /// <summary>
    /// Click callback of the upgrade tiles; slot indexes _upgradeIds, and out-of-range slots or
    /// calls outside upgrade mode are ignored.
    /// </summary>
    private void SelectUpgrade(int slot)
    {
        if (!IsUpgradeMode || ModalOpen || _upgrade.Disabled || slot < 0 || slot >= _upgradeIds.Length) return;
        _selectedUpgrade = _upgradeIds[slot];
        RefreshUpgradeGrid();
        UpgradeDetails();
    }

    /// <summary>
    /// Fills the inspector for the selected upgrade, or shows an empty state with Buy disabled when
    /// none is selected.
    /// </summary>
    private void UpgradeDetails()
    {
        if (_selectedUpgrade == null)
        {
            _inspectedProgram = null;
            _owned.Text = "";
            _art.Texture = null;
            _name.Text = "NO AVAILABLE UPGRADES";
            _metadata.Text = _summary.Text = _description.Text = _price.Text = "";
            BuyButton.Disabled = true;
            BuyButton.Text = "UPGRADE";
            return;
        }
        var current = _session.ResolveProgram(_selectedUpgrade).Definition;
        _inspectedProgram = current.Id;
        _owned.Text = $"OWNED: {_session.State.OwnedProgramIds.Count(id => id == current.Id)}";
        // Next is the same program one level up, and its price comes from PlaytestUpgradePrice at
        // the current level. Level 2, for instance, shows LEVEL 2 → 3 / ALL COPIES.
        var next = current.AtLevel(current.Level + 1);
        var price = ServicePricing.PlaytestUpgradePrice(current, current.Level);
        _art.Texture = CombatArtwork.Program(current);
        _name.Text = current.Name;
        _metadata.Text = $"LEVEL {current.Level} → {next.Level} / ALL COPIES";
        _metadata.Modulate = ServiceOfferView.RarityColor(current.Rarity);
        _summary.Text = $"CURRENT: {ProgramText.Summary(current, true)}\nNEXT: {ProgramText.Summary(next, true)}";
        _description.Text = next.Description;
        _price.Text = $"{price} CR";
        BuyButton.Text = $"UPGRADE / {price} CR";
        // When credits are below the price, the button is disabled and its price label is replaced
        // by INSUFFICIENT CREDITS.
        BuyButton.Disabled = _session.State.Credits < price;
        if (BuyButton.Disabled) BuyButton.Text = "INSUFFICIENT CREDITS";
        GetNode<ScrollContainer>("%Scroll").ScrollVertical = 0;
    }
}
