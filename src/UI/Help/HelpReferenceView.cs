/*
 * Builds a two-pane help reference screen: the left pane scrolls through a topic's sections, and
 * the right pane shows details for whichever tile is picked. Sections with no illustration become
 * plain heading and paragraph text. Runs of illustrated sections become tiles in two-column grids,
 * each tied to a program, an adversary or a loot entry from the battle content. Each tile holds a
 * closure that rebuilds the detail pane when it is pressed. The shared _selected field tracks the
 * highlighted tile, and SelectionChanged fires after each rebuild.
 */
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.UI.Combat;
using CyberHacker.UI.Loadout;
using Godot;
using System;
using System.Linq;
namespace CyberHacker.UI.Help;

public partial class HelpReferenceView : HBoxContainer
{
    /// <summary>
    /// _details is the detail column that each selection clears and refills; _selected is the tile
    /// that is currently highlighted.
    /// </summary>
    VBoxContainer _details = null!; CollectionItemView? _selected;
    public ScrollContainer CollectionScroll { get; private set; } = null!;
    public event Action? SelectionChanged;
    public void Display(HelpTopic topic, BattleContent content)
    {
        Name = "Reference"; SizeFlagsVertical = SizeFlags.ExpandFill; AddThemeConstantOverride("separation", 12);
        // With a stretch ratio of 1.65 against the detail panel's default of 1, the list takes
        // about 62% of the spare width (1.65 / 2.65). The detail panel never drops below its
        // 390-pixel minimum.
        var panel = HelpVisuals.Panel("content_panel", 20); panel.SizeFlagsHorizontal = SizeFlags.ExpandFill; panel.SizeFlagsStretchRatio = 1.65f; AddChild(panel);
        CollectionScroll = new ScrollContainer { Name = "ReferenceScroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill }; panel.AddChild(CollectionScroll);
        var sections = HelpVisuals.Column(10); CollectionScroll.AddChild(sections);
        // Only the programs_loot_reference topic gets the wider 32 padding on its detail panel;
        // every other topic uses 20.
        var detailPanel = HelpVisuals.Panel("content_panel", topic.Id == "programs_loot_reference" ? 32 : 20); detailPanel.CustomMinimumSize = new Vector2(390, 0); detailPanel.SizeFlagsHorizontal = SizeFlags.ExpandFill; AddChild(detailPanel);
        var detailScroll = new ScrollContainer { Name = "ReferenceDetailsScroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill }; detailPanel.AddChild(detailScroll);
        _details = HelpVisuals.Column(10); _details.Name = "ReferenceDetails"; detailScroll.AddChild(_details);
        // Setting grid back to null at each text section means the tiles after that text start a
        // new grid under it, so headings separate the groups of tiles.
        GridContainer? grid = null;
        foreach (var section in topic.Sections)
        {
            if (section.Illustration is null) { grid = null; if (section.Heading.Length > 0) sections.AddChild(HelpVisuals.Text(section.Heading, 18, true)); foreach (var p in section.Paragraphs) sections.AddChild(HelpVisuals.Text(p, 14, true)); continue; }
            if (grid is null)
            {
                grid = new GridContainer
                {
                    Name="ReferenceGrid",
                    Columns = 2,
                    SizeFlagsHorizontal = SizeFlags.ExpandFill
                };
                grid.AddThemeConstantOverride("h_separation", 8);
                grid.AddThemeConstantOverride("v_separation", 8);
                sections.AddChild(grid);
            }
            // Adversaries are only looked up for the hostile_database topic, matched by section
            // heading. First throws if no adversary has that name.
            var adversary = topic.Id is "hostile_database" ? content.Adversaries.Values.First(a => a.Name == section.Heading) : null;
            var program = section.Program;
            // Loot is the fallback when a section has neither a program nor an adversary; First
            // throws if no loot name matches. Programs above level 1 get a star in their title.
            var loot = program is null && adversary is null ? content.Loot.Values.First(l => l.Name == section.Heading) : null; var tile=new CollectionItemView(); grid.AddChild(tile); var title=section.Heading+(program?.Level>1?" ★":"");
            // The subtitle is the adversary type, a program summary with "POWER: ALL" shown as
            // "POWER: X", or the loot rarity and duration. Quantity is passed as 0, and the next
            // line leaves the quantity label visible only for loot tiles.
            tile.Configure(adversary?.Id ?? program?.Id ?? loot!.Id,title,0,program?.Rarity ?? loot?.Rarity ?? Rarity.Common,adversary?.Type.ToString()??(program is not null?ProgramText.Summary(program, true).Replace("POWER: ALL","POWER: X"):$"{loot!.Rarity} · {PlayerText.Duration(loot.Duration)}"),program is not null?CombatArtwork.Program(program):GD.Load<Texture2D>(section.Illustration),false,program?.PowerCost,program?.AllPowerMultiplier.HasValue==true,program is not null);
            ((Label)tile.FindChild("Quantity",true,false)!).Visible=program is null&&adversary is null;
            // This closure captures this section's tile, title and content. It runs when the tile
            // is pressed, and once directly for the first tile.
            Action select=()=>{_selected?.SetSelected(false);_selected=tile;tile.SetSelected(true);
                foreach(Node child in _details.GetChildren(false))
                {
                    // The child is detached before QueueFree so that the rebuilt column lays out
                    // without the old nodes. QueueFree alone would leave them in place until the
                    // end of the frame.
                    _details.RemoveChild(child);
                    child.QueueFree();
                }
                var picture=HelpVisuals.Picture(section.Illustration,new(0,132));
                if(program!=null) picture.Texture=CombatArtwork.Program(program);
                _details.AddChild(picture);
                _details.AddChild(HelpVisuals.Text(title,23,true));
                if(program!=null)
                {
                    var stats=new HBoxContainer();
                    stats.AddThemeConstantOverride("separation", 12);
                    _details.AddChild(stats);
                    var info=new VBoxContainer();
                    info.AddThemeConstantOverride("separation", 4);
                    info.SizeFlagsHorizontal=SizeFlags.ExpandFill;
                    stats.AddChild(info);
                    var level=HelpVisuals.Text($"{program.Rarity} · LEVEL {program.Level}",16,true);
                    level.Modulate=new Color("91b5bf");
                    info.AddChild(level);
                    var cost=new VBoxContainer{CustomMinimumSize=new Vector2(62, 54)};
                    stats.AddChild(cost);
                    var costLabel=HelpVisuals.Text("POWER",13,true);
                    costLabel.Modulate=new Color("91b5bf");
                    cost.AddChild(costLabel);
                    cost.AddChild(new PowerBadge(program.PowerCost,program.AllPowerMultiplier.HasValue,true));
                    var target=HelpVisuals.Text("Target: "+PlayerText.Target(program.Targets),16,true);
                    target.Modulate=new Color("91b5bf");
                    info.AddChild(target);
                }
                // For programs, the first paragraph is skipped because the stats row above covers
                // it. Distinct drops repeated paragraphs, so the same text never appears twice.
                foreach(string p in program!=null ? section.Paragraphs.Skip(1).Distinct() : section.Paragraphs.Distinct())
                {
                    if(program!=null)
                    {   var keywords=new ProgramKeywordDescription();
                        _details.AddChild(keywords);
                        keywords.Display(p.Replace("POWER: ALL","POWER: X"));
                    }
                    else _details.AddChild(HelpVisuals.Text(p,16,true));
                }
                // Each new selection starts the detail view at the top.
                detailScroll.ScrollVertical=0;
                SelectionChanged?.Invoke();
            };
            tile.Pressed+=select;
            // The first illustrated section is selected automatically only while no tile has been
            // selected yet.
            if(_selected is null) select();
        }
    }}
