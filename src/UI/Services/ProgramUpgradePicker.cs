/*
 * Builds a full-screen upgrade menu that lists each distinct owned program once, showing its copy
 * count, current level, next-level preview and price. Configure creates an InspectionOverlay in
 * selection mode, fills it with one row per program id and then opens it. Pressing a row's button
 * disables that button and passes the program id and its displayed level to the caller's upgrade
 * callback. Closing the overlay invokes close. The picker never changes credits or levels itself.
 */
using System;
using System.Linq;
using Godot;
using CyberHacker.Game;
using CyberHacker.UI.Combat;

namespace CyberHacker.UI.Services;

public partial class ProgramUpgradePicker : Control
{
    private InspectionOverlay _overlay=null!;
    public void Configure(GameSession session,Action<string,int> upgrade,Action close)
    {Name="UpgradePrograms";SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);_overlay=new(){Name="UpgradeOverlay",SelectionMode=true};AddChild(_overlay);_overlay.Closed+=close;_overlay.SetCloseText("BACK");
        _overlay.Text("CODE SMITH / RUN UPGRADES",26);_overlay.Text($"{session.State.Credits:N0} CREDITS • FINITE {ServicePricing.PlaytestUpgradePrice(1)} / {ServicePricing.PlaytestUpgradePrice(2)} • all copies share their level",15);
        // GroupBy collapses duplicate ids, so three copies of one program give a single row titled
        // "×3". The key is resolved once to get the level that all copies share.
        foreach(var group in session.State.OwnedProgramIds.GroupBy(id=>id))
        {var resolved=session.ResolveProgram(group.Key);var d=resolved.Definition;var row=new HBoxContainer();row.AddThemeConstantOverride("separation",16);_overlay.Content.AddChild(row);
            var thumb=new TextureRect{TextureFilter=CanvasItem.TextureFilterEnum.LinearWithMipmaps,Texture=CombatArtwork.Program(d),CustomMinimumSize=new Vector2(72,72),ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered};row.AddChild(thumb);
            var text=new VBoxContainer{SizeFlagsHorizontal=Control.SizeFlags.ExpandFill};row.AddChild(text);
            var title=new Label{Text=$"{d.Name} ×{group.Count()} / LEVEL {Roman(resolved.Level)}",AutowrapMode=TextServer.AutowrapMode.WordSmart};title.AddThemeFontSizeOverride("font_size",18);text.AddChild(title);
            var hasNext=d.HasNextLevel(resolved.Level);
            string status=hasNext?$"{Roman(resolved.Level)} → {Roman(resolved.Level+1)}: {ProgramText.Summary(d.AtLevel(resolved.Level+1),true)}":d.IsScalable?"TECHNICAL CAP 99 — NOT GAMEPLAY MAX":d.Upgrades.Count>0?"MAX LEVEL":"LEVEL I ONLY / NO AUTHORED UPGRADES";
            if(d.IsScalable&&hasNext)status=$"Unlimited upgrades. / {ServicePricing.PlaytestUpgradePrice(d,resolved.Level)} CR PER LEVEL\n"+status;
            var detail=new Label{Text=$"{ProgramText.Summary(d,true)}\n{status}",AutowrapMode=TextServer.AutowrapMode.WordSmart};detail.AddThemeFontSizeOverride("font_size",14);text.AddChild(detail);
            // Rows without a next level get no button. Credits equal to the price leave the button
            // enabled, and only fewer credits disable it.
            if(!hasNext)continue;int price=ServicePricing.PlaytestUpgradePrice(d,resolved.Level);var buy=new SharedButton{Name="Upgrade_"+group.Key,Text=$"UPGRADE / {price} CR",Compact=true,Disabled=session.State.Credits<price};
            // The id and level are copied into locals so that each handler keeps its own row's
            // values. Disabling the button before calling upgrade stops a second press from
            // requesting the same level again.
            row.AddChild(buy);if(buy.Disabled)buy.TooltipText="Insufficient Credits.";string id=group.Key;int level=resolved.Level;buy.Pressed+=()=>{buy.Disabled=true;upgrade(id,level);};}
        _overlay.Open();}
    /// <summary>
    /// Only levels 1 to 3 become numerals; level 4 displays as "4".
    /// </summary>
    private static string Roman(int level)=>level switch{1=>"I",2=>"II",3=>"III",_=>level.ToString()};
}
