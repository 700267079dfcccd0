/*
 * Builds and runs the end-of-run victory screen, but only when the session reports a victory with
 * no pending reward review and saves not blocked; otherwise it sends the player back to the main
 * menu. It makes two layers: a cinematic reveal driven each frame by a VictoryEndingTimeline, and
 * a hidden results layer filled once from the session's run state and statistics. Present is the
 * single place that maps the timeline's stage, text and progress values onto node visibility,
 * opacity and a shader parameter. Once the reveal finishes, is skipped, or was already consumed,
 * _showSummary becomes true and the results fade in, after which buttons switch between summary
 * and details pages or leave for the main menu.
 */
using CyberHacker.Audio;
using CyberHacker.Game;
using CyberHacker.Persistence;
using CyberHacker.UI.Combat;
using CyberHacker.UI.Menu;
using Godot;

namespace CyberHacker.UI;

public partial class VictoryView : Control
{
    /// <summary>
    /// False until BuildResults has created the layer, which includes the redirect case where
    /// _Ready returns early.
    /// </summary>
    public bool ResultsVisible => _resultsLayer?.Visible ?? false;
    public VictoryEndingTimeline Timeline { get; } = new();
    GameSession _session;
    Control _revealLayer, _resultsLayer, _apparent;
    Label _lines, _finalLine, _thankYou;
    TextureRect _face;
    ShaderMaterial _faceMaterial;
    MenuAction _skip, _continue, _detailsButton, _menu;
    Control _summaryPage, _detailsPage;
    /// <summary>
    /// _valid is set only after _Ready's guard passes, so every public entry point checks it before
    /// touching nodes that would otherwise be null. _showSummary is never reset once true, and
    /// _navigating blocks a second scene change while one is in flight.
    /// </summary>
    bool _showSummary, _navigating, _valid;
    Tween _resultFade;
    public override void _Ready()
    {
        _session = GetNode<GameSession>("/root/GameSession");
        if (_session.State.Status != RunStatus.Victory || _session.State.HasPendingRewardReview || _session.SaveBlocked)
        {
            // The scene change is deferred so it runs after _Ready returns rather than while this
            // node is still being added to the tree.
            Callable.From(() => GetTree().ChangeSceneToFile("res://Scenes/Main/MainMenu.tscn")).CallDeferred();
            return;
        }
        _valid = true; AudioManager.For(this).StopAll();
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
        var background = Art("Background", "res://Assets/Images/Victory/background.png"); AddChild(background);
        background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); background.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
        var wash = new ColorRect{Color = new Color(.006f,.020f,.035f,.46f), MouseFilter=MouseFilterEnum.Ignore}; AddChild(wash); wash.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        BuildReveal(); BuildResults();
        // When ConsumeVictoryReveal returns false, the reveal is not replayed: the timeline jumps
        // straight to Complete and the results are shown at once.
        if (!_session.ConsumeVictoryReveal()) { Timeline.Complete(); _showSummary = true; }
        // The first Present call makes the opening frame match the timeline, and in the
        // skipped-reveal case it is what reveals and fades in the results.
        Present();
    }
    /// <summary>
    /// Stops the results fade so the tween does not keep animating a node that is leaving the tree.
    /// </summary>
    public override void _ExitTree(){ _resultFade?.Kill(); }
    public override void _Process(double delta)
    {
        if (!_valid) return;
        if (Timeline.Stage != EndingStage.Complete) AdvancePresentation(delta);
        // Recomputed every frame so the buttons lock as soon as saving becomes blocked or
        // navigation starts; Continue mirrors the same flag.
        _detailsButton.Disabled = _menu.Disabled = _session.SaveBlocked || _navigating;
        _continue.Disabled = _detailsButton.Disabled;
    }
    public void AdvancePresentation(double seconds){ Timeline.Advance(seconds); Present(); }
    /// <summary>
    /// Returns whether the skip took effect; when Timeline.Skip refuses, nothing changes and the
    /// summary is not shown.
    /// </summary>
    public bool SkipReveal(){ if (!_valid || !Timeline.Skip()) return false; _showSummary=true; Present(); return true; }
    /// <summary>
    /// Key echoes are ignored so holding a key cannot fire repeated skips.
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent input) { if (!_valid || input is InputEventKey { Echo:true }) return;
        if (Timeline.Stage != EndingStage.Complete && (input.IsActionPressed("ui_accept") || input.IsActionPressed("ui_cancel"))) {
            // Accept or cancel first finishes the line being typed; only when there is nothing
            // left to finish does the press skip the whole reveal.
            GetViewport().SetInputAsHandled(); if (!Timeline.FinishCurrentLine()) SkipReveal(); else Present(); return; }
        // Cancel leaves for the main menu only from the summary page; on the details page the BACK
        // button is the way out.
        if (ResultsVisible && input.IsActionPressed("ui_cancel") && !_detailsPage.Visible) { GetViewport().SetInputAsHandled(); MainMenu(); }
    }
    void BuildReveal()
    {
        _revealLayer=new CenterContainer{Name="Reveal"}; AddChild(_revealLayer); _revealLayer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var column=new VBoxContainer{CustomMinimumSize=new(1080,0)}; column.AddThemeConstantOverride("separation",18); _revealLayer.AddChild(column);
        _apparent=Text(column,"ApparentVictory","RUN COMPLETE\nRECOGNIZER NEUTRALIZED",32,"bcf8ef");
        var scene=new HBoxContainer{CustomMinimumSize=new(0,460),Alignment=BoxContainer.AlignmentMode.Center}; column.AddChild(scene); scene.AddThemeConstantOverride("separation",40);
        var lines=new PanelContainer{CustomMinimumSize=new(530,0),SizeFlagsVertical=SizeFlags.ShrinkCenter};
        lines.AddThemeStyleboxOverride("panel", new StyleBoxFlat{BgColor=new(.005f,.018f,.035f,.84f),ContentMarginLeft=20,ContentMarginRight=20,ContentMarginTop=16,ContentMarginBottom=16});
        // Present fades this text by changing the alpha of its parent panel, so the panel
        // background fades along with the text.
        scene.AddChild(lines); _lines=Text(lines,"SystemLines","",18,"a8ddd9"); _lines.HorizontalAlignment=HorizontalAlignment.Left; _lines.AddThemeConstantOverride("line_spacing",8);
        var visual=new VBoxContainer{CustomMinimumSize=new(440,0)}; scene.AddChild(visual);
        _face=Art("ConsciousnessFace","res://Assets/Images/Victory/consciousness_face.png"); _face.CustomMinimumSize=new(440,408); visual.AddChild(_face);
        // Present drives the reveal by writing Timeline.FaceProgress into the shader's progress
        // parameter each frame.
        _faceMaterial=new(){Shader=GD.Load<Shader>("res://Assets/Shaders/ConsciousnessReveal.gdshader")}; _face.Material=_faceMaterial;
        _finalLine=Text(visual,"FinalLine","",28,"e3ffff"); _finalLine.CustomMinimumSize=new(0,40);
        _thankYou=Text(column,"ThankYou","THANK YOU FOR PLAYING",24,"a8ddd9");
        var actions=new CenterContainer(); column.AddChild(actions);
        // FocusMode None keeps keyboard accept from pressing this button; the key handler covers
        // that path. The lambda drops SkipReveal's bool result.
        _skip=Action(actions,"SkipButton","SKIP TO RESULTS",false); _skip.FocusMode=FocusModeEnum.None; _skip.Pressed+=() => SkipReveal();
        _continue=Action(actions,"ContinueButton","CONTINUE",true); _continue.Visible=false; _continue.Pressed+=ContinueToSummary;
    }
    void Present()
    {
        // The reveal layer is hidden for good once the summary is shown; Continue appears only in
        // the gap between the timeline completing and the summary being shown.
        bool complete=Timeline.Stage==EndingStage.Complete; _revealLayer.Visible=!_showSummary; _continue.Visible=complete && !_showSummary;
        _apparent.Modulate=new(1,1,1,Timeline.Stage==EndingStage.ApparentVictory?1:0); _lines.Text=Timeline.SystemText;
        // The lines fade out over 0.9 seconds after FinalStart: at Elapsed = FinalStart + 0.45 the
        // ratio is 0.5, so opacity is 0.5, and before FinalStart the negative ratio clamps to 0,
        // giving full opacity. With no lines yet the panel stays fully transparent.
        float linesOpacity=1-Mathf.Clamp((float)(Timeline.Elapsed-Timeline.FinalStart)/.9f,0,1); ((CanvasItem)_lines.GetParent()).Modulate=new(1,1,1,Timeline.LineCount==0?0:linesOpacity);
        _faceMaterial.SetShaderParameter("progress",Timeline.FaceProgress); _face.Visible=Timeline.FaceProgress>0; _finalLine.Text=Timeline.FinalLine;
        _thankYou.Modulate=new(1,1,1,Timeline.ThankYouOpacity); _skip.Visible=Timeline.CanSkip;
        // The results layer stays visible once shown and _showSummary never resets, so the focus
        // grab and fade run only once.
        if (_showSummary && !_resultsLayer.Visible)
        {
            // Alpha is set to 0 before the tween starts, so the layer fades up to opaque over 0.55
            // seconds instead of flashing in.
            _resultsLayer.Show(); _detailsButton.GrabFocus(); _resultsLayer.Modulate=new(1,1,1,0);
            _resultFade=CreateTween(); _resultFade.TweenProperty(_resultsLayer,"modulate:a",1f,.55);
        }
    }
    void BuildResults()
    {
        // Every value on the results pages is read here once during _Ready; later changes to the
        // state are not reflected.
        var state=_session.State; var stats=state.Statistics; _resultsLayer=new CenterContainer{Name="Results",Visible=false}; AddChild(_resultsLayer);
        _resultsLayer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var column=new VBoxContainer{CustomMinimumSize=new(1040,0)}; column.AddThemeConstantOverride("separation",8); _resultsLayer.AddChild(column);
        Text(column,"Title","RUN COMPLETE",44,"dcfff1");
        var track=new HBoxContainer{Name="Track",Alignment=BoxContainer.AlignmentMode.Center}; column.AddChild(track); var scene=GD.Load<PackedScene>("res://Scenes/Main/MenuSubnetStep.tscn");
        // A connector goes before every step except the first, so N subnets give N steps with N -
        // 1 connectors between them.
        for (int s=1;s<=Data.SubnetGenerator.TotalSubnets;s++){ if(s>1){var connector=Art($"Connector{s}","res://Assets/Images/Menu/Subnet/connector.png"); connector.CustomMinimumSize=new(65,78); connector.Modulate=new Color("6eeab0"); track.AddChild(connector);}
            var step=scene.Instantiate<MenuSubnetStep>(); step.CustomMinimumSize=new(116,78); track.AddChild(step); step.Display(s,true,false); }
        var stage=new CenterContainer(); column.AddChild(stage);
        var summaryStage=new Control{Name="SummaryPanel",CustomMinimumSize=new(660,440)}; stage.AddChild(summaryStage);
        var frame=Art("Frame","res://Assets/Images/Victory/summary_panel.png"); summaryStage.AddChild(frame); frame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var margins=new MarginContainer(); summaryStage.AddChild(margins); margins.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        foreach(string side in new[]{"left","right"}) margins.AddThemeConstantOverride($"margin_{side}",76); margins.AddThemeConstantOverride("margin_top",74); margins.AddThemeConstantOverride("margin_bottom",62);
        var summaryPanel=new Control{SizeFlagsVertical=SizeFlags.ExpandFill}; margins.AddChild(summaryPanel);
        var summary=new VBoxContainer(); _summaryPage=summary; summaryPanel.AddChild(summary); summary.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); summary.AddThemeConstantOverride("separation",6);
        Text(summary,"SummaryTitle","RUN SUMMARY",20,"e5d39a");
        var summaryGrid=new GridContainer{Columns=2}; summaryGrid.AddThemeConstantOverride("h_separation",22); summaryGrid.AddThemeConstantOverride("v_separation",2); summary.AddChild(summaryGrid);
        // "N0" formats whole numbers with group separators and no decimals under the current
        // culture, for example 12345 as "12,345" in en-US.
        Stat(summaryGrid,"SubnetsBreached","SUBNETS BREACHED",$"{state.CompletedSubnets} / 5"); Stat(summaryGrid,"ServersBreached","SERVERS BREACHED",stats.ServersBreached.ToString("N0"));
        Stat(summaryGrid,"EnemiesNeutralized","ENEMIES NEUTRALIZED",stats.EnemiesDefeated.ToString("N0")); Stat(summaryGrid,"CreditsEarned","CREDITS EARNED",stats.CreditsEarned.ToString("N0"));
        Stat(summaryGrid,"ProgramsAcquired","PROGRAMS ACQUIRED",stats.ProgramsAcquired.ToString("N0")); Stat(summaryGrid,"LootAcquired","LOOT ACQUIRED",stats.LootAcquired.ToString("N0"));
        Stat(summaryGrid,"FinalIntegrity","FINAL INTEGRITY",$"{state.Integrity} / {state.MaxIntegrity}");
        Text(summary,"FinalTarget","FINAL TARGET / RECOGNIZER",17,"dbd3ae"); Text(summary,"TargetStatus","NEUTRALIZED",14,"85e8b1");
        var actions=new HBoxContainer{Alignment=BoxContainer.AlignmentMode.Center}; actions.AddThemeConstantOverride("separation",22); column.AddChild(actions);
        _detailsButton=Action(actions,"ResultsButton","VIEW RESULTS",false,"icon_stats"); _detailsButton.Pressed += ShowDetails;
        _menu=Action(actions,"MainMenuButton","MAIN MENU",false); _menu.Pressed += MainMenu;
        var menuActions=new[]{_detailsButton,_menu};
        // Each button's previous and next wrap around the array: with two buttons, (0 + 2 - 1) % 2
        // = 1 and (0 + 1) % 2 = 1, so every direction from either button points at the other one.
        for(int i=0;i<menuActions.Length;i++){NodePath previous=menuActions[(i+menuActions.Length-1)%menuActions.Length].GetPath(); NodePath next=menuActions[(i+1)%menuActions.Length].GetPath(); menuActions[i].FocusNeighborLeft=menuActions[i].FocusNeighborTop=menuActions[i].FocusPrevious=previous; menuActions[i].FocusNeighborRight=menuActions[i].FocusNeighborBottom=menuActions[i].FocusNext=next;}
        // The details page shares summaryPanel with the summary page and fills the same rect, so
        // ShowDetails and BACK must hide one page before showing the other.
        var details=new VBoxContainer{Name="DetailsPage",Visible=false}; _detailsPage=details; summaryPanel.AddChild(details); details.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Text(details,"DetailsTitle","RUN RESULTS",20,"e5d39a");
        var detailsGrid=new GridContainer{Columns=2}; detailsGrid.AddThemeConstantOverride("h_separation",22); details.AddChild(detailsGrid);
        Stat(detailsGrid,"CreditsRemaining","CREDITS REMAINING",state.Credits.ToString("N0")); Stat(detailsGrid,"ProgramsOwned","PROGRAMS OWNED",state.OwnedProgramIds.Count.ToString("N0"));
        Stat(detailsGrid,"LootOwned","LOOT OWNED",state.OwnedLootIds.Count.ToString("N0")); Stat(detailsGrid,"JackOuts","JACK OUTS",stats.JackOuts.ToString("N0"));
        var back=Action(details,"BackButton","BACK",false); back.Pressed += () => { _detailsPage.Hide(); _summaryPage.Show(); _detailsButton.GrabFocus(); };
        // The diagnostic label is always added; its text is empty when the history is complete, so
        // the layout stays the same either way.
        Text(column,"Diagnostic",stats.IncompleteHistory?"Historical statistics are incomplete for this migrated run.":"",12,"cbbf9b");
    }
    /// <summary>
    /// Adds a caption and then a value label, so in a two-column grid each call fills exactly one
    /// row: the caption stretches and aligns left, the value aligns right.
    /// </summary>
    void Stat(Node parent,string name,string caption,string value){ var c=Text(parent,name+"Caption",caption,15,"a4c6d0"); c.SizeFlagsHorizontal=SizeFlags.ExpandFill; c.HorizontalAlignment=HorizontalAlignment.Left; var v=Text(parent,name,value,17,"e0f5f6"); v.HorizontalAlignment=HorizontalAlignment.Right; }
    /// <summary>
    /// The font depends on the node name: SystemLines and FinalLine get a monospace list, and any
    /// name containing "Title" gets weight 600. Owner and UniqueNameInOwner make each label
    /// reachable through a "%Name" lookup from this view.
    /// </summary>
    Label Text(Node parent,string name,string value,int size,string color){ var l=new Label{Name=name,Text=value,HorizontalAlignment=HorizontalAlignment.Center,MouseFilter=MouseFilterEnum.Ignore}; l.AddThemeFontOverride("font",new SystemFont{FontNames=name is "SystemLines" or "FinalLine" ? new[]{"Consolas","Menlo","monospace"}:CombatTypography.HeadingFamilies,FontWeight=name.Contains("Title")?600:400}); l.AddThemeFontSizeOverride("font_size",size); l.AddThemeColorOverride("font_color",new Color(color)); parent.AddChild(l); l.Owner=this; l.UniqueNameInOwner=true; return l; }
    /// <summary>
    /// Buttons are registered as unique names in the same way, which is how ShowDetails later finds
    /// "%BackButton".
    /// </summary>
    MenuAction Action(Node parent,string name,string value,bool primary,string icon=""){ var a=new MenuAction{Name=name,Text=value,IconName=icon}; parent.AddChild(a); a.Owner=this; a.UniqueNameInOwner=true; a.AddThemeFontOverride("font",new SystemFont{FontNames=CombatTypography.HeadingFamilies,FontWeight=600,FontStretch=75}); a.SetPrimary(primary); a.CustomMinimumSize=new(250,58); return a; }
    /// <summary>
    /// IgnoreSize lets the texture's own size be overridden, so callers set CustomMinimumSize or
    /// anchors to size the image.
    /// </summary>
    static TextureRect Art(string name,string path)=>new(){Name=name,Texture=GD.Load<Texture2D>(path),ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,MouseFilter=MouseFilterEnum.Ignore};
    /// <summary>
    /// Does nothing until the timeline is complete, after the summary is already showing, or while
    /// saving is blocked.
    /// </summary>
    public void ContinueToSummary(){ if (Timeline.Stage!=EndingStage.Complete || _showSummary || _session.SaveBlocked) return; _showSummary=true; Present(); }
    void MainMenu(){ if (ResultsVisible && !_session.SaveBlocked) Navigate("res://Scenes/Main/MainMenu.tscn"); }
    /// <summary>
    /// _navigating is set before the scene change and cleared only when ChangeSceneToFile returns
    /// an error, so a failed change can be tried again.
    /// </summary>
    void Navigate(string path){ if(_navigating) return; _navigating=true; AudioManager.For(this).Play(SoundEffect.Continue,false); if(GetTree().ChangeSceneToFile(path)!=Error.Ok) _navigating=false; }
    /// <summary>
    /// The same guards as the button state in _Process are checked again here, so the pages cannot
    /// switch during navigation or while saving is blocked.
    /// </summary>
    void ShowDetails(){ if(_navigating || _session.SaveBlocked || !ResultsVisible) return; _summaryPage.Hide(); _detailsPage.Show(); GetNode<Button>("%BackButton").GrabFocus(); }
}
