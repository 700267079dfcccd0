/*
 * Runs either a Store or a Code Smith screen, depending on IsCodeSmith. On ready it takes the
 * GameSession autoload, may re-enter a pending unlocked service, wires Back and renders. Every
 * purchase, sale or Code Smith action goes through Transact. Transact runs the command via
 * ServiceTransaction, re-renders and shows any failure message, and a _busy flag keeps actions and
 * Back from overlapping. Back either shows an unlock notice, which acknowledges and checkpoints
 * before leaving, or leaves the service and loads the Subnet scene.
 */
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI.Combat;
using Godot;
using System;
using System.Linq;

namespace CyberHacker.UI.Services;

public partial class ServiceView : Control
{
    /// <summary>
    /// _busy is set during a transaction and for the whole life of the unlock dialog; _saleDialog
    /// is created on first use and reused afterwards.
    /// </summary>
    GameSession _session; VBoxContainer _body; Label _feedback, _credits; bool _busy; StandardDialog _saleDialog;
    [Export] public bool IsCodeSmith { get; set; }
    ServerKind Kind => IsCodeSmith ? ServerKind.CodeSmith : ServerKind.Store;
    public override void _Ready()
    {
        _session = GetNode<GameSession>("/root/GameSession");
        // With no active service but an unacknowledged unlock in the state, that server is entered
        // again with this view's kind, so the screen reopens on it.
        if (_session.ActiveServiceServerId == null && _session.State.NewlyUnlockedServiceId is { } recovered)
            _session.EnterService(recovered, Kind);
        _body = GetNode<VBoxContainer>("%Offers"); _feedback = GetNode<Label>("%Feedback"); _credits = GetNode<Label>("%Credits");
        GetNode<Label>("%Title").Text = IsCodeSmith ? "CODE SMITH" : "STORE";
        GetNode<Label>("%Subtitle").Text = IsCodeSmith ? "CODE SMITH" : "STORE";
        GetNode<Button>("%Back").Pressed += Back;
        Render();
    }
    public override void _ExitTree() => GetNode<Button>("%Back").Pressed -= Back;
    void Render()
    {
        // Only the store clears its offer rows here; the Code Smith layout is delegated to
        // CodeSmithFront.
        if (!IsCodeSmith) foreach (var child in _body.GetChildren(false)) { _body.RemoveChild(child); child.QueueFree(); }
        if (IsCodeSmith) _credits.Text = $"CREDITS  {_session.State.Credits:N0}     INTEGRITY  {_session.State.Integrity} / {_session.State.MaxIntegrity}";
        else GetNode<Storefront>("Storefront").DisplayCredits(_session.State.Credits);
        if (IsCodeSmith) { GetNode<CodeSmithFront>("CodeSmithFront").Render(_session, Transact); return; }
        // Only the store reaches this eligibility check, because the Code Smith branch returned
        // above.
        if (!_session.CanUseActiveService(Kind)) { if (!IsCodeSmith) GetNode<Storefront>("Storefront").ShowUnavailable(); _feedback.Text = "Service is not eligible. Enter a controlled service from Subnet."; return; }
        RenderStore();
    }
    void RenderStore() => GetNode<Storefront>("Storefront").Render(_session, offer => Transact(id => _session.State.PurchaseLoot(id, offer, _session.Content)), ConfirmSale);
    void ConfirmSale(string lootId, int quantity)
    {
        // Destructive commerce cannot race a dialog left behind by
        // another interaction or proceed if service eligibility changed
        // while the confirmation was being prepared.
        if (_busy || _saleDialog?.Visible == true || !_session.CanUseActiveService(ServerKind.Store)) return;
        _saleDialog ??= new StandardDialog { Name = "ConfirmSale" };
        if (_saleDialog.GetParent() == null) AddChild(_saleDialog);
        var item = _session.Content.Loot[lootId];
        // The sale price is half the item price with integer division, so a price of 75 shows 37
        // Credits. Confirming runs the sale through Transact.
        _saleDialog.Present(DialogVariant.Confirmation, "SELL LOOT", $"Sell one {item.Name} for {item.Price / 2:N0} Credits?", "Equipped copies remain protected.", "SELL ONE", "CANCEL", () => { Transact(id => _session.State.SellLoot(id, lootId, quantity, _session.Content)); return true; });
    }
    void Transact(Func<string, ServiceResult> command)
    {
        // A request is ignored while another is running, while a Code Smith modal is open, or
        // after the node has left the tree.
        if (_busy || (IsCodeSmith && GetNode<CodeSmithFront>("CodeSmithFront").ModalOpen) || !IsInsideTree()) return;
        _busy = true;
        try
        {
            var result = _session.ServiceTransaction(Kind, command);
            // Render runs before the feedback is set; a success clears any previous error message.
            Render();
            _feedback.Text = result.Success ? "" : result.Message;
        }
        finally { _busy = false; }
    }
    void Back()
    {
        if (!IsInsideTree() || _busy || _saleDialog?.Visible == true
            || (IsCodeSmith && GetNode<CodeSmithFront>("CodeSmithFront").ModalOpen)) return;
        // The unlock notice appears only when the active server is the newly unlocked one and is
        // still usable; in every other case Back leaves at once.
        if (_session.State.NewlyUnlockedServiceId == _session.ActiveServiceServerId && _session.ActiveServiceServerId is { } unlocked && _session.CanUseActiveService(Kind))
        { ShowUnlockExplanation(unlocked); return; }
        ExitService();
    }
    void ShowUnlockExplanation(string serverId)
    {
        // _busy and the disabled Back button are left set here because the success path changes
        // the scene; if the callback returns false they stay set.
        _busy = true;
        var dialog = new StandardDialog { Name = "ServiceUnlocked" };
        AddChild(dialog);
        var name = _session.State.Servers.Single(s => s.Id == serverId).IdentityName;
        GetNode<Button>("%Back").Disabled = true;
        dialog.Present(DialogVariant.Information, "SERVICE UNLOCKED", $"{name} is now under your control.", $"You can return to this {(IsCodeSmith ? "Code Smith" : "Store")} from the Subnet.", "CONTINUE", null, () =>
        {
            // Returning false keeps the dialog open. The acknowledgement is applied before
            // Checkpoint, so a failed checkpoint leaves it recorded in memory.
            if (_session.SaveBlocked) return false;
            _session.State.AcknowledgeServiceUnlock(serverId);
            if (!_session.Checkpoint()) return false;
            ExitService();
            return true;
        });
    }
    void ExitService()
    {
        _session.LeaveService();
        // LeaveService has already run when the scene change fails, so only the message reports
        // the failure.
        if (GetTree().ChangeSceneToFile("res://Scenes/Subnet/Subnet.tscn") != Error.Ok) _feedback.Text = "Unable to return to Subnet. Try BACK again.";
    }
}
