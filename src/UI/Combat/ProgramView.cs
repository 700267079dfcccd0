/*
 * Renders one combat program card as either a full-size choosable card or a compact RAM slot.
 * Configure fills it from a program, and ConfigureEmpty turns it into a blank slot.
 * RefreshAvailability recomputes the cost label, its colour and the Info details, then reapplies
 * SetInteraction, which works out CanSelect and IsSelected from usability or copy eligibility.
 * RefreshFrameState runs every frame and drives the shader glow, the disabled strength and the
 * selection frame. _Ready must run before anything else, because it creates Info, StatusEffect and
 * the materials that the other methods use.
 */
using Godot;
using CyberHacker.Combat;
using CyberHacker.Data;

namespace CyberHacker.UI.Combat;

public partial class ProgramView : Control
{
  /// <summary>
  /// Emitted by Select only while CanSelect holds and the node is inside the tree.
  /// </summary>
  [Signal] public delegate void ProgramSelectedEventHandler(string programId, int slot);
  /// <summary>
  /// Raised only by a double left click on a compact card, after Select has already run.
  /// </summary>
  [Signal] public delegate void ExecuteRequestedEventHandler(string programId, int slot);
  public string ProgramId { get; private set; } = "";
  public int Slot { get; private set; }
  public bool CanSelect { get; private set; }
  public bool IsSelected { get; private set; }
  public bool IsEmpty { get; private set; }
  public int InstanceId { get; set; }
  /// <summary>
  /// Looked up by path on every access instead of being cached.
  /// </summary>
  public CrtProgramReveal Reveal => GetNode<CrtProgramReveal>("Reveal");
  public StatusFrameEffect StatusEffect { get; private set; } = null!;
  public ProgramInfoButton Info { get; private set; } = null!;
  /// <summary>
  /// Comes from availability.CanAttempt and decides eligibility whenever copy selection is off.
  /// </summary>
  private bool _usable;
  private bool _compact;
  private ProgramSelectionFrame _selectionFrame = null!;
  private ShaderMaterial _frameState = null!;
  private ShaderMaterial _artworkState = null!;
  /// <summary>
  /// ConfigureEmpty leaves this set, so RefreshAvailability depends on IsEmpty to skip empty slots.
  /// </summary>
  private GameProgram? _displayProgram;
  /// <summary>
  /// The latest availability base cost; DisplayDamagePreview multiplies it for all-power programs.
  /// </summary>
  private int _previewPower;
  /// <summary>
  /// While this is true, _copyEligible replaces _usable as the eligibility test in SetInteraction
  /// and RefreshFrameState.
  /// </summary>
  private bool _copySelection;
  private bool _copyEligible;
  /// <summary>
  /// Stored so that RefreshAvailability and focus changes can rerun SetInteraction with the same
  /// enabled state.
  /// </summary>
  private bool _interactionEnabled;
  /// <summary>
  /// Info text without the phishing line, so DisplayPhishing can append its line again without
  /// repeats stacking up.
  /// </summary>
  private string _baseDetails = "";
  /// <summary>
  /// Null until DisplayPhishing runs; RefreshAvailability uses it to add the phishing line back
  /// after rebuilding details.
  /// </summary>
  private int? _phishingPayout;
  private bool _phishingLocked;
  private Label _retainBadge = null!;

  /// <summary>
  /// The content minimum plus the inset on both sides: 16+16=32 when compact, 24+24=48 otherwise,
  /// which matches SetContentInset. The result is zero while the content node is missing.
  /// </summary>
  public override Vector2 _GetMinimumSize()
    => GetNodeOrNull<MarginContainer>("Reveal/Clip/Visual/ContentContainer") is { } content ? content.GetCombinedMinimumSize() + new Vector2(_compact ? 32 : 48, _compact ? 32 : 48) : Vector2.Zero;
  public override void _Ready()
  {
    CombatArtwork.IgnoreChildren(this);
    var shader = GD.Load<Shader>("res://Assets/Shaders/ProgramFrameState.gdshader");
    // Both materials share one shader, so the frame and the artwork can take separate
    // disabled_strength values.
    _frameState = new() { Shader = shader };
    _artworkState = new() { Shader = shader };
    // Only the frame material samples a single colour.
    _frameState.SetShaderParameter("single_sample_color", true);
    var decorativeFrame = GetNode<DecorativeFrame>("%DecorativeFrame");
    decorativeFrame.Texture = CombatArtwork.Load("Combat/Frames/program_frame");
    decorativeFrame.Material = _frameState;
    GetNode<TextureRect>("%Artwork").Material = _artworkState;
    _selectionFrame = new ProgramSelectionFrame { Name = "SelectionFrame", Visible = false };
    AddChild(_selectionFrame);
    // Placed directly after the decorative frame in child order, so it draws over that frame.
    MoveChild(_selectionFrame, decorativeFrame.GetIndex() + 1);
    _selectionFrame.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    StatusEffect = new() { Name = "StatusEffect" };
    AddChild(StatusEffect);
    // Card gives the Info button a reference back to this view; it sits 2 px inside the image's
    // top-left corner.
    Info = new() { Name = "Info", Card = this, Size = new(20, 20), Position = new(2, 2) };
    GetNode<Control>("%Image").AddChild(Info);
    // Stays hidden until SetRetained(true) is called.
    _retainBadge = new Label { Name = "RetainBadge", Text = "RETAIN", TooltipText = "RETAIN • Remains in RAM until executed or moved.", MouseFilter = MouseFilterEnum.Ignore, Modulate = new("8cf4ca"), Visible = false };
    _retainBadge.AddThemeFontSizeOverride("font_size", 12);
    GetNode<Control>("%Image").AddChild(_retainBadge);
    _retainBadge.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomLeft);
    // Anchored bottom-left, which gives a 74×18 px box (80−6 wide, −2−(−20) high) that ends 2 px
    // above the bottom edge.
    _retainBadge.OffsetLeft = 6; _retainBadge.OffsetTop = -20; _retainBadge.OffsetRight = 80; _retainBadge.OffsetBottom = -2;
    var badge = new RamPowerBadge { Name = "PowerBadge" };
    GetNode<Control>("%Image").AddChild(badge);
    GetNode<TextureRect>("%Artwork").OffsetLeft = 20;
    GetNode<TextureRect>("%Artwork").OffsetRight = -20;
    // The badge tracks the cost label; RefreshAvailability calls FitValue after it changes that
    // label's text.
    badge.Attach(GetNode<Label>("%Cost"));
    // Keeps the card's minimum size in step with its content; _ExitTree removes this hook.
    GetNode<MarginContainer>("Reveal/Clip/Visual/ContentContainer").MinimumSizeChanged += UpdateMinimumSize;
    GetNode<Button>("%Select").MouseFilter = MouseFilterEnum.Stop;
    GetNode<Button>("%Select").Pressed += Select;
    FocusMode = FocusModeEnum.All;
    // During copy selection, gaining or losing focus reruns SetInteraction, so the selection frame
    // follows focus.
    FocusEntered += RefreshCopyFocus; FocusExited += RefreshCopyFocus;
  }
  public override void _ExitTree()
  { GetNode<Button>("%Select").Pressed -= Select; GetNode<MarginContainer>("Reveal/Clip/Visual/ContentContainer").MinimumSizeChanged -= UpdateMinimumSize; }
  private void Select() { if (CanSelect && IsInsideTree()) EmitSignal(SignalName.ProgramSelected, ProgramId, Slot); }
  public override void _GuiInput(InputEvent input)
  {
    // Only compact cards take input directly; full cards choose through the Select button, which
    // is hidden when compact.
    if (!_compact || !CanSelect || !IsInsideTree()) return;
    if (input.IsActionPressed("ui_accept")) { Select(); AcceptEvent(); return; }
    if (input is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left && mouse.Pressed)
    { Select(); GrabFocus(); if (mouse.DoubleClick && CanSelect) EmitSignal(SignalName.ExecuteRequested, ProgramId, Slot); AcceptEvent(); }
  }
  public void Configure(GameProgram program, int slot, ProgramAvailability availability, bool compact = false)
  {
    // Clearing the payout stops a reused card from showing an earlier phishing state.
    _displayProgram = program; _phishingPayout = null;
    var fallback = GetNode<Label>("%Fallback");
    // ConfigureEmpty moves the fallback label over the whole visual; this puts it back inside the
    // image area.
    if (fallback.GetParent() != GetNode<Control>("%Image")) fallback.Reparent(GetNode<Control>("%Image"));
    fallback.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); fallback.Text = "[ EXECUTABLE ]"; IsEmpty = false; FocusMode = compact ? FocusModeEnum.All : FocusModeEnum.None; GetNode<DecorativeFrame>("%DecorativeFrame").Visible = true;
    GetNode<DecorativeFrame>("%DecorativeFrame").Texture = CombatArtwork.Load("Combat/Frames/program_frame");
    ProgramId = program.Id; Slot = slot; _usable = availability.CanAttempt; _compact = compact;
    GetNode<Label>("%Title").Text = program.Name + (program.Level > 1 ? " ★" : "");
    GetNode<Label>("%Title").TextOverrunBehavior = compact ? TextServer.OverrunBehavior.TrimEllipsis : TextServer.OverrunBehavior.NoTrimming;
    GetNode<Label>("%Title").AutowrapMode = compact ? TextServer.AutowrapMode.Off : TextServer.AutowrapMode.WordSmart;
    GetNode<Label>("%Title").ClipText = compact; GetNode<Label>("%Title").CustomMinimumSize = new(0, compact ? 20 : 44);
    GetNode<Control>("%Image").GetNode<Control>("PowerBadge").Show();
    // Compact cards show the inline effect summary as BBCode; full cards show the summary and
    // description as plain text.
    GetNode<RichTextLabel>("%Details").Text = (compact ? InlineCombatEffects.Program(program, null, null, false) : ProgramText.Summary(program, true)) + (compact ? "" : "\n" + program.Description); GetNode<RichTextLabel>("%Details").BbcodeEnabled = compact;
    GetNode<RichTextLabel>("%Details").ScrollActive = false;
    GetNode<RichTextLabel>("%Details").AddThemeConstantOverride("line_separation", compact ? -4 : 0);
    GetNode<ScrollContainer>("%DetailScroll").CustomMinimumSize = new(0, compact ? 30 : 64);
    GetNode<ScrollContainer>("%DetailScroll").SizeFlagsVertical = compact ? SizeFlags.Fill : SizeFlags.ExpandFill;
    GetNode<RichTextLabel>("%Details").CustomMinimumSize = new(0, compact ? 30 : 34);
    GetNode<ScrollContainer>("%DetailScroll").VerticalScrollMode = compact ? ScrollContainer.ScrollMode.Disabled : ScrollContainer.ScrollMode.Auto;
    GetNode<ScrollContainer>("%DetailScroll").MouseFilter = compact ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
    GetNode<ScrollContainer>("%DetailScroll").GetVScrollBar().MouseFilter = MouseFilterEnum.Stop;
    TooltipText = "";
    // The icon is the first match in this order: credit steal, payload, damage, shield, and
    // otherwise the generic program icon.
    Info.EffectIcon = CombatArtwork.Load("Combat/Icons/" + (program.Effect.GetValueOrDefault() == ProgramEffect.StealCredits ? "credits" : program.PayloadDamage != null ? "payload" : program.Damage != null ? "damage" : program.ShieldAmount != null ? "firewall" : "program"));
    // Runs after _compact and _usable are set, because the compact details note and SetInteraction
    // read them.
    RefreshAvailability(availability); Info.Visible = compact;
    CombatTypography.Apply(this);
    var art = CombatArtwork.Program(program);
    GetNode<TextureRect>("%Artwork").Texture = art;
    CombatArtwork.ApplyArtworkFilter(GetNode<TextureRect>("%Artwork"));
    GetNode<TextureRect>("%Artwork").OffsetTop = compact ? 0 : 24;
    GetNode<TextureRect>("%Artwork").OffsetLeft = compact ? 0 : 20; GetNode<TextureRect>("%Artwork").OffsetRight = compact ? 0 : -20;
    Info.ZIndex = 2; GetNode<Control>("%Image").GetNode<Control>("PowerBadge").ZIndex = 2;
    GetNode<Label>("%Fallback").Visible = art is null;
    GetNode<Control>("%Image").Visible = true; GetNode<Control>("%Image").CustomMinimumSize = new Vector2(0, compact ? 64 : 108); SetContentInset(compact);
    GetNode<RichTextLabel>("%Details").AddThemeFontSizeOverride("normal_font_size", compact ? 12 : 14);
    var contentMargin = GetNode<MarginContainer>("Reveal/Clip/Visual/ContentContainer");
    contentMargin.AddThemeConstantOverride("margin_top", compact ? 4 : 0);
    contentMargin.AddThemeConstantOverride("margin_bottom", 0);
    GetNode<Button>("%Select").Visible = !compact;
    // Full cards get a fixed 230×288 minimum size.
    if (!compact) { CustomMinimumSize = new(230, 288); GetNode<Control>("%Image").CustomMinimumSize = new(0, 88); }
  }
  public void DisplayPhishing(int payout, bool locked)
  {
    // Any card whose program id is not phishingattack ignores this call.
    if (ProgramId != "phishingattack") return; _phishingPayout = payout; _phishingLocked = locked;
    var text = locked ? "ACCESS LOCKED" : $"STEAL {payout} CR";
    GetNode<RichTextLabel>("%Details").Text = text; Info.Details = $"{_baseDetails}\nSERVER EXTRACTION: {text}\nEach successful extraction doubles the next payout until access locks.";
  }
  public void RefreshAvailability(ProgramAvailability availability)
  {
    var program = _displayProgram; if (program == null || IsEmpty) return; _usable = availability.CanAttempt; _previewPower = availability.BaseCost;
    // The cost shows as X for all-power programs, ? for random cost, and the numeric base cost
    // otherwise.
    var priceText = program.AllPowerMultiplier != null ? "X" : availability.RandomCost ? "?" : availability.BaseCost.ToString();
    GetNode<Label>("%Cost").Text = priceText; GetNode<Label>("%Cost").TooltipText = "";
    GetNode<Control>("%Image").GetNode<RamPowerBadge>("PowerBadge").FitValue();
    // The colour is neutral for all-power programs or an unchanged cost, green when cheaper and
    // orange when dearer; for example, PowerCost 3 with BaseCost 2 shows green.
    GetNode<Label>("%Cost").AddThemeColorOverride("font_color", program.AllPowerMultiplier != null || availability.BaseCost == program.PowerCost ? new("e1f7fa") : availability.BaseCost < program.PowerCost ? new("75e6b7") : new("ff9969"));
    _baseDetails = ProgramText.Details(program, priceText, program.Effect.GetValueOrDefault() == ProgramEffect.StealCredits ? "Hostile server" : PlayerText.Target(program.Targets));
    if (_compact && program.AllPowerMultiplier != null && CoreProgramEffectText.Read(program) == null) _baseDetails += "\nThe RAM preview includes active outgoing damage modifiers.";
    if (availability.Reason != null) _baseDetails += "\n" + availability.Reason;
    Info.Details = _baseDetails;
    // Adds the phishing line back, because _baseDetails was just rebuilt without it.
    if (_phishingPayout is int payout) DisplayPhishing(payout, _phishingLocked);
    // Reapplies the stored interaction state so the new _usable value takes effect at once.
    SetInteraction(_interactionEnabled, IsSelected);
  }
  public void DisplayDamagePreview(ProgramDamagePreview preview)
  { var label = GetNode<RichTextLabel>("%Details"); label.Modulate = Colors.White; if (!_compact || _displayProgram == null || preview == null) return;
    // All-power programs use multiplier × previewed power (2 × 3 = 6); other programs use flat
    // Damage, or 0 when they have none.
    int baseDamage = _displayProgram.AllPowerMultiplier is int m ? m * _previewPower : _displayProgram.Damage ?? 0;
    label.Text = InlineCombatEffects.Program(_displayProgram, preview.Damage, _previewPower, preview.Shared);
    // Turns green only when modifiers change the damage away from that base.
    if (preview.Damage != baseDamage) label.Modulate = new("7cf7c5");
    label.TooltipText = "Current outgoing direct damage. Target Vulnerability, Firewall and armed Payloads resolve on hit."; }
  public void ConfigureEmpty(int slot)
  {
    // Clears status, retain badge, reveal and instance id, so an empty slot carries nothing from
    // the previous program.
    StatusEffect.Display(StatusEnergy.None, false);
    SetRetained(false);
    Reveal.Settle();
    InstanceId = 0;
    FocusMode = FocusModeEnum.None; ProgramId = ""; Slot = slot; IsEmpty = true; _usable = false;
    // Empty slots always use the compact layout and insets.
    _compact = true; SetContentInset(true); GetNode<Control>("%Image").CustomMinimumSize = new Vector2(0, 64); GetNode<ScrollContainer>("%DetailScroll").CustomMinimumSize = new(0, 30);
    GetNode<Label>("%Title").Text = "";
    GetNode<Label>("%Cost").Text = ""; GetNode<Control>("%Image").GetNode<Control>("PowerBadge").Hide();
    GetNode<RichTextLabel>("%Details").Text = ""; GetNode<RichTextLabel>("%Details").Modulate = Colors.White;
    GetNode<TextureRect>("%Artwork").Texture = null;
    CombatArtwork.ApplyArtworkFilter(GetNode<TextureRect>("%Artwork"));
    GetNode<Label>("%Fallback").Text = "";
    // Moved out of the image area so the blank label covers the whole card visual.
    var fallback = GetNode<Label>("%Fallback"); if (fallback.GetParent() != GetNode<Control>("Reveal/Clip/Visual")) fallback.Reparent(GetNode<Control>("Reveal/Clip/Visual"));
    fallback.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    GetNode<Label>("%Fallback").Show();
    GetNode<Button>("%Select").Hide(); TooltipText = ""; Info.Hide(); Info.HideDetails(); SetInteraction(false, false);
  }
  public void SetInteraction(bool enabled, bool selected) {
    _interactionEnabled = enabled;
    var eligible = _copySelection ? _copyEligible : _usable;
    // Empty or ineligible cards are never selectable or selected, whatever the arguments say.
    CanSelect = enabled && eligible && !IsEmpty; IsSelected = selected && !IsEmpty && eligible;
    // Only non-empty compact cards take focus, and during copy selection only those that can be
    // selected.
    FocusMode = _compact && (!_copySelection || CanSelect) && !IsEmpty ? FocusModeEnum.All : FocusModeEnum.None;
    // The button text follows the raw selected argument, not IsSelected.
    var button = GetNode<Button>("%Select"); button.Disabled = !CanSelect; button.Text = selected ? "PROGRAM SELECTED" : "CHOOSE";
    MouseDefaultCursorShape = CanSelect ? CursorShape.PointingHand : CursorShape.Arrow;
    RefreshFrameState();
    // Ineligible compact content is dimmed to a grey-blue tint.
    if (_compact) GetNode<MarginContainer>("Reveal/Clip/Visual/ContentContainer").Modulate = eligible ? Colors.White : new Color(0.55f, 0.62f, 0.65f);
    if (_compact) GetNode<DecorativeFrame>("%DecorativeFrame").Modulate = IsEmpty ? new Color(0.55f, 0.62f, 0.65f) : Colors.White;
  }
  private void SetContentInset(bool compact) { var inset = compact ? 16 : 24; Reveal.OffsetLeft = Reveal.OffsetTop = inset; Reveal.OffsetRight = Reveal.OffsetBottom = -inset; }
  /// <summary>
  /// Runs every frame because hover comes from polling the mouse position, not from enter and exit
  /// events.
  /// </summary>
  public override void _Process(double delta) => RefreshFrameState();
  private void RefreshFrameState()
  {
    // Guards against calls that arrive before _Ready has created the material.
    if (_frameState == null) return;
    // The frame shows for a selected eligible card, or for the focused selectable card during copy
    // selection.
    var eligible = _copySelection ? _copyEligible : _usable; var showSelectionFrame = eligible && (IsSelected || (_copySelection && CanSelect && HasFocus()));
    // A faint 0.1 glow marks hover or focus on a selectable card when the selection frame is not
    // showing.
    var glow = !showSelectionFrame && CanSelect && (HasFocus() || GetGlobalRect().HasPoint(GetGlobalMousePosition())) ? .1f : 0f;
    _selectionFrame.Visible = showSelectionFrame;
    // Empty slots are greyed by modulate below rather than by the disabled shader strength.
    var disabled = !IsEmpty && !eligible ? 1f : 0f;
    GetNode<DecorativeFrame>("%DecorativeFrame").Modulate = IsEmpty ? new Color(0.55f, 0.62f, 0.65f) : Colors.White;
    _frameState.SetShaderParameter("glow_strength", glow); _frameState.SetShaderParameter("disabled_strength", disabled); _artworkState.SetShaderParameter("disabled_strength", disabled);
  }
  public void SetCopySelection(bool active, bool eligible)
  { _copySelection = active; _copyEligible = eligible; Info.Disabled = active; Info.FocusMode = active ? FocusModeEnum.None : FocusModeEnum.All; if (active) Info.HideDetails(); }
  /// <summary>
  /// Passes the current CanSelect as the enabled flag, which refreshes focus mode and frame without
  /// changing eligibility.
  /// </summary>
  private void RefreshCopyFocus() { if (_copySelection) SetInteraction(CanSelect, IsSelected); }
  public void SetRetained(bool retained)
  { if (_retainBadge is not null) { _retainBadge.Visible = retained; _retainBadge.TooltipText = ""; } }
}
