/*
 * Builds a two-level help screen: a landing grid of topic tiles grouped by category, and an
 * article pane that takes its place when a tile is chosen. _Ready builds every control once and
 * wires tile presses to ShowTopic. ShowTopic and ShowLanding swap which pane is visible, retitle
 * the header and rebuild the keyboard focus ring through ConfigureFocus. GoBack and the cancel key
 * move from an article to the landing, and from the landing to the main menu. Previous and Next
 * step through the available topics only, and _lastTopic records which tile regains focus on
 * return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using CyberHacker.Game;
namespace CyberHacker.UI.Help;
public partial class HelpView : Control
{
 private GridContainer _landing;
 private Label _title, _subtitle;
 private TextureRect _icon;
 /// <summary>
 /// Keyed by topic id, so Dictionary.Add in CreateTopic throws if two topics share an id.
 /// </summary>
 public Dictionary<string,Button> TopicButtons { get; } = new();
 public HelpArticle Article{get;private set;}
 public SharedButton Back{get;private set;}
 public SharedButton Previous{get;private set;}
 public SharedButton Next{get;private set;}
 public string CurrentTopicId{get;private set;}
 /// <summary>
 /// Must name an existing topic, because ShowLanding indexes TopicButtons with it before any topic
 /// has been opened.
 /// </summary>
 private string _lastTopic="your_run";
 public override void _Ready(){
  var bg=HelpVisuals.Picture("res://Assets/Images/Help/background.png",Vector2.Zero);bg.StretchMode=TextureRect.StretchModeEnum.KeepAspectCovered;AddChild(bg);bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
  var margin=new MarginContainer();AddChild(margin);margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
  foreach(var side in new[]{"left","right","top","bottom"})margin.AddThemeConstantOverride("margin_"+side,18);
  var page=HelpVisuals.Column(10);margin.AddChild(page);
  var header=HelpVisuals.Panel("header",20);header.CustomMinimumSize=new(0,94);page.AddChild(header);
  var titleRow=new HBoxContainer();titleRow.AddThemeConstantOverride("separation",16);header.AddChild(titleRow);
  // The header starts with the first topic's icon, so HelpContent.Topics must not be empty.
  _icon=HelpVisuals.Picture(HelpContent.Topics[0].IconPath,new(52,48));titleRow.AddChild(_icon);
  var headings=HelpVisuals.Column(2);titleRow.AddChild(headings);
  _title=HelpVisuals.Text("HOW TO PLAY",28,true);headings.AddChild(_title);
  _subtitle=HelpVisuals.Text("SYSTEM MANUAL / GETTING STARTED",14,true);headings.AddChild(_subtitle);
  _landing=new GridContainer{Name="Categories",Columns=2,SizeFlagsVertical=SizeFlags.ExpandFill};_landing.AddThemeConstantOverride("h_separation",14);_landing.AddThemeConstantOverride("v_separation",10);page.AddChild(_landing);
  // GroupBy keeps categories in order of first appearance and keeps the content order of topics
  // inside each group.
  foreach(var group in HelpContent.Topics.GroupBy(t=>t.Category)){
   bool reference=group.Key=="REFERENCE";
   PanelContainer panel=HelpVisuals.Panel("category_panel",24);panel.Name=group.Key.Replace(" ","");panel.SizeFlagsHorizontal=SizeFlags.ExpandFill;panel.SizeFlagsVertical=SizeFlags.ExpandFill;_landing.AddChild(panel);
   var inner=HelpVisuals.Column(10);panel.AddChild(inner);
   var categoryTitle=HelpVisuals.Text(group.Key,18,true);categoryTitle.Modulate=HelpVisuals.Cyan;inner.AddChild(categoryTitle);
   // Reference tiles sit two per row, so adding one before dividing rounds up. For example, 5
   // topics give (5+1)/2 = 3 rows and 4 give 5/2 = 2 rows. Other categories use one row per topic.
   int cellRows=(group.Count()+(reference?1:0))/(reference?2:1);
   // Reserves 50 per row plus a 10 gap between rows, so 3 rows need 3*50 + 2*10 = 170.
   var tiles=new MarginContainer{Name="TopicInset",CustomMinimumSize=new(0,cellRows*50+(cellRows-1)*10),SizeFlagsVertical=SizeFlags.ExpandFill};
   tiles.AddThemeConstantOverride("margin_left",12);
   tiles.AddThemeConstantOverride("margin_right",12);
   tiles.AddThemeConstantOverride("margin_top",8);
   tiles.AddThemeConstantOverride("margin_bottom",8);
   inner.AddChild(tiles);
   var content=new VBoxContainer();
   content.AddThemeConstantOverride("separation",0);
   tiles.AddChild(content);
   // Expanding spacers above and below the grid centre the tiles vertically. Ignoring the mouse
   // keeps them from swallowing clicks.
   content.AddChild(new Control{
    SizeFlagsVertical=SizeFlags.ExpandFill,
    MouseFilter=Control.MouseFilterEnum.Ignore
   });
   var grid=new GridContainer{Columns=reference?2:1,SizeFlagsHorizontal=SizeFlags.ExpandFill};
   grid.AddThemeConstantOverride("h_separation",12);
   grid.AddThemeConstantOverride("v_separation",10);
   content.AddChild(grid);
   foreach(var topic in group)grid.AddChild(CreateTopic(topic,reference));
   content.AddChild(new Control{
    SizeFlagsVertical=SizeFlags.ExpandFill,
    MouseFilter=Control.MouseFilterEnum.Ignore
   });
  }
  // The article scene is loaded once and stays hidden until ShowTopic reveals it.
  Article=GD.Load<PackedScene>("res://Scenes/Help/HelpArticle.tscn").Instantiate<HelpArticle>();page.AddChild(Article);Article.Hide();
  var actions=new HBoxContainer();actions.AddThemeConstantOverride("separation",12);page.AddChild(actions);
  Back=new SharedButton{Name="Back",Compact=true,Text="BACK TO MAIN MENU",Kind=SharedButtonKind.Secondary};actions.AddChild(Back);Back.Pressed+=GoBack;
  actions.AddChild(new Control{SizeFlagsHorizontal=SizeFlags.ExpandFill,MouseFilter=Control.MouseFilterEnum.Ignore});
  Previous=new SharedButton{Name="Previous",Compact=true,Text="PREVIOUS",Kind=SharedButtonKind.Secondary};actions.AddChild(Previous);
  Next=new SharedButton{Name="Next",Compact=true,Text="NEXT ARTICLE"};actions.AddChild(Next);Previous.Pressed+=()=>MoveArticle(-1);Next.Pressed+=()=>MoveArticle(1);
  // Runs last because it needs Article, the nav buttons and every entry in TopicButtons to exist.
  ShowLanding();
 }
 private Button CreateTopic(HelpTopic topic,bool reference){
  var button=new Button{Name=topic.Id,CustomMinimumSize=new(0,44),SizeFlagsHorizontal=SizeFlags.ExpandFill,SizeFlagsVertical=SizeFlags.ShrinkCenter,MouseDefaultCursorShape=Control.CursorShape.PointingHand,TooltipText=topic.Available?"Read article":"Content pending"};
  // Only the normal state picks art by category; hover and pressed share the highlighted tile.
  // DrawCenter is false, so only the texture's border margins are drawn.
  var states=new[]{"normal","hover","pressed","hover_pressed"};foreach(var state in states){string file=state=="normal"?(reference?"reference_tile":"topic_tile"):"topic_tile_highlighted";button.AddThemeStyleboxOverride(state,new StyleBoxTexture{Texture=GD.Load<Texture2D>("res://Assets/Images/Help/"+file+".png"),DrawCenter=false,TextureMarginLeft=18,TextureMarginRight=18,TextureMarginTop=12,TextureMarginBottom=12});}
  button.AddThemeStyleboxOverride("focus",HudFocus.Style());
  // The row fills the button with an inset, and ignores the mouse so clicks still reach the button
  // underneath.
  var row=new HBoxContainer{MouseFilter=Control.MouseFilterEnum.Ignore};button.AddChild(row);
  row.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);row.OffsetLeft=14;row.OffsetRight=-14;row.OffsetTop=4;row.OffsetBottom=-4;
  row.AddThemeConstantOverride("separation",12);
  var icon=HelpVisuals.Picture(topic.IconPath,new(34,34));icon.Name="Icon";row.AddChild(icon);
  var labels=HelpVisuals.Column(0);labels.MouseFilter=Control.MouseFilterEnum.Ignore;labels.SizeFlagsVertical=SizeFlags.ShrinkCenter;row.AddChild(labels);
  labels.AddChild(HelpVisuals.Text(topic.Title,16,true));
  if(!topic.Available){var note=HelpVisuals.Text("CONTENT PENDING",12,true);note.Modulate=HelpVisuals.Cyan;labels.AddChild(note);}
  button.Pressed+=()=>ShowTopic(topic.Id);TopicButtons.Add(topic.Id,button);return button;
 }
 /// <summary>
 /// Two ids build generated pages from the GameSession autoload instead of static text. The
 /// programs reference reads the save's state, and the hostile database reads the profile after
 /// InspectSave. Every topic starts scrolled to the top.
 /// </summary>
 public void ShowTopic(string id){var topic=HelpContent.Find(id);CurrentTopicId=_lastTopic=id;_landing.Hide();Article.Show();if(id=="programs_loot_reference"){var s=GetNode<GameSession>("/root/GameSession");var state=s.InspectSave().State;Article.DisplayReference(HelpReference.Build(topic,s.Content,state),s.Content);}else if(id=="hostile_database"){var s=GetNode<GameSession>("/root/GameSession");s.InspectSave();Article.DisplayReference(HostileReference.Build(topic,s.Content,s.Profile),s.Content);}else Article.Display(topic);Article.BodyScroll.ScrollVertical=0;
  _title.Text=topic.Title;_subtitle.Text=topic.Available?topic.Subtitle:"SYSTEM MANUAL / CONTENT PENDING";
  // Replaces the topic's own header text for the programs catalog.
  if(id=="programs_loot_reference"){_title.Text="Programs";_subtitle.Text="Interactive Program catalog.";}
  _icon.Texture=GD.Load<Texture2D>(topic.IconPath);Back.Text="BACK TO HELP";
  // The index counts only available topics and is -1 when the shown topic is unavailable.
  var available=HelpContent.Topics.Where(t=>t.Available).ToArray();int index=Array.IndexOf(available,topic);
  // Unavailable topics hide the pair. Previous is disabled on the first available topic and Next
  // on the last.
  Previous.Visible=Next.Visible=topic.Available;Previous.Disabled=index<=0;Next.Disabled=index<0||index==available.Length-1;
  // Where is deferred, so visibility and disabled state are read when ConfigureFocus enumerates,
  // after the lines above have set them.
  IEnumerable<Button> controls=new Button[]{Back,Previous,Next}.Where(b=>b.Visible&&!b.Disabled);
  // Re-collects buttons and focusable keyword descriptions at call time, so the focus ring matches
  // whatever the article holds after a selection change.
  void Refresh()=>ConfigureFocus(Article.FindChildren("*","Control",true,false).OfType<Control>().Where(n=>n is Button||n is ProgramKeywordDescription&&n.FocusMode==FocusModeEnum.All).Concat(new Control[]{Back,Previous,Next}.Where(o=>o.Visible&&o is Button b&&!b.Disabled)));
  // Generated reference pages put their own buttons ahead of the nav buttons in the ring.
  if(id=="programs_loot_reference"||id=="hostile_database")controls=Article.FindChildren("*","Button",true,false).Cast<Button>().Concat(controls);
  if(id=="programs_loot_reference"){var reference=(HelpReferenceView)Article.FindChild("Reference",true,false);reference.SelectionChanged+=Refresh;Refresh();}
  else ConfigureFocus(controls);
  Back.GrabFocus();
 }
 /// <summary>
 /// Resets the header and nav, makes the tiles plus Back one focus ring, and returns focus to the
 /// tile last opened.
 /// </summary>
 public void ShowLanding(){CurrentTopicId=null;Article.Hide();_landing.Show();_title.Text="HOW TO PLAY";_subtitle.Text="SYSTEM MANUAL / ALL 13 TOPICS AVAILABLE";_icon.Texture=GD.Load<Texture2D>(HelpContent.Topics[0].IconPath);Back.Text="BACK TO MAIN MENU";Previous.Hide();Next.Hide();ConfigureFocus(TopicButtons.Values.Append((Button)Back));TopicButtons[_lastTopic].GrabFocus();}
 /// <summary>
 /// Steps by delta through available topics and ignores moves past either end. If the current topic
 /// is unavailable, FindIndex returns -1, so Next would land on the first available topic.
 /// </summary>
 private void MoveArticle(int delta){var available=HelpContent.Topics.Where(t=>t.Available).ToArray();int index=Array.FindIndex(available,t=>t.Id==CurrentTopicId)+delta;if(index>=0&&index<available.Length)ShowTopic(available[index].Id);}
 private static void ConfigureFocus(IEnumerable<Control> source){
  // Links the controls into a closed ring in both directions. With 3 controls, the last one's next
  // is (2+1)%3 = 0 and the first one's previous is (0+3-1)%3 = 2. An empty list sets nothing.
  var list=source.ToArray();for(int i=0;i<list.Length;i++){var next=list[(i+1)%list.Length].GetPath();var previous=list[(i+list.Length-1)%list.Length].GetPath();list[i].FocusNeighborBottom=list[i].FocusNeighborRight=next;list[i].FocusNext=next;list[i].FocusNeighborTop=list[i].FocusNeighborLeft=previous;list[i].FocusPrevious=previous;}
 }
 /// <summary>
 /// From an article this returns to the landing; from the landing it leaves for the main menu.
 /// </summary>
 public void GoBack(){if(CurrentTopicId!=null)ShowLanding();else GetTree().ChangeSceneToFile("res://Scenes/Main/MainMenu.tscn");}
 public override void _UnhandledKeyInput(InputEvent input){
  // Cancel works on both levels and is consumed so it isn't handled twice.
  if(input.IsActionPressed("ui_cancel")){GetViewport().SetInputAsHandled();GoBack();return;}
  // Scroll keys apply only while an article is open, and only on key press.
  if(CurrentTopicId==null||input is not InputEventKey key||!key.Pressed)return;
  // PageDown and PageUp move 320 pixels, while Home and End jump to the top or bottom. End sets
  // the largest int to reach the bottom.
  int step=key.Keycode==Key.Pagedown?320:key.Keycode==Key.Pageup?-320:0;bool edge=key.Keycode==Key.Home||key.Keycode==Key.End;
  if(step!=0){Article.BodyScroll.ScrollVertical+=step;GetViewport().SetInputAsHandled();}
  else if(edge){Article.BodyScroll.ScrollVertical=key.Keycode==Key.Home?0:int.MaxValue;GetViewport().SetInputAsHandled();}
 }
}
