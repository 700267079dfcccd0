/*
 * Builds and runs the defeat screen shown after a lost run, reading the finished run from the
 * GameSession autoload. _Ready checks the run really ended in defeat, then Build assembles the
 * whole layout in code: background, headline, a summary panel, a subnet progress track and two
 * buttons. _Process re-evaluates every frame whether those buttons may be used, based on the
 * session's save lock, an in-flight scene change and the results overlay. ShowResults refills that
 * overlay from the same run data and reuses the last-target labels that Build created, so Build
 * must run first.
 */
using Godot; using System.Linq; using CyberHacker.Data; using CyberHacker.UI.Menu;
using AudioManager=CyberHacker.Audio.AudioManager; using Cue=CyberHacker.Audio.SoundEffect;
namespace CyberHacker.UI;public partial class DefeatView:Control{private Game.GameSession _session;private MenuAction _results,_menu;private InspectionOverlay _details;private bool _navigating;private Tween _settle;
 /// <summary>
 /// If the run is not marked Defeated, the screen returns to the main menu through a deferred call
 /// that runs after the current frame, and skips Build, leaving _menu and _details null.
 /// </summary>
 public override void _Ready(){_session=GetNode<Game.GameSession>("/root/GameSession"); if(_session.State.Status!=Persistence.RunStatus.Defeated){Callable.From<Error>(()=>GetTree().ChangeSceneToFile("res://Scenes/Main/MainMenu.tscn")).CallDeferred();return;}AudioManager.For(this).StopAll();TextureFilter=TextureFilterEnum.LinearWithMipmaps;Build();_menu.GrabFocus();}
 /// <summary>
 /// The null check on _menu covers the early return in _Ready, where Build never ran; both buttons
 /// share one disabled state recomputed each frame.
 /// </summary>
 public override void _ExitTree(){_settle?.Kill();}public override void _Process(double delta){if(_menu==null)return;bool blocked=_session.SaveBlocked||_navigating||_details.Visible;_results.Disabled=_menu.Disabled=blocked;}
 /// <summary>
 /// Cancel goes to the main menu only while the results overlay is hidden; when the overlay is
 /// visible this handler leaves the key alone.
 /// </summary>
 public override void _UnhandledKeyInput(InputEvent input){if(input.IsActionPressed("ui_cancel")&&!_details.Visible){GetViewport().SetInputAsHandled();MainMenu();}}
 /// <summary>
 /// The shade is a mostly transparent dark layer over the background and ignores the mouse, so
 /// clicks pass through to the content.
 /// </summary>
 private void Build(){var run=_session.State;var art=Art("Background","res://Assets/Images/Defeat/background.png");AddChild(art);art.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);art.StretchMode=TextureRect.StretchModeEnum.KeepAspectCovered;var shade=new ColorRect{Color=new Color(.015f,.010f,.015f,.22f),MouseFilter=MouseFilterEnum.Ignore};AddChild(shade);shade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
  var root=new CenterContainer();AddChild(root);root.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);var stack=new VBoxContainer{CustomMinimumSize=new Vector2(1100,0)};stack.AddThemeConstantOverride("separation",22);root.AddChild(stack);var top=new HBoxContainer();top.AddThemeConstantOverride("separation",40);stack.AddChild(top);
  // The headline starts dimmed and the _settle tween fades it to white over 1.1 seconds; a subnet
  // of 3 prints as "SUBNET 03 / FAILED".
  var copy=new VBoxContainer{CustomMinimumSize=new Vector2(460,0),SizeFlagsVertical=SizeFlags.ShrinkCenter};copy.AddThemeConstantOverride("separation",12);top.AddChild(copy);Text(copy,"Terminated","CONNECTION TERMINATED",19,"df9892");var headline=Text(copy,"Headline","FLATLINED",66,"ffb0a5");var signal=new FlatlineSignal{Name="Signal",CustomMinimumSize=new Vector2(440,72)};copy.AddChild(signal);Text(copy,"Ended","Your intrusion has ended.",20,"d3baba");Text(copy,"FailedSubnet",$"SUBNET {run.CurrentSubnet:00} / FAILED",17,"f18e83");headline.Modulate=new Color(.75f,.65f,.65f);_settle=CreateTween();_settle.TweenProperty(headline,"modulate",Colors.White,1.1).SetTrans(Tween.TransitionType.Sine);
  // The margins inset the content so the text sits inside the drawn summary frame image rather
  // than over its border.
  var panel=new Control{Name="SummaryPanel",CustomMinimumSize=new Vector2(600,378)};top.AddChild(panel);var frame=Art("Frame","res://Assets/Images/Defeat/summary_panel.png");panel.AddChild(frame);frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);var margins=new MarginContainer();panel.AddChild(margins);margins.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);foreach(string side in new[]{"left","right"})margins.AddThemeConstantOverride("margin_"+side,70);margins.AddThemeConstantOverride("margin_top",52);margins.AddThemeConstantOverride("margin_bottom",43);var content=new VBoxContainer();content.AddThemeConstantOverride("separation",7);margins.AddChild(content);Text(content,"SummaryTitle","RUN SUMMARY",20,"ffc0b4");var grid=new GridContainer{Columns=2};grid.AddThemeConstantOverride("h_separation",24);grid.AddThemeConstantOverride("v_separation",3);content.AddChild(grid);
  Stat(grid,"ReachedSubnet","REACHED SUBNET",run.CurrentSubnet.ToString("00")+" / 05");Stat(grid,"SubnetsBreached","SUBNETS BREACHED",run.CompletedSubnets.ToString());Stat(grid,"ServersBreached","SERVERS BREACHED",run.Statistics.ServersBreached.ToString("N0"));Stat(grid,"EnemiesNeutralized","ENEMIES NEUTRALIZED",run.Statistics.EnemiesDefeated.ToString("N0"));Stat(grid,"CreditsEarned","CREDITS EARNED",run.Statistics.CreditsEarned.ToString("N0"));
  // The last target is the server whose Id matches DefeatServerId, or "NOT RECORDED" with an empty
  // role when none matches. For a mainframe the name comes from the first enemy whose adversary
  // type is Boss, falling back to "MAINFRAME" when the ?? turns a missing boss into an empty
  // string.
  Text(content,"TargetCaption","LAST TARGET",13,"bf9998");var last=run.Servers.SingleOrDefault(s=>s.Id==run.DefeatServerId);string name="NOT RECORDED",role="";if(last!=null){if(last.Definition.Kind==ServerKind.Mainframe){var boss=last.Definition.EnemyIds.FirstOrDefault(id=>_session.Content.Adversaries[id].Type==AdversaryType.Boss)??"";name=boss.Length>0?_session.Content.Adversaries[boss].Name:"MAINFRAME";role=$"MAINFRAME / SUBNET {run.CurrentSubnet:00}";}else{name=last.IdentityName;role=last.DisplayRole;}}
  // These two labels are registered as unique names and ShowResults reads their text back with
  // %LastTarget and %LastTargetRole.
  Text(content,"LastTarget",name,18,"f2ded8").AutowrapMode=TextServer.AutowrapMode.WordSmart;Text(content,"LastTargetRole",role,14,"c7a7a3").AutowrapMode=TextServer.AutowrapMode.WordSmart;
  Text(stack,"TrackTitle","NETWORK PENETRATION / CONNECTION LOST",15,"c59d99").HorizontalAlignment=HorizontalAlignment.Center;
  // Connector i sits before step i and turns green once subnet i is completed, so with
  // CompletedSubnets 2 only the second connector is green. The current subnet is drawn as failed
  // and joins the headline fade through Parallel on the same tween; every other step shows
  // completed or not.
  var track=new HBoxContainer{Name="Track",Alignment=BoxContainer.AlignmentMode.Center};track.AddThemeConstantOverride("separation",5);stack.AddChild(track);var steps=GD.Load<PackedScene>("res://Scenes/Main/MenuSubnetStep.tscn");for(int i=1;i<=SubnetGenerator.TotalSubnets;i++){if(i>1){var connector=Art("Connector"+i,"res://Assets/Images/Menu/Subnet/connector.png");connector.CustomMinimumSize=new Vector2(66,80);connector.Modulate=i<=run.CompletedSubnets?new Color("75ba95"):new Color(.50f,.28f,.28f);track.AddChild(connector);}var step=steps.Instantiate<MenuSubnetStep>();step.CustomMinimumSize=new Vector2(120,82);track.AddChild(step);if(i==run.CurrentSubnet){step.DisplayFailed(i);step.Modulate=new Color(.70f,.55f,.55f);_settle.Parallel().TweenProperty(step,"modulate",Colors.White,1.1).SetTrans(Tween.TransitionType.Sine);}else step.Display(i,i<=run.CompletedSubnets,false);}
  // Focus neighbours wrap around the button list with modular indices; with two buttons, left,
  // right, top and bottom of each point to the other button.
  var actions=new HBoxContainer{Alignment=BoxContainer.AlignmentMode.Center};actions.AddThemeConstantOverride("separation",24);stack.AddChild(actions);_results=Action(actions,"ResultsButton","VIEW RESULTS",false);_results.Pressed+=ShowResults;_menu=Action(actions,"MainMenuButton","MAIN MENU",false);_menu.Pressed+=MainMenu;var buttons=new[]{_results,_menu};for(int i=0;i<buttons.Length;i++){buttons[i].FocusNeighborLeft=buttons[i].FocusNeighborTop=buttons[(i+buttons.Length-1)%buttons.Length].GetPath();buttons[i].FocusPrevious=buttons[i].FocusNeighborLeft;buttons[i].FocusNeighborRight=buttons[i].FocusNeighborBottom=buttons[(i+1)%buttons.Length].GetPath();buttons[i].FocusNext=buttons[i].FocusNeighborRight;}
  // Closing the overlay calls _Process at once so the buttons re-enable without waiting a frame.
  // The overlay's own MAIN MENU button closes it first, because MainMenu would otherwise be
  // blocked by the visible overlay through _Process on the next frame. The diagnostic label is
  // always added but empty unless the history is incomplete.
  _details=new InspectionOverlay{Name="ResultsDialog"};AddChild(_details);_details.Closed+=()=>_Process(0);var closeAction=new SharedButton{Text="MAIN MENU",Compact=true,Kind=SharedButtonKind.Secondary};_details.Actions.AddChild(closeAction);closeAction.Pressed+=()=>{_details.Close();MainMenu();};Text(stack,"Diagnostic",run.Statistics.IncompleteHistory?"Historical statistics are incomplete for this migrated run.":"",13,"c5a3a0");}
 /// <summary>
 /// Adds one caption/value row to a two-column grid; the caption expands so the value is pushed to
 /// the right edge.
 /// </summary>
 private void Stat(Node grid,string name,string caption,string value){var c=Text(grid,name+"Caption",caption,15,"bfa5a1");c.SizeFlagsHorizontal=SizeFlags.ExpandFill;var v=Text(grid,name,value,18,"f1dfd9");v.HorizontalAlignment=HorizontalAlignment.Right;}
 /// <summary>
 /// Only the results button gets an icon, chosen by its node name; Owner and UniqueNameInOwner make
 /// the button reachable by % path.
 /// </summary>
 private MenuAction Action(Node parent,string name,string text,bool primary){var button=new MenuAction{Name=name,Text=text,IconName=name=="ResultsButton"?"icon_stats":""};parent.AddChild(button);button.Owner=this;button.UniqueNameInOwner=true;button.SetPrimary(primary);button.CustomMinimumSize=new Vector2(250,60);button.Modulate=primary?new Color(.90f,.80f,.75f):new Color(.67f,.68f,.70f);return button;}
 /// <summary>
 /// Every label is owned by this view and marked unique, so names passed here must not repeat or %
 /// lookups become ambiguous.
 /// </summary>
 private Label Text(Node parent,string name,string value,int size,string color){var label=new Label{Name=name,Text=value,MouseFilter=MouseFilterEnum.Ignore};label.AddThemeFontSizeOverride("font_size",size);label.AddThemeColorOverride("font_color",new Color(color));parent.AddChild(label);label.Owner=this;label.UniqueNameInOwner=true;return label;}
 /// <summary>
 /// IgnoreSize lets callers size the rect freely through anchors or a minimum size instead of the
 /// texture's own size.
 /// </summary>
 private static TextureRect Art(string name,string path){return new TextureRect{Name=name,Texture=GD.Load<Texture2D>(path),ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,MouseFilter=MouseFilterEnum.Ignore};}
 /// <summary>
 /// Leaving is refused while the session blocks saving.
 /// </summary>
 private void MainMenu(){if(!_session.SaveBlocked)Navigate("res://Scenes/Main/MainMenu.tscn");}
 /// <summary>
 /// _navigating stops a second press from starting another scene change; it is cleared only when
 /// ChangeSceneToFile reports an error, which lets _Process enable the buttons again.
 /// </summary>
 private void Navigate(string path){if(_navigating)return;_navigating=true;AudioManager.For(this).Play(Cue.Continue,false);if(GetTree().ChangeSceneToFile(path)!=Error.Ok)_navigating=false;}
 /// <summary>
 /// Clear empties the overlay before it is rebuilt, so opening it again does not stack a second
 /// copy of the content. The track here is the same as in Build but wider per step and without
 /// connectors or the fade.
 /// </summary>
 private void ShowResults(){if(_navigating||_session.SaveBlocked)return;var run=_session.State;var stats=run.Statistics;_details.Clear();_details.Text("RUN RESULTS / CONNECTION TERMINATED",26);var track=new HBoxContainer{Alignment=BoxContainer.AlignmentMode.Center};_details.Content.AddChild(track);var steps=GD.Load<PackedScene>("res://Scenes/Main/MenuSubnetStep.tscn");for(int i=1;i<=SubnetGenerator.TotalSubnets;i++){var step=steps.Instantiate<MenuSubnetStep>();step.CustomMinimumSize=new Vector2(145,82);track.AddChild(step);if(i==run.CurrentSubnet)step.DisplayFailed(i);else step.Display(i,i<=run.CompletedSubnets,false);}var grid=new GridContainer{Columns=2};void Result(string caption,string value){var captionLabel=new Label{Text=caption,SizeFlagsHorizontal=SizeFlags.ExpandFill};captionLabel.AddThemeFontSizeOverride("font_size",16);grid.AddChild(captionLabel);var valueLabel=new Label{Text=value,HorizontalAlignment=HorizontalAlignment.Right};valueLabel.AddThemeFontSizeOverride("font_size",18);grid.AddChild(valueLabel);}grid.AddThemeConstantOverride("h_separation",60);grid.AddThemeConstantOverride("v_separation",4);_details.Content.AddChild(grid);
  // Adds figures the summary panel lacks, such as remaining credits, owned program and loot counts
  // and jack outs, then copies the last-target text from Build's labels before opening the
  // overlay.
  Result("REACHED SUBNET",$"{run.CurrentSubnet:00} / 05");Result("SUBNETS BREACHED",run.CompletedSubnets.ToString());Result("SERVERS BREACHED",stats.ServersBreached.ToString("N0"));Result("ENEMIES NEUTRALIZED",stats.EnemiesDefeated.ToString("N0"));Result("CREDITS EARNED",stats.CreditsEarned.ToString("N0"));Result("CREDITS REMAINING",run.Credits.ToString("N0"));Result("PROGRAMS / LOOT OWNED",$"{run.OwnedProgramIds.Count} / {run.OwnedLootIds.Count}");Result("JACK OUTS",stats.JackOuts.ToString("N0"));_details.Text("LAST TARGET / "+GetNode<Label>("%LastTarget").Text,20);_details.Text(GetNode<Label>("%LastTargetRole").Text,16);if(stats.IncompleteHistory)_details.Text("Historical statistics are incomplete for this migrated run.",14);_details.Open();}}
