/*
 * Lets the player edit a draft copy of the loot loadout, then either save it or use it to start a
 * hack on a server. _Ready builds the whole dialog in code on a fixed 1200x746 surface, and Fit
 * scales that surface to the control. Present copies the session's loadout into _draft and shows
 * the dialog. Selecting, equipping and unequipping change only _draft and then call Render, which
 * rebuilds slots, inventory buttons and details from _draft and session state. Confirm writes the
 * draft into game state and checkpoints before calling the caller's callback, and Close runs the
 * closed callback and restores earlier focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI.Combat;
using CyberHacker.UI.Services;
using Godot;

namespace CyberHacker.UI.Loadout;
public partial class LootLoadoutDialog : Control
{
    private GameSession? _session;
    /// <summary>
    /// _selectedSlot is -1 when the selection came from the inventory rather than an equipped slot.
    /// _handling blocks Confirm from re-entering while its callback runs.
    /// </summary>
    private Control? _surface; private Label? _title, _message; private TextureRect? _detailArt; private string? _selectedItem, _serverId; private System.Func<string,bool>? _confirm; private System.Action? _closed; private int _selectedSlot=-1; private Control? _previousFocus; private bool _handling;
    public Button? PrimaryAction { get; private set; }
    public Button? CancelAction { get; private set; }
    public Button EquipAction { get; private set; }=null!; public Button UnequipAction { get; private set; }=null!; public Button MoveLeftAction { get; private set; }=null!; public Button MoveRightAction { get; private set; }=null!;
    public GridContainer Inventory { get; private set; }=null!; public Label Details { get; private set; }=null!; public LootSlotView[] Slots { get; private set; } = [];
    /// <summary>
    /// Each entry is one loadout slot, and null marks an empty slot. Callers get a read-only
    /// wrapper, so only this dialog can edit the draft.
    /// </summary>
    private string?[] _draft = new string?[GameState.LootSlotCount]; public IReadOnlyList<string?> Draft => Array.AsReadOnly(_draft);
    public override void _Ready()
    {
        // The Stop mouse filter on the root and on the shade keeps clicks from reaching controls
        // behind the modal.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); MouseFilter=MouseFilterEnum.Stop;
        var shade=new ColorRect{Color=new(.001f,.006f,.012f,.90f),MouseFilter=MouseFilterEnum.Stop}; AddChild(shade); shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_surface=new Control{Name="LoadoutFrame"});
        var frame=new TextureRect{Texture=GD.Load<Texture2D>("res://Assets/Images/loadout/loadout_frame.png"),ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.Scale,MouseFilter=MouseFilterEnum.Ignore}; _surface.AddChild(frame); frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _title=LabelAt("Title",new(350,24),new(500,28),22); _title.HorizontalAlignment=HorizontalAlignment.Center;
        LabelAt("EquippedTitle",new(60,93),new(1080,28),16).Text="CURRENT LOADOUT";
        var row=new HBoxContainer{Name="EquippedSlots",Position=new(70,134),Size=new(1060,136)};row.AddThemeConstantOverride("separation",18);_surface.AddChild(row);
        // SelectSlot receives an int from each slot's Selected event and uses it as the index into
        // _draft.
        Slots=[.. Enumerable.Range(0,GameState.LootSlotCount).Select(slot=>{var v=GD.Load<PackedScene>("res://Scenes/Loadout/LootSlot.tscn").Instantiate<LootSlotView>();row.AddChild(v);v.CustomMinimumSize=new(160,136);v.Selected+=SelectSlot;return v;})];
        _detailArt=new TextureRect{Name="SelectedArtwork",Position=new(85,321),Size=new(130,87),ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,MouseFilter=MouseFilterEnum.Ignore}; _surface.AddChild(_detailArt);
        var detailScroll=new ScrollContainer{Name="DetailScroll",Position=new(78,412),Size=new(177,180),HorizontalScrollMode=ScrollContainer.ScrollMode.Disabled};
        _surface.AddChild(detailScroll);Details=new Label{Name="Details",CustomMinimumSize=new(163,0),SizeFlagsHorizontal=SizeFlags.ExpandFill,AutowrapMode=TextServer.AutowrapMode.WordSmart};Details.AddThemeFontSizeOverride("font_size",15);detailScroll.AddChild(Details);
        LabelAt("InventoryTitle",new(302,312),new(800,28),16).Text="YOUR INVENTORY";
        var scroll=new ScrollContainer{Name="InventoryScroll",Position=new(303,353),Size=new(820,223),HorizontalScrollMode=ScrollContainer.ScrollMode.Disabled};
        _surface.AddChild(scroll);Inventory=new GridContainer{Name="Inventory",Columns=4,SizeFlagsHorizontal=SizeFlags.ExpandFill};Inventory.AddThemeConstantOverride("h_separation",12);Inventory.AddThemeConstantOverride("v_separation",8);scroll.AddChild(Inventory);
        // Equip and Unequip share one position, and Render makes only one of them visible, based
        // on _selectedSlot.
        EquipAction=ActionAt("Equip","EQUIP",new(82,608),165,EquipSelected);
        UnequipAction=ActionAt("Unequip","UNEQUIP",new(82,608),165,UnequipSelected);
        _message=LabelAt("Message",new(305,643),new(820,25),14);CancelAction=ActionAt("Cancel","CANCEL",new(692,672),185,Close);PrimaryAction=ActionAt("Confirm","START HACK",new(896,672),225,Confirm);
        // The cast holds because ActionAt always creates a SharedButton.
        foreach(SharedButton b in new[]{CancelAction,PrimaryAction}){b.Compact=false;b.Size=new(b.Size.X,56);b.AddThemeFontSizeOverride("font_size",18);}
        ((SharedButton)CancelAction).SetKind(SharedButtonKind.Destructive);((SharedButton)PrimaryAction).SetKind(SharedButtonKind.Success);
        ActionAt("Programs","PROGRAMS / COLLECTION",new(305,680),260,OpenCollection).TooltipText="Manage owned Programs and inspect or drop inventory Loot.";
        // The dialog starts hidden. The focus-change handler is removed again in _ExitTree.
        Resized+=Fit;GetViewport().GuiFocusChanged+=TrapFocus;Hide();Fit();
    }
    private Label LabelAt(string name,Vector2 position,Vector2 size,int font)
    {
        var label=new Label{Name=name,Position=position,Size=size,MouseFilter=MouseFilterEnum.Ignore};label.AddThemeFontSizeOverride("font_size",font);_surface!.AddChild(label);return label;
    }
    private Button ActionAt(string name,string text,Vector2 position,float width,System.Action pressed)
    {
        var button=new SharedButton{Name=name,Text=text,Position=position,Size=new(width,42),Compact=true};_surface!.AddChild(button);button.Pressed+=pressed;return button;
    }
    private void Fit()
    {
        // Worked example: a 1632x770 control gives min(1600/1200, 746/746) = 1. The surface is
        // then placed at ((1632-1200)/2, (770-746)/2) = (216, 12). Scale never drops below 0.1.
        if(_surface is null)return;float scale=Mathf.Min((Size.X-32)/1200,(Size.Y-24)/746);_surface.Size=new(1200,746);_surface.Scale=Vector2.One*Mathf.Max(.1f,scale);_surface.Position=(Size-_surface.Size*_surface.Scale)/2;
    }
    public void Present(GameSession session,string? serverId,System.Func<string,bool> confirm,System.Action closed)
    {
        // The call is ignored if the dialog is already open or the session refuses. The draft is a
        // copy, so cancelling discards edits. A null serverId means plain loadout editing, which
        // changes the title and button text and shows Programs.
        if(Visible||!session.CanOpenLoadout)return;_session=session;_serverId=serverId;_confirm=confirm;_closed=closed;_draft=[.. session.State.LootLoadout];_selectedSlot=0;_selectedItem=_draft[0];_previousFocus=GetViewport().GuiGetFocusOwner();_title!.Text=serverId==null?"LOOT LOADOUT":"PREPARE LOADOUT";PrimaryAction!.Text=serverId==null?"SAVE / CLOSE":"START HACK";_surface!.GetNode<Button>("Programs").Visible=serverId==null;_message!.Text="";MoveToFront();Show();Fit();Render();CancelAction!.GrabFocus();
    }
    /// <summary>
    /// Spare copies of an item: the owned count minus the copies in the draft. For example, 3 owned
    /// with 1 drafted leaves 2.
    /// </summary>
    private int Available(string id)=>_session!.State.OwnedLootIds.Count(owned=>owned==id)-_draft.Count(equipped=>equipped==id);
    public void SelectInventory(string id){_selectedSlot=-1;_selectedItem=id;_message!.Text="";Render();}
    public void SelectSlot(int slot){_selectedSlot=slot;_selectedItem=_draft[slot];_message!.Text="";Render();}
    public void EquipSelected()
    {
        // Equipping works only from an inventory selection with a spare copy and a known content
        // entry. Always-duration loot may appear only once in the draft.
        if(_selectedSlot>=0||_selectedItem==null||Available(_selectedItem)<1||!_session!.Content.Loot.TryGetValue(_selectedItem,out var loot)||(loot.Duration==LootDuration.Always&&_draft.Contains(_selectedItem)))return;
        // The item fills the first empty slot, and that slot becomes selected, so Unequip shows
        // next.
        int empty=Array.IndexOf(_draft,null);if(empty<0)return;_draft[empty]=_selectedItem;_selectedSlot=empty;Render();
    }
    /// <summary>
    /// _selectedItem is kept, so the details still show the item and Equip reappears for it.
    /// </summary>
    public void UnequipSelected(){if(_selectedSlot<0||_draft[_selectedSlot]==null)return;_draft[_selectedSlot]=null;_selectedSlot=-1;Render();}
    private void Render()
    {
        for(int i=0;i<Slots.Length;i++){var id=_draft[i];Slots[i].Configure(i,id==null?null:_session!.Content.Loot[id],false,true);Slots[i].SetSelected(i==_selectedSlot);}
        // Children are removed before QueueFree because deletion is deferred. Without the removal,
        // old buttons would stay in the grid alongside the new ones.
        foreach(var child in Inventory.GetChildren(false)){Inventory.RemoveChild(child);child.QueueFree();}
        // Loot that grants a Program is left out. Grouping by id turns duplicate owned copies into
        // one button.
        foreach(var group in _session!.State.OwnedLootIds.Where(id=>_session.Content.Loot[id].Benefits?.Program==null).GroupBy(id=>id)){
            // A top content margin of 62 pushes the label below the artwork, which sits at y 6
            // with height 54. A count suffix appears only when more than one copy is spare.
            var loot=_session.Content.Loot[group.Key];int available=Available(loot.Id);if(available<1)continue;var b=new Button{Name="Inventory_"+loot.Id,Text=loot.Name+(available>1?" ("+available+")":""),CustomMinimumSize=new(190,92),ClipText=true,TextOverrunBehavior=TextServer.OverrunBehavior.TrimEllipsis,Alignment=HorizontalAlignment.Center};b.AddThemeFontSizeOverride("font_size",12);b.AddThemeStyleboxOverride("normal",new StyleBoxFlat{BgColor=new("0b2631"),ContentMarginTop=62,ContentMarginBottom=8});foreach(string state in new[]{"hover","pressed","focus"})b.AddThemeStyleboxOverride(state,new StyleBoxFlat{BgColor=new("16424e"),ContentMarginTop=62,ContentMarginBottom=8});Inventory.AddChild(b);var art=new TextureRect{Name="Artwork",Texture=CombatArtwork.Definition("Loot",loot.Id),ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,MouseFilter=MouseFilterEnum.Ignore,Position=new(55,6),Size=new(80,54)};
            CombatArtwork.ApplyArtworkFilter(art);b.AddChild(art);b.Pressed+=()=>SelectInventory(loot.Id);}
        var selected=_selectedItem==null?null:_session.Content.Loot[_selectedItem];_detailArt!.Texture=selected==null?null:CombatArtwork.Definition("Loot",selected.Id);CombatArtwork.ApplyArtworkFilter(_detailArt);Details.Text=selected==null?"Select Loot to inspect.":$"{selected.Name}\n{selected.Rarity.ToString().ToUpperInvariant()}\nOWNED: {_session.State.OwnedLootIds.Count(id=>id==selected.Id)}\nEQUIPPED: {_draft.Count(id=>id==selected.Id)}\n\n{ServiceItemText.LootEffects(selected)}\n\n{selected.Description}";
        EquipAction.Visible=_selectedSlot<0&&selected!=null;UnequipAction.Visible=_selectedSlot>=0&&selected!=null;
        // These checks repeat EquipSelected's guards, so a disabled button matches a press that
        // would do nothing.
        EquipAction.Disabled=selected==null||!_draft.Contains(null)||Available(selected.Id)<1||(selected.Duration==LootDuration.Always&&_draft.Contains(selected.Id));
        UnequipAction.Disabled=_selectedSlot<0||selected==null;
    }
    private void Confirm()
    {
        // _handling stays set until the finally block, so a second press during the callback
        // returns at once.
        if(!Visible||_handling||_session is not{}session||!session.CanOpenLoadout)return;_handling=true;try{
            // Before saving, the server is checked again, because it may have stopped being
            // attackable while the dialog was open.
            if(_serverId!=null&&!session.State.Servers.Any(s=>s.Id==_serverId&&s.IsAttackable)){_message!.Text="The original server is no longer attackable.";return;}
            // The draft reaches game state only if TrySetLootLoadout accepts it. Otherwise its
            // message is shown and the dialog stays open.
            var result=session.State.TrySetLootLoadout(_draft,session.Content);if(!result.Success){_message!.Text=result.Message;return;}
            // A failed checkpoint keeps the dialog open, and the confirm callback is not called.
            if(!session.Checkpoint()){_message!.Text="Retry the checkpoint before continuing.";return;}
            // If the callback returns false, the dialog stays open. With no callback it closes.
            // Exceptions are shown as the message.
            if(_confirm?.Invoke(_serverId!)??true)Close();}catch(Exception e){_message!.Text=e.Message;}finally{_handling=false;}
    }
    public void Close()
    {
        // Hiding first makes any nested Close return early. Clearing the callbacks before invoking
        // closed stops it from running twice. Focus is restored only if the earlier control still
        // exists in the tree.
        if(!Visible)return;Hide();var closed=_closed;_closed=null;_confirm=null;closed?.Invoke();if(GodotObject.IsInstanceValid(_previousFocus)&&_previousFocus!.IsInsideTree())_previousFocus.GrabFocus();
    }
    private void OpenCollection()
    {
        // The collection scene is reachable only during plain editing, not while preparing a hack.
        if(_serverId!=null||!_session!.CanOpenLoadout)return;if(GetTree().ChangeSceneToFile("res://Scenes/Loadout/PlayerLoadout.tscn")!=Error.Ok)_message!.Text="Unable to open collection.";
    }
    /// <summary>
    /// If focus moves outside the dialog to a control on the same or a lower canvas layer, it is
    /// pulled back to Cancel. Higher layers, such as popups, keep focus.
    /// </summary>
    private void TrapFocus(Control? focused){if(Visible&&!IsAncestorOf(focused)&&(focused?.GetCanvasLayerNode()?.Layer??0)<=(GetCanvasLayerNode()?.Layer??0))CancelAction!.GrabFocus();}
    /// <summary>
    /// ui_cancel closes the dialog and marks the event handled, so it does not reach other nodes.
    /// </summary>
    public override void _Input(InputEvent input){if(Visible&&input.IsActionPressed("ui_cancel")){Close();GetViewport().SetInputAsHandled();}}
    public override void _ExitTree(){Resized-=Fit;GetViewport().GuiFocusChanged-=TrapFocus;}
}
