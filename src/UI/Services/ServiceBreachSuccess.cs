/*
 * Builds a centered success panel shown after a service server is breached. It displays the
 * server's artwork, its identity name in upper case, the service kind, the credits awarded and an
 * enter button. A Store server is labeled STORE and every other kind CODE SMITH. The same kind
 * text is reused in the button caption. EnterButton is publicly readable, so other code can reach
 * the button after Configure has run.
 */
using Godot;

namespace CyberHacker.UI.Services;

public partial class ServiceBreachSuccess : CenterContainer
{
    public Button EnterButton{get;private set;}=null!;
    public static StyleBox Frame() => SharedArtwork.Padding(56,48);
    public void Configure(CyberHacker.Game.Server server,int awardedCredits,System.Action enter,int stolenCredits=0)
    {SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);var success=new PanelContainer{Name="SuccessPanel",CustomMinimumSize=new Vector2(540,0)};
        success.AddThemeStyleboxOverride("panel",Frame());AddChild(success);BreachArtwork.Apply(success);var stack=new VBoxContainer();
        stack.AddThemeConstantOverride("separation",14);success.AddChild(stack);AddText(stack,"Heading","BREACH SUCCESSFUL",26);
        stack.AddChild(new TextureRect{Texture=GD.Load<Texture2D>(CyberHacker.Subnet.ServerPresentation.NodeArtwork(server)),CustomMinimumSize=new Vector2(0,96),ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,TextureFilter=CanvasItem.TextureFilterEnum.LinearWithMipmaps,MouseFilter=MouseFilterEnum.Ignore});
        AddText(stack,"Identity",server.IdentityName.ToUpperInvariant(),24);
        string kind=server.Definition.Kind==CyberHacker.Data.ServerKind.Store?"STORE":"CODE SMITH";AddText(stack,"ServiceState",$"{kind} — CONTROLLED",18);
        var creditAward=new HBoxContainer{Alignment=BoxContainer.AlignmentMode.Center};stack.AddChild(creditAward);
        creditAward.AddChild(new TextureRect{Texture=CyberHacker.UI.Combat.CombatArtwork.Load("Combat/Icons/credits"),CustomMinimumSize=new Vector2(28,28),ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,MouseFilter=MouseFilterEnum.Ignore});
        // The stolen amount is appended only when it is positive. For example, 120 awarded with 30
        // stolen reads "120 + 30 CREDITS", while 120 awarded with 0 stolen reads "120 CREDITS".
        AddText(creditAward,"AwardedCredits",$"{awardedCredits}{(stolenCredits>0?$" + {stolenCredits}":"")} CREDITS",23);
        AddText(stack,"Unlocked","SERVICE UNLOCKED",16);
        EnterButton=new SharedButton{Name="EnterService",Text="ENTER "+kind,Kind=SharedButtonKind.Success};stack.AddChild(EnterButton);
        // The enter callback runs only while this node is in the scene tree and the button is
        // enabled, so a press after removal or disabling does nothing. Focus is taken right away
        // so the button can be activated without pointing at it first.
        EnterButton.Pressed+=()=>{if(IsInsideTree()&&!EnterButton.Disabled)enter();};EnterButton.GrabFocus();}
    /// <summary>
    /// Each label is centered and given a node name. Inside the horizontal credit row, labels
    /// shrink to their content and do not wrap, which keeps the icon and the amount on one line.
    /// </summary>
    private static void AddText(Node parent,string name,string text,int size){var label=ServiceOfferView.Text(text,size);label.Name=name;label.HorizontalAlignment=HorizontalAlignment.Center;parent.AddChild(label);
        if(parent is HBoxContainer){label.SizeFlagsHorizontal=Control.SizeFlags.ShrinkCenter;label.AutowrapMode=TextServer.AutowrapMode.Off;}}
}
