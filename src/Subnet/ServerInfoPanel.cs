/*
 * Fills a side panel with details of the selected server and turns its one button into a hack or
 * service request. ShowServer must run first, because it records the selected id and whether the
 * server's service is usable. It then sets every label from the server's state, kind and rewards
 * and refits the panel after layout. The width tracks 38% of the parent, and the height is the
 * larger of the artwork's aspect height and the content's need.
 */
using System;
using CyberHacker.Data;
using Godot;

namespace CyberHacker.Subnet;

public partial class ServerInfoPanel : PanelContainer
{
    [Signal] public delegate void HackRequestedEventHandler(string serverId);
    [Signal] public delegate void ServiceRequestedEventHandler(string serverId);
    private string? _selectedId;
    /// <summary>
    /// True when ShowServer saw a usable service; it decides the button's caption and which signal
    /// fires.
    /// </summary>
    private bool _service;
    private Label _name = null!, _status = null!;

    public override void _Ready()
    {
        _name = GetNode<Label>("%ServerName");
        _status = GetNode<Label>("%Status");
        GetNode<Button>("%HackButton").Pressed += RequestHack;
        GetParent<Control>().Resized += FitPanel;
        FitPanel();
    }

    private void FitPanel()
    {
        var maximumWidth = GetParent<Control>().Size.X * 0.38f;
        var artwork = GetNode<TextureRect>("Bounds/InspectionArtwork").Texture!;
        var content = GetNode<Container>("Bounds/LowerSafeArea/Lower");
        // Example: a 1000-wide parent gives a width of 380. A 400×600 artwork needs 570 of height,
        // and content with a minimum height of 200 needs (200 + 12) / .41 ≈ 517, so the height is
        // 570.
        var minimumHeight = Mathf.Max(maximumWidth * artwork.GetHeight() / artwork.GetWidth(), (content.GetCombinedMinimumSize().Y + 12f) / .41f);
        CustomMinimumSize = new(maximumWidth, minimumHeight);
        GetNode<TextureRect>("Bounds/InspectionArtwork").StretchMode = TextureRect.StretchModeEnum.Scale;
    }

    /// <summary>
    /// Unhooks both handlers added in _Ready so the parent's Resized no longer calls into this
    /// panel.
    /// </summary>
    public override void _ExitTree()
    {
        GetParent<Control>().Resized -= FitPanel;
        GetNode<Button>("%HackButton").Pressed -= RequestHack;
    }

    private void RequestHack()
    {
        // Ignores presses outside the tree, before any server has been shown, or while the button
        // is disabled.
        if (IsInsideTree() && _selectedId != null && !GetNode<Button>("%HackButton").Disabled)
            EmitSignal(_service ? SignalName.ServiceRequested : SignalName.HackRequested, _selectedId);
    }

    public void ShowServer(Game.Server target, int alert)
    {
        var server = target.Definition;
        var targetArtwork = GetNode<TextureRect>("%TargetArtwork");
        targetArtwork.Texture = GD.Load<Texture2D>(ServerPresentation.InspectionArtwork(target));
        targetArtwork.TooltipText = server.Description;
        targetArtwork.MouseFilter = Control.MouseFilterEnum.Pass;
        _selectedId = server.Id; _service = target.IsServiceUsable;
        // The button is enabled when the server can be attacked or its service can be used.
        GetNode<Button>("%HackButton").Disabled = !target.IsAttackable && !_service;
        GetNode<Button>("%HackButton").Text = _service ? (server.Kind == ServerKind.Store ? "ENTER STORE" : "ENTER CODE SMITH") : "HACK SERVER";
        _name.Text = string.IsNullOrEmpty(target.IdentityName) ? server.Name : target.IdentityName.ToUpperInvariant();
        GetNode<Label>("%Role").Text = target.DisplayRole.ToUpperInvariant();
        // The credit amount stays hidden for a mainframe until it is hacked.
        var reward = server.Kind == ServerKind.Mainframe && target.State != Game.ServerState.Hacked ? "Undisclosed" : $"{server.Rewards.Credits} Credits";
        var typeLabel = server.Kind switch { ServerKind.CodeSmith => "Code Smith", _ => server.Kind.ToString() };
        GetNode<Label>("%Environment").Text = "ENVIRONMENT: " + (target.Environment == ServerEnvironment.Unspecified ? "Network" : target.Environment.ToString());
        GetNode<Label>("%Environment").Modulate = ServerPresentation.EnvironmentAccent(target.Environment);
        GetNode<Label>("%Security").Text = server.Kind == ServerKind.Mainframe ? "UNDISCLOSED" : server.DifficultyLabel.ToUpperInvariant();
        GetNode<Label>("%State").Text = target.State switch { Game.ServerState.Available => server.Kind == ServerKind.Mainframe ? "MAINFRAME EXPOSED" : "ONLINE", Game.ServerState.Hacked => "CONTROLLED", _ => "LOCKED" };
        GetNode<Label>("%State").Modulate = new Color(target.State == Game.ServerState.Hacked ? "68d99b" : target.State == Game.ServerState.Locked ? "b2a397" : "45d6dd");
        GetNode<Label>("%Consequences").Visible = target.State != Game.ServerState.Hacked;
        GetNode<Label>("%Reward").Visible = target.State != Game.ServerState.Hacked;
        GetNode<Label>("%Consequences").Text = target.State == Game.ServerState.Hacked ? "" : server.Kind == ServerKind.Mainframe ? "No Alert increase" : $"Alert +{server.AlertIncrease}";
        GetNode<Label>("%Reward").Text = target.State == Game.ServerState.Hacked ? "Already collected" : reward;
        // Shows "Classified Data" when optional or loot rewards exist, except on an unhacked
        // mainframe; otherwise Store and CodeSmith servers advertise their unlock.
        GetNode<Label>("%AdditionalRewards").Text = (server.Rewards.GenerateOptional || server.Rewards.LootIds.Count > 0) && (server.Kind != ServerKind.Mainframe || target.State == Game.ServerState.Hacked) ? "Classified Data" : (server.Kind == ServerKind.Store ? "Unlock Store" : server.Kind == ServerKind.CodeSmith ? "Unlock Code Smith" : "");
        // On a hacked server this replaces the text above with only its service availability.
        if (target.State == Game.ServerState.Hacked) GetNode<Label>("%AdditionalRewards").Text = target.IsServiceUsable ? "Service available" : "";
        // An empty text hides the label.
        GetNode<Label>("%AdditionalRewards").Visible = GetNode<Label>("%AdditionalRewards").Text.Length > 0;
        // Locked servers show the reason for the current alert level, or a generic line when
        // GetLockReason returns null.
        _status.Text = target.State == Game.ServerState.Hacked ? (server.Kind == ServerKind.Mainframe ? "Mainframe breached. Complete reward review to proceed." : target.IsServiceUsable ? typeLabel + " unlocked. ENTER to use service." : "Rewards already collected.") : target.State == Game.ServerState.Locked ? SubnetRules.GetLockReason(server, alert) ?? "Target locked." : "";
        _status.Visible = _status.Text.Length > 0;
        UpdateTooltips();
        // The refit is deferred to idle time so it runs after this frame's label changes.
        Callable.From(FitPanel).CallDeferred();
    }

    private void UpdateTooltips()
    {
        // Each label's text becomes its tooltip; Pass lets the label receive hover for the tooltip
        // while still passing the event on.
        foreach (var path in new[] { "ServerName", "Role", "Status", "Consequences", "Reward" })
        { var label = GetNode<Label>("%" + path); label.TooltipText = label.Text; label.MouseFilter = MouseFilterEnum.Pass; }
    }

    /// <summary>
    /// Overrides the status line until the next ShowServer and leaves the button state unchanged.
    /// </summary>
    public void ShowStatus(string message) { _status.Text = message; _status.Visible = true; UpdateTooltips(); }
}
