/*
 * Drives the subnet map screen. It builds one clickable node per server in the shared game state
 * and places them on the network map. It also draws the credits, integrity and alert header, then
 * sends each selection, hack or service request to the loot/loadout dialog, the combat scene or a
 * service scene. `_Ready` wires events and either redirects to the session's continue scene or
 * builds the view, and `_ExitTree` undoes the same subscriptions. `_selectedId` is mirrored into
 * the session so the selection survives scene changes, and `_launching` blocks a second launch
 * while one is in progress.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CyberHacker.Audio;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.Persistence;
using CyberHacker.UI.Combat;
using CyberHacker.UI.Loadout;
using Server = CyberHacker.Game.Server;

namespace CyberHacker.Subnet;

public partial class SubnetView : Control
{
    /// <summary>
    /// Loaded once per type and instantiated for every server node.
    /// </summary>
    private static readonly PackedScene ServerScene = GD.Load<PackedScene>("res://Scenes/Subnet/ServerNode.tscn");
    /// <summary>
    /// Read only when the game state has no servers yet, so a generated subnet is reused on later
    /// visits.
    /// </summary>
    [Export(PropertyHint.File, "*.json")] public string ServerDataPath { get; set; } = "res://Data/Servers/subnet_01.json";
    /// <summary>
    /// Keyed by server id, and `Add` throws on a duplicate id, which the try block in `_Ready`
    /// catches.
    /// </summary>
    private readonly Dictionary<string, ServerNode> _nodes = new();
    private GameState _state = default!;
    private NetworkMap _map = default!;
    private ServerInfoPanel _info = default!;
    private Button _menu = default!;
    /// <summary>
    /// Null means nothing is selected, and then the info panel is left as it is.
    /// </summary>
    private string? _selectedId;
    /// <summary>
    /// True while the loadout dialog is open or a service scene change is underway, and every
    /// launch path returns early while it is set.
    /// </summary>
    private bool _launching;
    /// <summary>
    /// Seconds accumulated only while alert is at its maximum, and used as the phase of the meter
    /// glow.
    /// </summary>
    private float _alertPulse;
    /// <summary>
    /// Created on first use and then reused for every later presentation.
    /// </summary>
    private LootLoadoutDialog? _lootDialog;

    public override void _Process(double delta)
    {
        // The null check covers frames before `_Ready` has assigned `_state`.
        if (_state == null || _state.Alert < SubnetRules.MaximumAlert) return;
        _alertPulse += (float)delta;
        // Alpha swings between 0.16 and 0.36, with a period of about 2.86 seconds (2π / 2.2).
        float alpha = 0.26f + 0.10f * Mathf.Sin(_alertPulse * 2.2f);
        // Mutates the per-segment StyleBoxFlat created in RefreshView, so each glow change touches
        // only that segment.
        foreach (var segment in GetNode<HBoxContainer>("%AlertMeter").GetChildren(false).OfType<Panel>())
            if (segment.GetThemeStylebox("panel") is StyleBoxFlat style) style.ShadowColor = new Color(1f, .12f, .18f, alpha);
    }

    public override void _Ready()
    {
        _state = GetNode<GameSession>("/root/GameSession").State;
        _map = GetNode<NetworkMap>("%NetworkMap");
        _info = GetNode<ServerInfoPanel>("%ServerInfoPanel");
        _menu = GetNode<Button>("%MainMenuButton");
        _menu.Pressed += OpenMenu;
        GetNode<Button>("%LoadoutButton").Pressed += OpenLoadout;
        _info.HackRequested += OnHackRequested;
        _info.ServiceRequested += OnServiceRequested;
        _map.Resized += LayoutServers;
        // When a reward review, a transition or a victory is pending, the view is not built and
        // the scene switch is queued with CallDeferred instead of running inside `_Ready`.
        if (_state.HasPendingRewardReview || _state.TransitionPending || _state.Status == RunStatus.Victory)
        {
            Callable.From(() => GetTree().ChangeSceneToFile(GetNode<GameSession>("/root/GameSession").ContinueScene)).CallDeferred();
            return;
        }
        GetNode<Label>("%SubnetIdentity").Text = _state.SubnetName;
        GetNode<Label>("%SubnetIdentity").AddThemeFontOverride("font", CombatTypography.SecondaryFont());
        GetNode<Label>("%SubnetIdentity").AddThemeFontSizeOverride("font_size", 20);
        GetNode<Label>("%SubnetIdentity").AddThemeColorOverride("font_color", new Color("a9cad6"));
        GetNode<Label>("%PersistentStats").AddThemeFontOverride("font", new SystemFont { FontNames = CombatTypography.HeadingFamilies, FontWeight = 600, FontStretch = 75 });
        GetNode<Label>("%PersistentStats").AddThemeFontSizeOverride("font_size", 15);
        GetNode<Label>("%PersistentStats").AddThemeColorOverride("font_color", new Color("b5d5df"));
        // Clones the credits label so integrity shares its font settings. RefreshView finds the
        // clone by the path Margin/Layout/Header/IntegrityStats, so PersistentStats must stay a
        // child of Header.
        var integrityLabel = (Label)GetNode<Label>("%PersistentStats").Duplicate((int)(Node.DuplicateFlags.Signals | Node.DuplicateFlags.Groups | Node.DuplicateFlags.Scripts | Node.DuplicateFlags.UseInstantiation));
        // Clearing the unique-name flag keeps the clone from competing with the original's % name.
        integrityLabel.Name = "IntegrityStats"; integrityLabel.UniqueNameInOwner = false;
        GetNode<Label>("%PersistentStats").GetParent().AddChild(integrityLabel);
        // Stacks the two labels: integrity in the 0.25–0.48 band and credits in the 0.52–0.75
        // band.
        integrityLabel.AnchorTop = .25f; integrityLabel.AnchorBottom = .48f;
        GetNode<Label>("%PersistentStats").AnchorTop = .52f; GetNode<Label>("%PersistentStats").AnchorBottom = .75f;
        GetNode<PanelContainer>("%AlertFrame").AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        var header = GetNode<Control>("Margin/Layout/Header");
        // Crops a small region of the header artwork and stretches it over the anchored area
        // behind the alert meter.
        var interior = new TextureRect { Name = "AlertInterior", MouseFilter = MouseFilterEnum.Ignore, Texture = new AtlasTexture { Atlas = GetNode<TextureRect>("Margin/Layout/Header/Artwork").Texture, Region = new Rect2(1000, 94, 8, 28) }, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, AnchorLeft = .269f, AnchorRight = .468f, AnchorTop = .400f, AnchorBottom = .640f };
        // Moving the crop to index 1 draws it after the first header child and before the rest.
        header.AddChild(interior); header.MoveChild(interior, 1);
        // Keeps header height proportional to width, so a width of 2167 gives 214 and a width of
        // 1083.5 gives 107.
        header.Resized += () => header.CustomMinimumSize = new Vector2(0, header.Size.X * 214f / 2167f);
        // Applies the ratio once after the first layout pass, since Resized may not fire for the
        // initial size.
        Callable.From(() => { header.CustomMinimumSize = new Vector2(0, header.Size.X * 214f / 2167f); }).CallDeferred();
        var meter = GetNode<HBoxContainer>("%AlertMeter"); meter.SizeFlagsVertical = SizeFlags.Fill; meter.AddThemeConstantOverride("separation", 6);
        // One panel per alert point, and RefreshView lights the first Alert of them.
        for (int i = 0; i < SubnetRules.MaximumAlert; i++) meter.AddChild(new Panel { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        try
        {
            GetNode<GameSession>("/root/GameSession").InitializePrototype();
            // Generates only on an empty state, so returning from combat or a service keeps the
            // existing servers and their progress.
            if (_state.Servers.Count == 0)
                _state.GenerateSubnet(ServerCatalog.Load(ServerDataPath));
            _map.Configure(_state.Servers.Select(s => s.Definition).ToArray());
            // Display numbers follow ordinal id order, not list order, so ids "b", "a", "c" are
            // numbered 2, 1, 3.
            var order = _state.Servers.Select(s => s.Id).OrderBy(id => id, StringComparer.Ordinal).ToList();
            foreach (var server in _state.Servers)
            {
                var node = ServerScene.Instantiate<ServerNode>();
                // The node joins the map before Configure runs.
                _map.AddChild(node); node.Configure(server, order.IndexOf(server.Id) + 1);
                node.ServerSelected += OnServerSelected; node.HackRequested += OnHackRequested;
                _nodes.Add(server.Id, node);
            }
            var persistedSelection = GetNode<GameSession>("/root/GameSession").SelectedSubnetServerId;
            // Restores the session's selection only if that server still has a node here.
            _selectedId = persistedSelection != null && _nodes.ContainsKey(persistedSelection) ? persistedSelection : null;
            RefreshView(); LayoutServers();
        }
        catch (Exception ex) { GD.PushError(ex.ToString()); _info.ShowStatus("Unable to load subnet data. See the Godot output for details."); }
    }

    /// <summary>
    /// Mirrors every subscription made in `_Ready`, including the ones made before an early
    /// redirect.
    /// </summary>
    public override void _ExitTree()
    {
        _menu.Pressed -= OpenMenu;
        GetNode<Button>("%LoadoutButton").Pressed -= OpenLoadout;
        _info.HackRequested -= OnHackRequested;
        _info.ServiceRequested -= OnServiceRequested;
        _map.Resized -= LayoutServers;
        foreach (var node in _nodes.Values) { node.ServerSelected -= OnServerSelected; node.HackRequested -= OnHackRequested; }
    }

    /// <summary>
    /// Centres each node on its map point, rounds to whole pixels, then queues a map redraw.
    /// </summary>
    private void LayoutServers() { foreach (var node in _nodes.Values) node.Position = (_map.GetPosition(node.Definition) - node.Size / 2).Round(); _map.QueueRedraw(); }
    private void OpenLoadout()
    {
        var session = GetNode<GameSession>("/root/GameSession");
        // Passing null opens the dialog without a hack target.
        if (IsInsideTree() && !_launching && session.CanOpenLoadout) PresentLootLoadout(null);
    }
    private void OnServerSelected(string serverId)
    {
        // The sound plays only on a change, but reselecting still refreshes the view.
        if (_selectedId != serverId) AudioManager.For(this).Play(SoundEffect.ServerSelect, false);
        _selectedId = serverId;
        // Stored in the session so `_Ready` can restore it after a scene change.
        GetNode<GameSession>("/root/GameSession").SelectedSubnetServerId = serverId;
        RefreshView();
    }
    private void RefreshView()
    {
        GetNode<Label>("%PersistentStats").Text = $"CREDITS  {_state.Credits}";
        GetNode<Label>("Margin/Layout/Header/IntegrityStats").Text = $"INTEGRITY  {_state.Integrity}/{_state.MaxIntegrity}";
        // Alert at maximum gives red, at 6 or more gives amber, and lower gives cyan, so alert 7
        // is amber.
        var alertColor = new Color(_state.Alert >= SubnetRules.MaximumAlert ? "ff2948" : _state.Alert >= 6 ? "e9ad75" : "45d6dd");
        // The numeric value is blanked and hidden because the segmented meter shows the alert
        // instead.
        GetNode<Label>("%AlertValue").Text = ""; GetNode<Label>("%AlertValue").Hide(); int segment = 0;
        foreach (var indicator in GetNode<HBoxContainer>("%AlertMeter").GetChildren(false).OfType<Panel>())
        {
            // Compares before incrementing, so alert 3 lights segments 0, 1 and 2.
            bool lit = segment++ < _state.Alert;
            // A fresh stylebox per segment on every refresh is what lets `_Process` pulse each
            // shadow on its own.
            indicator.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = lit ? alertColor : new Color("203642"), BorderColor = lit ? alertColor.Lightened(.15f) : new Color("36505b"), BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1, CornerRadiusTopLeft = 2, CornerRadiusTopRight = 2, CornerRadiusBottomLeft = 2, CornerRadiusBottomRight = 2, ShadowColor = new Color(alertColor, lit ? .30f : 0), ShadowSize = lit ? (_state.Alert >= 10 ? 5 : 3) : 0 });
        }
        // The notice text is computed and tinted but then hidden on the next line.
        GetNode<Label>("%MainframeNotice").Text = _state.MainframeControlled ? "MAINFRAME CONTROLLED" : _state.Alert >= SubnetRules.MainframeUnlockAlert ? "MAINFRAME EXPOSED / ORDINARY TARGETS LOCKED" : "MAINFRAME LOCKED / ALERT 10 REQUIRED";
        GetNode<Label>("%MainframeNotice").Modulate = alertColor; GetNode<Label>("%MainframeNotice").Visible = false;
        foreach (var pair in _nodes) pair.Value.Refresh(pair.Key == _selectedId);
        if (_selectedId != null) _info.ShowServer(_nodes[_selectedId].Server, _state.Alert);
    }

    private void OnHackRequested(string serverId)
    {
        // Servers with a usable service go to the service path, which applies its own guards.
        if (_nodes.TryGetValue(serverId, out var requestedNode) && requestedNode.Server.IsServiceUsable) { OnServiceRequested(serverId); return; }
        // Attacking needs the server to be the current selection, no launch in progress, no
        // pending reward review, and an attackable server.
        if (!IsInsideTree() || _launching || serverId != _selectedId || _state.HasPendingRewardReview || !_nodes[serverId].Server.IsAttackable) return;
        PresentLootLoadout(serverId);
    }
    private void PresentLootLoadout(string? serverId)
    {
        var session = GetNode<GameSession>("/root/GameSession");
        // Repeats the guards because OpenLoadout and OnHackRequested both reach this method.
        if (!session.CanOpenLoadout || _launching) return;
        if (_lootDialog == null)
        {
            _lootDialog = GD.Load<PackedScene>("res://Scenes/Loadout/LootLoadoutDialog.tscn").Instantiate<LootLoadoutDialog>();
            AddChild(_lootDialog);
        }
        // `_launching` is cleared only by the dialog's close callback, which also refreshes the
        // view.
        _launching = true;
        // The confirm callback treats a null target as a plain loadout edit and returns true
        // without starting combat.
        _lootDialog.Present(session, serverId, original => original == null || StartPreparedHack(original), () => { _launching = false; RefreshView(); });
    }
    private bool StartPreparedHack(string serverId)
    {
        var session = GetNode<GameSession>("/root/GameSession");
        try
        {
            var scene = GD.Load<PackedScene>("res://Scenes/Combat/Combat.tscn");
            if (scene == null) throw new InvalidOperationException("Combat scene is unavailable.");
            // Reuses an existing prepared battle for the same server but refuses one for a
            // different server.
            if (session.ActiveCoordinator != null && session.ActiveCoordinator.State.ServerId != serverId) throw new InvalidOperationException("Another server hack is already active.");
            if (session.ActiveCoordinator == null) session.PrepareBattle(serverId, session.Content, null);
            AudioManager.For(this).Play(SoundEffect.HackStart, false);
            var error = GetTree().ChangeSceneToPacked(scene);
            if (error != Error.Ok) throw new InvalidOperationException($"Cannot open Combat: {error}");
            return true;
        }
        catch (Exception ex) { session.CancelPreparedBattle(); _info.ShowStatus(ex.Message); throw; }
    }

    private void OnServiceRequested(string serverId)
    {
        // Accepts only the selected server, with no launch in progress and a known node.
        if (!IsInsideTree() || _launching || serverId != _selectedId || !_nodes.TryGetValue(serverId, out var node)) return;
        var session = GetNode<GameSession>("/root/GameSession");
        var kind = node.Definition.Kind;
        // Only Store and CodeSmith servers have a service scene.
        if (kind is not (ServerKind.Store or ServerKind.CodeSmith)) return;
        var scene = GD.Load<PackedScene>(kind == ServerKind.Store ? "res://Scenes/Services/Store.tscn" : "res://Scenes/Services/CodeSmith.tscn");
        if (scene == null) { _info.ShowStatus("Service scene is unavailable."); return; }
        // The session enters the service before the scene change, so a refused entry leaves
        // everything unchanged.
        var entry = session.EnterService(serverId, kind); if (!entry.Success) { _info.ShowStatus(entry.Message); return; }
        // If the scene change fails, the session leaves the service and `_launching` is cleared.
        // On success the flag stays set as this scene is left.
        _launching = true; if (GetTree().ChangeSceneToPacked(scene) != Error.Ok) { _launching = false; session.LeaveService(); _info.ShowStatus("Unable to open service."); }
    }
    /// <summary>
    /// A failed switch is only logged, and the subnet screen stays open.
    /// </summary>
    private void OpenMenu() { AudioManager.For(this).Play(SoundEffect.Click, false); var error = GetTree().ChangeSceneToFile("res://Scenes/Main/MainMenu.tscn"); if (error != Error.Ok) GD.PushError($"Cannot open Main Menu: {error}"); }
}
