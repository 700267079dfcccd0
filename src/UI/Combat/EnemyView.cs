/*
 * Builds and drives one enemy card in combat. _Ready rebuilds the scene's layout at runtime: it
 * adds a platform, status icons, a payload row, a framed data panel and a nameplate, and moves
 * existing labels into them. Configure sets the enemy's identity and artwork, swaps in an animated
 * visual chosen by template id, then calls SetVitals, which animates the health bar after the
 * first call. The status, intent, payload and passive setters each rebuild the shared info-button
 * text through RefreshInfo. _Process drives the impact recoil and the platform tint each frame,
 * and _GuiInput raises TargetRequested. _Ready must run before any setter, because the setters use
 * nodes it creates.
 */
using System.Linq;
using CyberHacker.Combat;
using CyberHacker.Data;
using Godot;

namespace CyberHacker.UI.Combat;

public partial class EnemyView : Control
{
    /// <summary>
    /// Carries InstanceId; _GuiInput emits it on accept or a left click, and only while the card is
    /// enabled and inside the tree.
    /// </summary>
    [Signal] public delegate void TargetRequestedEventHandler(int instanceId);
    /// <summary>
    /// Set only for the "blackice" template when its texture is an AtlasTexture;
    /// ConfigureAnimatedArtwork removes and clears it on every reconfigure.
    /// </summary>
    public BlackIceVisual? AnimatedArtwork { get; private set; }
    /// <summary>
    /// Set only for the "watchdog" template; tracked by reference rather than by node name so
    /// ConfigureAnimatedArtwork can remove it.
    /// </summary>
    public WatchdogVisual? WatchdogArtwork { get; private set; }
    /// <summary>
    /// Whichever animated visual ConfigureAnimatedArtwork installed, or null when the template has
    /// none; the three Play methods below then do nothing.
    /// </summary>
    public EnemyAnimationVisual? AnimationVisual { get; private set; }
    public void PlayArtworkAttack() => AnimationVisual?.PlayAttack();
    public void PlayArtworkHit() => AnimationVisual?.PlayHit();
    public void PlayArtworkSignature() => AnimationVisual?.PlaySignature();
    /// <summary>
    /// Tweens only the card's alpha to zero over the given seconds and returns the tween so the
    /// caller can wait on or chain it; the node is not freed here.
    /// </summary>
    public Tween FadeForDeath(double seconds) { var t = CreateTween(); t.TweenProperty(this, "modulate:a", 0f, seconds); return t; }
    /// <summary>
    /// Falls back to an empty default Rect2 when the data panel has not been created yet or has
    /// been freed.
    /// </summary>
    public Rect2 StatisticsBounds => IsInstanceValid(_dataPanel) ? _dataPanel.GetGlobalRect() : default;
    public int InstanceId { get; private set; }
    public string TemplateId { get; private set; } = "";
    public int Health { get; private set; }
    public int Firewall { get; private set; }
    public bool IsSelected { get; private set; }
    public string Description { get; set; } = "";
    /// <summary>
    /// StatusIcons, StatusEffect and Info are created in _Ready; before that they hold null despite
    /// the non-null type.
    /// </summary>
    public EnemyStatusColumns StatusIcons { get; private set; } = null!;
    public StatusFrameEffect StatusEffect { get; private set; } = null!;
    public ProgramInfoButton Info { get; private set; } = null!;
    /// <summary>
    /// Gates click targeting and the hover tint in _Process; SetInteraction and SetIsolated force
    /// it false while isolated.
    /// </summary>
    private bool _enabled;
    private TextureRect _platform = null!;
    private HFlowContainer _payloads = null!;
    /// <summary>
    /// Accumulated seconds, used only as the phase of the selected-state pulse in _Process.
    /// </summary>
    private float _pulse;
    /// <summary>
    /// Seconds left in the current recoil; PlayImpactRecoil sets it to 0.16 and UpdateImpactRecoil
    /// counts it down to zero.
    /// </summary>
    private float _impactAge;
    /// <summary>
    /// Vertical offset currently added to the artwork's position, kept so each frame applies only
    /// the change and FitArtwork can include it when re-laying out.
    /// </summary>
    private float _impactOffset;
    /// <summary>
    /// True only while the recoil countdown is running, not while the offset is merely being
    /// returned to rest.
    /// </summary>
    public bool ImpactRecoilActive => _impactAge > 0f;
    public void PlayImpactRecoil()
    {
        // Cards using ActiveFirewallVisual never start a recoil.
        if (AnimationVisual is ActiveFirewallVisual) return;
        // Restarting mid-recoil is smooth, because the update moves the art by the difference from
        // the offset already applied.
        _impactAge = 0.16f;
    }
    public void StopImpactRecoil()
    {
        // Zeroing the age first makes the zero-delta update below compute an offset of 0 and
        // subtract the old offset, so the art snaps back to rest.
        _impactAge = 0f;
        UpdateImpactRecoil(0);
        AnimationVisual?.StopAnimations();
    }
    private void UpdateImpactRecoil(double delta)
    {
        // Skips work when no recoil is running and the art is already at rest, which is the usual
        // case each frame.
        if (_impactAge <= 0f && _impactOffset == 0f) return;
        _impactAge = Mathf.Max(0f, _impactAge - (float)delta);
        // A half-sine dip of up to 4 pixels upward (negative y): at age 0.08 the progress is 0.5,
        // giving -4·sin(π/2) = -4; at 0.16 and at 0 the offset is 0.
        var offset = _impactAge <= 0f ? 0f : -4f * Mathf.Sin((1f - _impactAge / .16f) * Mathf.Pi);
        // Moves by the difference from the previous offset so the layout position is otherwise
        // untouched; e.g. previous -2 and new -4 shift the art by -2.
        GetNode<Control>("%Artwork").Position += new Vector2(0f, offset - _impactOffset);
        _impactOffset = offset;
    }
    /// <summary>
    /// Bottom strip inside the image frame that shows "ISOLATED · turns"; it is hidden until
    /// SetIsolated(true, ...).
    /// </summary>
    private CenterContainer _isolationPanel = null!;
    private Label _isolationLabel = null!;
    public bool IsIsolated { get; private set; }
    /// <summary>
    /// Maximum of the health bar; Configure keeps it at least 1 and SetVitals only ever raises it.
    /// </summary>
    private int _maxHealth;
    private Label _passive = null!;
    /// <summary>
    /// Callout added over the image frame; ShowPassiveFeedback passes text straight to it.
    /// </summary>
    private PassiveImpactCallout _passiveFeedback = null!;
    /// <summary>
    /// The data panel and its backing are created in _Ready; FitDataBacking keeps the backing inset
    /// inside the panel.
    /// </summary>
    private PanelContainer _dataPanel = null!;
    private ColorRect _dataBacking = null!;
    private PanelContainer _nameplate = null!;
    private void FitInfo()
    {
        // FitInfo runs deferred and on every Resized, so the card or the nameplate may already
        // have left the tree or be freed by then.
        if (!IsInstanceValid(this) || !IsInsideTree() || IsQueuedForDeletion() || !IsInstanceValid(_nameplate) || !IsInstanceValid(Info) ||
            !_nameplate.IsInsideTree() || !Info.IsInsideTree()) return;
        // Places a 20×20 button 4 px from the nameplate's right edge and centers it vertically; a
        // 184×38 nameplate gives position (160, 9).
        Info.Position = new Vector2(_nameplate.Size.X - 24, (_nameplate.Size.Y - 20) / 2);
        Info.Size = new Vector2(20, 20);
    }
    private void FitDataBacking()
    {
        // Same guard as FitInfo, for the deferred call and the Resized handler registered in
        // _Ready.
        if (!IsInstanceValid(this) || !IsInsideTree() || IsQueuedForDeletion() || !IsInstanceValid(_dataPanel) ||
            !IsInstanceValid(_dataBacking) || !_dataPanel.IsInsideTree() || _dataBacking.IsQueuedForDeletion()) return;
        _dataBacking.Position = new Vector2(7, 7);
        // Insets the backing 7 px on every side and clamps at zero for tiny panels; a 164×80 panel
        // gives a 150×66 backing at (7, 7).
        _dataBacking.Size = (_dataPanel.Size - new Vector2(14, 14)).Max(Vector2.Zero);
    }
    /// <summary>
    /// The one running health-bar tween; SetVitals kills it before starting another so only one
    /// tween writes the bar.
    /// </summary>
    private Tween? _healthTween;
    /// <summary>
    /// False until the first SetVitals, which snaps the bar; later calls animate it.
    /// </summary>
    private bool _vitalsInitialized;
    public void SetPassive(HostilePassive passive, CountermeasureType countermeasure = CountermeasureType.None)
    {
        // Unlisted passives map to an empty string, which hides the label below.
        _passive.Text = passive switch
        {
            HostilePassive.Adapt => "ADAPT",
            HostilePassive.Predict => "PREDICT",
            HostilePassive.Counterattack => "COUNTERATTACK 5",
            _ => ""
        };
        // Countermeasure text is checked after the passive and replaces it; since the argument
        // holds one value, at most one of these three lines applies.
        if (countermeasure == CountermeasureType.Trace) _passive.Text = "LOGGING";
        if (countermeasure == CountermeasureType.RateLimit) _passive.Text = "RATE LIMIT";
        if (countermeasure == CountermeasureType.Confuse) _passive.Text = "CAUSES CONFUSE";
        // The same empty or non-empty text decides whether RefreshInfo adds the PASSIVE SYSTEMS
        // section.
        _passive.Visible = _passive.Text.Length > 0;
        RefreshInfo();
    }
    public void ShowPassiveFeedback(string text) => _passiveFeedback.Play(text);
    public bool IsBossArtwork { get; private set; }
    /// <summary>
    /// Both bounds are set by FitArtwork in frame-local coordinates: the ordinary rect ignores boss
    /// scaling and recoil, while the visible rect includes both.
    /// </summary>
    public Rect2 OrdinaryArtworkBounds { get; private set; }
    public Rect2 VisibleArtworkBounds { get; private set; }
    /// <summary>
    /// Re-fits at once so the 1.30 boss scale takes effect without waiting for a resize.
    /// </summary>
    public void SetBossArtwork(bool boss) { IsBossArtwork = boss; FitArtwork(); }
    private void FitArtwork()
    {
        // Called from the frame's Resized event, Configure, SetBossArtwork and SetCompact, so the
        // card may be outside the tree or about to be freed.
        if (!IsInstanceValid(this) || !IsInsideTree() || IsQueuedForDeletion())
            return;
        var frame = GetNode<Control>("ContentContainer/Layout/Image");
        var art = GetNode<TextureRect>("%Artwork");
        var scale = IsBossArtwork ? 1.30f : 1f;
        // The width leaves 44 px each side and the height stays above the 83% line minus a 14 px
        // top; both are divided by 1.30 so boss-scaled art still fits. For a 210×136 frame the
        // width is (210-88)/1.3 ≈ 93.85 and the height is min(136·.83-14 ≈ 98.9, 132/1.3 ≈ 101.5)
        // ≈ 98.9.
        var max = new Vector2(Mathf.Max(0, frame.Size.X - 88) / 1.30f, Mathf.Max(0, Mathf.Min(frame.Size.Y * .83f - 14, (frame.Size.Y - 4) / 1.30f)));
        // With no texture the source is 1×1, so the fit below yields a square whose side is the
        // smaller dimension of max.
        var source = art.Texture?.GetSize() ?? Vector2.One;
        // A uniform scale keeps the aspect ratio; a 200×100 texture in a 93.85×98.9 box gets fit ≈
        // 0.469, so natural ≈ 93.85×46.9.
        var fit = Mathf.Min(max.X / source.X, max.Y / source.Y);
        var natural = source * fit;
        // X is the frame's middle; Y is halfway between the 14 px top and the 83% line, e.g.
        // (112.88+14)/2 ≈ 63.4 for a 136 px frame.
        var center = new Vector2(frame.Size.X / 2, (frame.Size.Y * .83f + 14) / 2);
        OrdinaryArtworkBounds = new Rect2(center - natural / 2, natural);
        var size = natural * scale;
        // The TopLeft preset discards the anchors and offsets set in _Ready, so the Size and
        // Position below are plain frame-local values.
        art.SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft);
        art.Size = size;
        // Centers the possibly boss-scaled art horizontally and on center.Y vertically, never
        // above y = 2, and re-adds the live recoil offset so the recoil tracking stays consistent.
        art.Position = new Vector2((frame.Size.X - size.X) / 2, Mathf.Max(2, center.Y - size.Y / 2) + _impactOffset);
        VisibleArtworkBounds = new Rect2(art.Position, size);
        // StatusIcons holds null until _Ready has created it.
        if (StatusIcons is not null)
        {
            // The columns span 0.65 of the art's unscaled width on each side of center plus 44 px,
            // clamped to the frame; with center 105 and natural width 93.85 that fills 0 to 210.
            var left = Mathf.Max(0, center.X - natural.X * .65f - 44); var right = Mathf.Min(frame.Size.X, center.X + natural.X * .65f + 44);
            // A 96 px band centered on the art, whose top never goes above y = 14.
            StatusIcons.SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft); StatusIcons.Position = new Vector2(left, Mathf.Max(14, center.Y - 48)); StatusIcons.Size = new Vector2(right - left, 96);
        }
    }
    /// <summary>
    /// The card reports its content container's combined minimum, or zero when that node is absent;
    /// _Ready hooks MinimumSizeChanged so this is re-queried when it changes.
    /// </summary>
    public override Vector2 _GetMinimumSize() => GetNodeOrNull<MarginContainer>("ContentContainer")?.GetCombinedMinimumSize() ?? Vector2.Zero;
    public override void _Ready()
    {
        // The indicator ignores the mouse so clicks still reach the card's _GuiInput through it.
        _isolationPanel = new CenterContainer { Name = "IsolationIndicator", Visible = false, MouseFilter = MouseFilterEnum.Ignore };
        GetNode<Control>("ContentContainer/Layout/Image").AddChild(_isolationPanel);
        _isolationPanel.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide);
        _isolationPanel.OffsetTop = -22;
        var isolationRow = new HBoxContainer { Name = "IsolationRow" };
        _isolationPanel.AddChild(isolationRow);
        _isolationLabel = new Label { Name = "IsolationLabel", HorizontalAlignment = HorizontalAlignment.Center, Modulate = new Color("82b9c8") };
        isolationRow.AddChild(_isolationLabel);
        _isolationLabel.AddThemeFontSizeOverride("font_size", 11);
        CombatArtwork.IgnoreChildren(this);
        GetNode<DecorativeFrame>("%DecorativeFrame").Hide();
        // The button starts at the card's top-right corner, then is moved into the nameplate frame
        // later in _Ready, where FitInfo positions it.
        Info = new ProgramInfoButton { Name = "EnemyInfo", Card = this, Size = new Vector2(20, 20) };
        AddChild(Info); Info.SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight); Info.OffsetLeft = -24; Info.OffsetRight = -4; Info.OffsetTop = 4; Info.OffsetBottom = 24;
        // Focus is needed for the ui_accept action in _GuiInput to reach this card.
        FocusMode = FocusModeEnum.All;
        var frame = GetNode<Control>("ContentContainer/Layout/Image"); frame.SizeFlagsVertical = SizeFlags.Fill;
        _platform = new TextureRect { Name = "EnemyPlatform", Texture = CombatArtwork.Load("Combat/platform"), MouseFilter = MouseFilterEnum.Ignore, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
        // Moving the platform to index 0 draws it behind every other child of the frame; AnchorTop
        // .72 limits it to the bottom 28%.
        frame.AddChild(_platform); frame.MoveChild(_platform, 0); _platform.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); _platform.AnchorTop = .72f;
        // These artwork anchors and offsets only last until the first FitArtwork, which switches
        // the artwork to the TopLeft preset.
        GetNode<TextureRect>("%Artwork").AnchorBottom = .83f;
        StatusEffect = new StatusFrameEffect { Name = "StatusEffect" }; frame.AddChild(StatusEffect);
        // The full-width preset is then cut down to a band 112 px tall at the top, until
        // FitArtwork sizes it from the art.
        StatusIcons = new() { Name = "StatusIcons" }; frame.AddChild(StatusIcons); StatusIcons.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); StatusIcons.AnchorBottom = 0; StatusIcons.OffsetBottom = 112;
        GetNode<TextureRect>("%Artwork").OffsetLeft = 44; GetNode<TextureRect>("%Artwork").OffsetRight = -44; GetNode<TextureRect>("%Artwork").OffsetTop = 14;
        // Unhooked again in _ExitTree.
        frame.Resized += FitArtwork;
        GetNode<Label>("%Intent").AddThemeFontSizeOverride("font_size", 11);
        var layout = GetNode<VBoxContainer>("ContentContainer/Layout");
        var firewall = new FirewallSegments { Name = "FirewallSegments", CustomMinimumSize = new(0, 7), MouseFilter = MouseFilterEnum.Ignore };
        // The firewall label is also rewritten whenever the segments report a new displayed value,
        // besides the direct text set in SetVitals.
        firewall.DisplayedValueChanged += v => GetNode<Label>("%Firewall").Text = $"FIREWALL {v}";
        // Inserted right after FirewallRow; both are later moved into DataRows in that order.
        layout.AddChild(firewall); layout.MoveChild(firewall, layout.GetNode("FirewallRow").GetIndex() + 1);
        _payloads = new() { Name = "ArmedPayloads", MouseFilter = MouseFilterEnum.Ignore };
        frame.AddChild(_payloads); _payloads.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide); _payloads.OffsetTop = 34; _payloads.OffsetBottom = 60;
        var dataPanel = new PanelContainer { Name = "EnemyData", MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ShrinkCenter, CustomMinimumSize = new(164, 0) };
        // Taking Vitals' index places the panel just before Vitals, which is then moved inside it.
        layout.AddChild(dataPanel); layout.MoveChild(dataPanel, layout.GetNode("Vitals").GetIndex());
        dataPanel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty { ContentMarginLeft = 14, ContentMarginRight = 12, ContentMarginTop = 10, ContentMarginBottom = 10 });
        // The backing node is looked up under FrameArtwork, which the Frame call is expected to
        // have added. The panel has no final size until layout runs, hence the deferred first fit;
        // Resized keeps the backing in sync afterwards.
        SharedArtwork.Frame(dataPanel, "res://Assets/Images/Combat/Frames/enemy_stats.png", 60, false, .15f); _dataPanel = dataPanel; _dataBacking = dataPanel.GetNode<ColorRect>("FrameArtwork/Backing"); dataPanel.Resized += FitDataBacking; Callable.From(FitDataBacking).CallDeferred();
        var nameplate = new PanelContainer { Name = "EnemyNameplate", MouseFilter = MouseFilterEnum.Ignore, SizeFlagsHorizontal = SizeFlags.ShrinkCenter, CustomMinimumSize = new(184, 0) };
        // Index 0 puts the nameplate above every other row of the layout.
        layout.AddChild(nameplate); layout.MoveChild(nameplate, 0);
        nameplate.AddThemeStyleboxOverride("panel", new StyleBoxEmpty { ContentMarginLeft = 24, ContentMarginRight = 36, ContentMarginTop = 9, ContentMarginBottom = 9 });
        SharedArtwork.Frame(nameplate, "res://Assets/Images/Combat/Frames/enemy_name.png", 80, true, .15f);
        // Reparenting with keepGlobalTransform true keeps the label's on-screen position until the
        // container lays it out.
        GetNode<Label>("%Title").Reparent(nameplate, true);
        GetNode<Label>("%Title").VerticalAlignment = VerticalAlignment.Center;
        GetNode<Label>("%Title").HorizontalAlignment = HorizontalAlignment.Center;
        GetNode<Label>("%Title").AddThemeFontSizeOverride("font_size", 10);
        // The TopLeft preset lets FitInfo set an absolute Position and Size inside the nameplate
        // frame.
        Info.Reparent(nameplate.GetNode("FrameArtwork"), true); Info.SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft);
        // Deferred for the same reason as the data backing: the nameplate's size is not final
        // until layout runs.
        _nameplate = nameplate; nameplate.Resized += FitInfo; Callable.From(FitInfo).CallDeferred();
        foreach (var name in new[] { "Vitals", "Firewall" })
            GetNode<Label>($"%{name}").AddThemeFontSizeOverride("font_size", 11);
        var bar = new VBoxContainer { Name = "DataRows", MouseFilter = MouseFilterEnum.Ignore }; dataPanel.AddChild(bar);
        // Each reparent appends, so DataRows ends up in this order; SetVitals looks up
        // FirewallSegments by the resulting path.
        foreach (var name in new[] { "Vitals", "HealthBar", "FirewallRow", "FirewallSegments", "IntentRow" })
            layout.GetNode(name).Reparent(bar, true);
        // Added after the moved rows, so the passive line appears at the bottom of the data panel.
        _passive = new Label { Name = "PassiveIdentity", HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore, Visible = false, Modulate = new Color("7bd8d9") };
        _passive.AddThemeFontSizeOverride("font_size", 10);
        bar.AddChild(_passive);
        _passiveFeedback = new PassiveImpactCallout { Name = "PassiveFeedback" };
        frame.AddChild(_passiveFeedback);
        GetNode<MarginContainer>("ContentContainer").MinimumSizeChanged += UpdateMinimumSize;
    }
    public override void _ExitTree()
    {
        // The IsInstanceValid checks cover nodes already freed before the card leaves the tree;
        // these unhook the four handlers connected in _Ready.
        if (IsInstanceValid(_nameplate)) _nameplate.Resized -= FitInfo;
        if (IsInstanceValid(_dataPanel)) _dataPanel.Resized -= FitDataBacking;
        GetNode<MarginContainer>("ContentContainer").MinimumSizeChanged -= UpdateMinimumSize;
        GetNode<Control>("ContentContainer/Layout/Image").Resized -= FitArtwork;
    }
    public override void _GuiInput(InputEvent input)
    {
        // When disabled the event is not accepted, so it keeps propagating to other controls.
        if (!_enabled || !IsInsideTree()) return;
        // Only a press starts targeting; mouse button releases and other buttons are ignored.
        if (input.IsActionPressed("ui_accept") || (input is InputEventMouseButton m && m.ButtonIndex == MouseButton.Left && m.Pressed))
        { EmitSignal(SignalName.TargetRequested, InstanceId); AcceptEvent(); }
    }
    public void Configure(int id, string name, int health, int firewall, string template = "", int? maxHealth = null)
    {
        // TemplateId must be set before ConfigureAnimatedArtwork, which branches on it.
        TemplateId = template; InstanceId = id;
        // Without an explicit maximum the starting health is the maximum; the floor of 1 keeps an
        // enemy configured at 0 health from getting a zero-range bar.
        _maxHealth = Mathf.Max(1, maxHealth ?? health);
        GetNode<Label>("%Title").Text = name;
        // The definition may be null, in which case the fallback label is shown instead of art.
        var art = CombatArtwork.Definition("Enemies", template);
        // The order matters: the visual is configured from the texture just assigned, and
        // FitArtwork then sizes the art for it.
        GetNode<TextureRect>("%Artwork").Texture = art; ConfigureAnimatedArtwork(art); FitArtwork();
        GetNode<Label>("%Fallback").Visible = art is null;
        GetNode<TextureRect>("%FirewallIcon").Texture = CombatArtwork.Load("Combat/Icons/firewall");
        SetVitals(health, firewall);
    }
    private void ConfigureAnimatedArtwork(Texture2D? texture)
    {
        // Removes every previously installed visual so reconfiguring a card never stacks two. Most
        // are found by their fixed node name; the watchdog and black ice visuals are found through
        // their properties.
        AnimationVisual = null;
        var artwork = GetNode<TextureRect>("%Artwork");
        // RemoveChild before QueueFree detaches the node at once, so a new visual added this call
        // is not auto-renamed by Godot for a duplicate name and later lookups by name still find
        // it.
        if (artwork.GetNodeOrNull("RecognizerVisual") is RecognizerVisual recognizer)
        { artwork.RemoveChild(recognizer); recognizer.QueueFree(); }
        if (artwork.GetNodeOrNull("AiSentinelVisual") is AiSentinelVisual aiSentinel)
        { artwork.RemoveChild(aiSentinel); aiSentinel.QueueFree(); }
        if (artwork.GetNodeOrNull("SecurityBotVisual") is SecurityBotVisual securityBot)
        { artwork.RemoveChild(securityBot); securityBot.QueueFree(); }
        if (artwork.GetNodeOrNull("SecurityArchitectVisual") is SecurityArchitectVisual securityArchitect)
        { artwork.RemoveChild(securityArchitect); securityArchitect.QueueFree(); }
        if (artwork.GetNodeOrNull("SocVisual") is SocVisual soc)
        { artwork.RemoveChild(soc); soc.QueueFree(); }
        if (artwork.GetNodeOrNull("IncidentResponseVisual") is IncidentResponseVisual incidentResponse)
        { artwork.RemoveChild(incidentResponse); incidentResponse.QueueFree(); }
        if (artwork.GetNodeOrNull("LoadBalancerVisual") is LoadBalancerVisual loadBalancer)
        { artwork.RemoveChild(loadBalancer); loadBalancer.QueueFree(); }
        if (artwork.GetNodeOrNull("CaptchaVisual") is CaptchaVisual captcha)
        { artwork.RemoveChild(captcha); captcha.QueueFree(); }
        if (artwork.GetNodeOrNull("PortScannerVisual") is PortScannerVisual portScanner)
        { artwork.RemoveChild(portScanner); portScanner.QueueFree(); }
        if (artwork.GetNodeOrNull("AntivirusVisual") is AntivirusVisual antivirus)
        { artwork.RemoveChild(antivirus); antivirus.QueueFree(); }
        if (artwork.GetNodeOrNull("AclVisual") is AclVisual acl)
        { artwork.RemoveChild(acl); acl.QueueFree(); }
        if (artwork.GetNodeOrNull("LoginPromptVisual") is LoginPromptVisual loginPrompt)
        { artwork.RemoveChild(loginPrompt); loginPrompt.QueueFree(); }
        if (artwork.GetNodeOrNull("IpsVisual") is IpsVisual ips)
        { artwork.RemoveChild(ips); ips.QueueFree(); }
        if (artwork.GetNodeOrNull("ActiveFirewallVisual") is ActiveFirewallVisual firewall)
        { artwork.RemoveChild(firewall); firewall.QueueFree(); }
        if (artwork.GetNodeOrNull("HoneyPotVisual") is HoneyPotVisual honeyPot)
        { artwork.RemoveChild(honeyPot); honeyPot.QueueFree(); }
        if (artwork.GetNodeOrNull("IceVisual") is IceVisual iceSystem)
        { artwork.RemoveChild(iceSystem); iceSystem.QueueFree(); }
        if (artwork.GetNodeOrNull("DaemonHostVisual") is DaemonHostVisual daemonHost)
        { artwork.RemoveChild(daemonHost); daemonHost.QueueFree(); }
        if (artwork.GetNodeOrNull("SysadminVisual") is SysadminVisual sysadmin)
        { artwork.RemoveChild(sysadmin); sysadmin.QueueFree(); }
        if (WatchdogArtwork is not null)
        { artwork.RemoveChild(WatchdogArtwork); WatchdogArtwork.QueueFree(); WatchdogArtwork = null; }
        if (AnimatedArtwork is not null)
        { artwork.RemoveChild(AnimatedArtwork); AnimatedArtwork.QueueFree(); AnimatedArtwork = null; }
        if (artwork.GetNodeOrNull("IdsVisual") is IdsVisual ids)
        { artwork.RemoveChild(ids); ids.QueueFree(); }
        if (artwork.GetNodeOrNull("EncryptionAlgorithmVisual") is EncryptionAlgorithmVisual encrypted)
        { artwork.RemoveChild(encrypted); encrypted.QueueFree(); }
        if (artwork.GetNodeOrNull("RateLimiterVisual") is RateLimiterVisual limiter)
        { artwork.RemoveChild(limiter); limiter.QueueFree(); }
        if (artwork.GetNodeOrNull("SecurityLoggerVisual") is SecurityLoggerVisual logger)
        { artwork.RemoveChild(logger); logger.QueueFree(); }
        if (artwork.GetNodeOrNull("BehavioralAiVisual") is BehavioralAiVisual ai)
        { artwork.RemoveChild(ai); ai.QueueFree(); }
        if (artwork.GetNodeOrNull("NetworkSegmentationVisual") is NetworkSegmentationVisual segmentation)
        { artwork.RemoveChild(segmentation); segmentation.QueueFree(); }
        if (artwork.GetNodeOrNull("ThreatIntelVisual") is ThreatIntelVisual intel)
        { artwork.RemoveChild(intel); intel.QueueFree(); }
        if (artwork.GetNodeOrNull("RedTeamVisual") is RedTeamVisual redTeam)
        { artwork.RemoveChild(redTeam); redTeam.QueueFree(); }
        if (artwork.GetNodeOrNull("ZeroTrustVisual") is ZeroTrustVisual trust)
        { artwork.RemoveChild(trust); trust.QueueFree(); }
        // Restores the base texture's own drawing, which a previous visual may have hidden.
        artwork.SelfModulate = Colors.White;
        // Every branch needs a non-null texture, instantiates its scene over the whole artwork
        // rect, configures it and becomes AnimationVisual. When the visual reports artwork
        // available, the base texture's self-modulate alpha drops to 0, which hides its own
        // drawing but not the child visual.
        if (TemplateId == "intrusiondetectionsystem" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/IdsVisual.tscn").Instantiate<IdsVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "encryptionalgorithm" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/EncryptionAlgorithmVisual.tscn").Instantiate<EncryptionAlgorithmVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "ratelimiter" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/RateLimiterVisual.tscn").Instantiate<RateLimiterVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "securitylogger" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/SecurityLoggerVisual.tscn").Instantiate<SecurityLoggerVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "behavioralai" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/BehavioralAiVisual.tscn").Instantiate<BehavioralAiVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "networksegmentation" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/NetworkSegmentationVisual.tscn").Instantiate<NetworkSegmentationVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "threatintel" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/ThreatIntelVisual.tscn").Instantiate<ThreatIntelVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "redteam" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/RedTeamVisual.tscn").Instantiate<RedTeamVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "zerotrust" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/ZeroTrustVisual.tscn").Instantiate<ZeroTrustVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "recognizer" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/RecognizerVisual.tscn").Instantiate<RecognizerVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "aisentinel" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/AiSentinelVisual.tscn").Instantiate<AiSentinelVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "securitybot" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/SecurityBotVisual.tscn").Instantiate<SecurityBotVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "securityarchitect" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/SecurityArchitectVisual.tscn").Instantiate<SecurityArchitectVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "soc" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/SocVisual.tscn").Instantiate<SocVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "incidentresponse" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/IncidentResponseVisual.tscn").Instantiate<IncidentResponseVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "loadbalancer" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/LoadBalancerVisual.tscn").Instantiate<LoadBalancerVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "captchasystem" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/CaptchaVisual.tscn").Instantiate<CaptchaVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "portscanner" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/PortScannerVisual.tscn").Instantiate<PortScannerVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "antivirus" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/AntivirusVisual.tscn").Instantiate<AntivirusVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "acl" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/AclVisual.tscn").Instantiate<AclVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "loginprompt" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/LoginPromptVisual.tscn").Instantiate<LoginPromptVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "ips" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/IpsVisual.tscn").Instantiate<IpsVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        // The "firewall" template gets ActiveFirewallVisual, the one visual that PlayImpactRecoil
        // skips.
        if (TemplateId == "firewall" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/ActiveFirewallVisual.tscn").Instantiate<ActiveFirewallVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "honeypot" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/HoneyPotVisual.tscn").Instantiate<HoneyPotVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            // This branch and the "ice" branch test LayersAvailable rather than ArtworkAvailable.
            if (visual.LayersAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "ice" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/IceVisual.tscn").Instantiate<IceVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.LayersAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "daemonhost" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/DaemonHostVisual.tscn").Instantiate<DaemonHostVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "sysadmin" && texture is not null)
        {
            var visual = GD.Load<PackedScene>("res://Scenes/Combat/SysadminVisual.tscn").Instantiate<SysadminVisual>();
            artwork.AddChild(visual); visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); visual.Configure(texture); AnimationVisual = visual;
            if (visual.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        if (TemplateId == "watchdog" && texture is not null)
        {
            WatchdogArtwork = GD.Load<PackedScene>("res://Scenes/Combat/WatchdogVisual.tscn").Instantiate<WatchdogVisual>();
            AnimationVisual = WatchdogArtwork;
            artwork.AddChild(WatchdogArtwork);
            WatchdogArtwork.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            WatchdogArtwork.Configure(texture);
            if (WatchdogArtwork.ArtworkAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
            return;
        }
        // Black ice needs the texture to be an AtlasTexture; any other template ends here with no
        // animated visual and the base texture still shown.
        if (TemplateId != "blackice" || texture is not AtlasTexture atlas) return;
        AnimatedArtwork = GD.Load<PackedScene>("res://Scenes/Combat/BlackIceVisual.tscn").Instantiate<BlackIceVisual>();
        AnimationVisual = AnimatedArtwork;
        artwork.AddChild(AnimatedArtwork);
        AnimatedArtwork.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Converts atlas pixel coordinates into the visual's canvas space; a 1024×1024 canvas over
        // a 512×512 atlas gives scale 2, so region (64, 0, 128, 128) becomes crop (128, 0, 256,
        // 256).
        var sourceScale = AnimatedArtwork.SourceCanvasSize / atlas.Atlas.GetSize();
        AnimatedArtwork.SetCrop(new Rect2(atlas.Region.Position * sourceScale, atlas.Region.Size * sourceScale));
        // BlackIceVisual owns sole presentation once its layer artwork loads. The
        // baked atlas remains the honest fallback when a layer is unavailable.
        if (AnimatedArtwork.LayersAvailable) artwork.SelfModulate = new Color(1, 1, 1, 0);
    }
    public void SetVitals(int health, int firewall)
    {
        Health = health;
        Firewall = firewall;
        // Animation runs only while the enemy is alive and not isolated.
        if (AnimationVisual is not null) AnimationVisual.AnimationActive = health > 0 && !IsIsolated;
        // At zero health the status frame effect stops and the icons hide; SetStatuses also passes
        // an empty list while Health is at or below zero.
        if (health <= 0) { StatusEffect.Stop(); StatusIcons.Hide(); }
        // This path only exists after _Ready has moved FirewallSegments into EnemyData/DataRows.
        GetNode<FirewallSegments>("ContentContainer/Layout/EnemyData/DataRows/FirewallSegments").Display(firewall, true);
        // The maximum only grows: a card configured with max 30 and healed to 35 gets a bar
        // maximum of 35.
        _maxHealth = Mathf.Max(_maxHealth, health);
        GetNode<Label>("%Vitals").Text = $"INTEGRITY {health}"; GetNode<Label>("%Firewall").Text = $"FIREWALL {firewall}";
        GetNode<ProgressBar>("%HealthBar").MaxValue = _maxHealth;
        // Killing the old tween leaves the bar where it stopped, so the new tween starts from that
        // partial value instead of jumping.
        var bar = GetNode<ProgressBar>("%HealthBar"); _healthTween?.Kill();
        // The first call, or a call with an unchanged value, sets the bar directly with no tween.
        if (_vitalsInitialized && bar.Value != health)
        {
            double from = bar.Value;
            _healthTween = CreateTween();
            // During the 0.35 s tween the label shows the rounded in-between value; going from 20
            // to 12 it reads 16 halfway through.
            _healthTween.TweenMethod(Callable.From<double>(v =>
            { bar.Value = v; GetNode<Label>("%Vitals").Text = $"INTEGRITY {Mathf.Round(v)}"; }),
                from, (double)health, .35);
        }
        else bar.Value = health;
        _vitalsInitialized = true;
        // Rebuilds the info text with the new integrity and firewall values.
        RefreshInfo();
    }
    public void SetCompact(bool compact, float availableHeight = float.PositiveInfinity)
    {
        var title = GetNode<Label>("%Title");
        // The title is set to wrap by words and never trim, in both compact and full mode.
        title.AddThemeFontSizeOverride("font_size", 10);
        title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        title.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        title.ClipText = false;
        // Compact mode narrows the data panel and nameplate to 130 px, from 164 and 184.
        GetNode<Control>("ContentContainer/Layout/EnemyData").CustomMinimumSize = new Vector2(compact ? 130 : 164, 0);
        GetNode<Control>("ContentContainer/Layout/EnemyNameplate").CustomMinimumSize = new Vector2(compact ? 130 : 184, 0);
        CustomMinimumSize = new Vector2(compact ? 155 : 210, compact ? 220 : 290);
        // Centers the payload row on the frame's midpoint and gives it the same width as the data
        // panel, ±65 or ±82 px.
        _payloads.AnchorLeft = _payloads.AnchorRight = .5f;
        _payloads.OffsetLeft = compact ? -65 : -82;
        _payloads.OffsetRight = compact ? 65 : 82;
        var frame = GetNode<Control>("ContentContainer/Layout/Image");
        frame.CustomMinimumSize = new Vector2(0, 136);
        // The frame's minimum height is set to 136, then 136 is subtracted from the container's
        // combined minimum to estimate the height of everything except the image.
        var fixedHeight = GetNode<MarginContainer>("ContentContainer").GetCombinedMinimumSize().Y - 136;
        // The image gets the remaining height, clamped to 100–136; an available height of 260 with
        // 154 fixed gives 106, and the default infinity gives 136.
        frame.CustomMinimumSize = new Vector2(0, Mathf.Clamp(availableHeight - fixedHeight, 100, 136));
        FitArtwork();
    }
    public void SetStatuses(IReadOnlyList<StatusView> statuses, BattlePhase phase)
    {
        // A dead enemy shows no icons, but the details text is still built from the full list.
        StatusIcons.Display(Health > 0 ? statuses : Array.Empty<StatusView>(), phase);
        // Each status description is separated by a blank line in the info panel.
        _statusDetails = string.Join("\n\n", statuses.Select(s => StatusText.Describe(s, phase)));
        RefreshInfo();
        // Clearing TooltipText leaves the Info button as the only place these details appear.
        TooltipText = "";
    }
    public void SetIntent(string text, string? details = null)
    {
        // Null details become empty, which RefreshInfo omits.
        _intentDetails = details ?? "";
        GetNode<Label>("%Intent").Text = text;
        // The intent icon is chosen from the same text shown on the label.
        GetNode<TextureRect>("%IntentIcon").Texture = CombatArtwork.Intent(text);
        RefreshInfo();
    }
    private string _statusDetails = "";
    private string _payloadDetails = "";
    private string _intentDetails = "";
    public void SetCoreProgramStatuses(AdversaryBattleState enemy)
    {
        var details = new List<string>();
        // With no payloads the details stay empty, so RefreshInfo omits the INSTALLED PAYLOADS
        // section.
        if (enemy.TrojanPayloads.Count > 0)
        {
            details.Add("Trojan Payloads: " + string.Join(" + ", enemy.TrojanPayloads) +
                " base damage. Another normal Program hit detonates all using current modifiers. Trojan, Infection, Loot and Firewall-only effects do not trigger.");
        }
        // Old icons are detached at once, so the new children added below do not collide with them
        // by name.
        foreach (var child in _payloads.GetChildren()) { _payloads.RemoveChild(child); child.QueueFree(); }
        int count = enemy.TrojanPayloads.Count;
        // One slot per 26 px of frame width (a 24 px icon plus spacing), at least 1; a 210 px
        // frame gives 8.
        int slots = Mathf.Max(1, (int)(GetNode<Control>("ContentContainer/Layout/Image").Size.X / 26));
        // On overflow, one slot is given up for the "+N" label: 10 payloads with 8 slots show 7
        // icons and "+3", and with a single slot, 3 payloads show only "+3".
        int icons = count > slots ? Mathf.Max(0, slots - 1) : count;
        for (int i = 0; i < icons; i++)
        {
            var icon = new TextureRect { Name = $"Payload{i}", Texture = CombatArtwork.Load("Combat/Icons/payload"),
                CustomMinimumSize = new(24, 24), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
            _payloads.AddChild(icon);
        }
        if (icons < count)
        {
            _payloads.AddChild(new Label { Text = $"+{count - icons}", MouseFilter = MouseFilterEnum.Ignore });
        }
        _payloadDetails = string.Join("\n", details);
        RefreshInfo();
        TooltipText = "";
    }
    public void SetInteraction(bool enabled, bool selected)
    {
        // Isolation overrides both flags, whatever the caller passes.
        _enabled = enabled && !IsIsolated;
        IsSelected = selected && !IsIsolated; MouseDefaultCursorShape = _enabled ? CursorShape.PointingHand : CursorShape.Arrow;
        GetNode<DecorativeFrame>("%DecorativeFrame").Hide();
    }
    public void SetIsolated(bool isolated, int turns)
    {
        // The label is updated even when un-isolating, though the panel is then hidden.
        _isolationLabel.Text = $"ISOLATED · {turns}";
        IsIsolated = isolated;
        if (AnimationVisual is not null) AnimationVisual.AnimationActive = Health > 0 && !isolated;
        GetNode<Control>("ContentContainer").Show();
        // Isolation dims the art to 18%, hides the data panel completely and fades the nameplate
        // to 25%.
        GetNode<TextureRect>("%Artwork").Modulate = new Color(1, 1, 1, isolated ? .18f : 1);
        GetNode<Control>("ContentContainer/Layout/EnemyData").Modulate = new Color(1, 1, 1, isolated ? 0 : 1);
        GetNode<Control>("ContentContainer/Layout/EnemyNameplate").Modulate = new Color(1, 1, 1, isolated ? .25f : 1);
        // Status icons are shown again only if badges actually exist, so un-isolating an enemy
        // without statuses keeps them hidden.
        StatusIcons.Visible = !isolated && StatusIcons.GetChildren().OfType<StatusBadge>().Any(); _payloads.Visible = !isolated;
        Info.Visible = !isolated;
        // Closes any open details panel, since the button is hidden while isolated.
        if (isolated) Info.HideDetails();
        GetNode<DecorativeFrame>("%DecorativeFrame").Hide();
        _isolationPanel.Visible = isolated;
        // Un-isolating does not turn interaction back on; that takes a later SetInteraction call.
        if (isolated) { StatusEffect.Stop(); _enabled = false; IsSelected = false; }
    }
    private void RefreshInfo()
    {
        // Reads the title and intent from their labels. The intent details, status, payload and
        // passive sections are each added only when their text is non-empty.
        Info.Details = $"{GetNode<Label>("%Title").Text}\n{Description}\nINTEGRITY: {Health}\nFIREWALL: {Firewall}\n\nNEXT ACTION\n{GetNode<Label>("%Intent").Text}" +
            (_intentDetails.Length > 0 ? "\n" + _intentDetails : "") +
            (_statusDetails.Length > 0 ? "\n\nACTIVE STATUSES\n" + _statusDetails : "") +
            (_payloadDetails.Length > 0 ? "\n\nINSTALLED PAYLOADS\n" + _payloadDetails : "") +
            (_passive.Text.Length > 0 ? "\n\nPASSIVE SYSTEMS\n" + _passive.Text : "");
    }
    public override void _Process(double delta)
    {
        // Recoil runs first, then the platform tint is chosen by priority: isolated, selected,
        // hovered while enabled, then idle.
        UpdateImpactRecoil(delta);
        // The selected alpha pulses between 0.64 and 1.0 at 5 rad/s, a period of about 1.26 s;
        // channels above 1 brighten the platform texture beyond its own color.
        _pulse += (float)delta; _platform.Modulate = IsIsolated ? new Color(.35f, .55f, .6f, .12f) :
            IsSelected ? new Color(.65f, 1.5f, 1.6f, .82f + .18f * Mathf.Sin(_pulse * 5)) :
            _enabled && GetGlobalRect().HasPoint(GetGlobalMousePosition()) ? new Color(.65f, 1.3f, 1.4f, 1) : new Color(.55f, .75f, .8f, .55f);
    }
}
