/*
 * A flat Button that draws a nine-patch surface texture chosen by Kind behind its text. It sizes
 * itself to fit its label and refits whenever Text changes. The surface is tinted by state:
 * disabled, pressed, then focus or hover. A focused, enabled button also gets an underline.
 */
using Godot;

namespace CyberHacker.UI;

public partial class SharedButton : Button
{
    [Export] public SharedButtonKind Kind { get; set; }
    [Export] public bool Compact { get; set; }
    NinePatchRect _surface = null!;
    string _lastText = "";

    public override void _Ready()
    {
        SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        ClipText = true; TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; Flat = true;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        foreach (string style in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" })
            AddThemeStyleboxOverride(style, SharedArtwork.Padding(Compact ? 28 : 24, 12));
        AddThemeFontSizeOverride("font_size", Compact ? 14 : 17);
        AddThemeColorOverride("font_color", new Color("e1f7fa")); AddThemeColorOverride("font_disabled_color", new Color("8ba3ad"));
        FitLabel();
        _surface = new NinePatchRect {
            Name="Surface", ShowBehindParent=true, MouseFilter=MouseFilterEnum.Ignore, Scale=new Vector2(.5f,.5f),
            PatchMarginLeft=36, PatchMarginRight=36, PatchMarginTop=24, PatchMarginBottom=24,
            TextureFilter=CanvasItem.TextureFilterEnum.LinearWithMipmaps,
        };
        // SetKind runs only after _surface exists, because SetKind skips loading the texture while
        // _surface is null.
        AddChild(_surface); Resized += Layout; SetKind(Kind); Layout();
    }
    public void SetKind(SharedButtonKind kind)
    {
        Kind = kind;
        // The texture path comes from the lowercased enum name; for example, Success loads
        // Buttons/button_success.png.
        if (_surface != null) _surface.Texture = GD.Load<Texture2D>($"{SharedArtwork.Root}Buttons/button_{kind.ToString().ToLowerInvariant()}.png");
        QueueRedraw();
    }
    void FitLabel()
    {
        _lastText = Text;
        int limit = Compact ? 100 : 180;
        // If no font is available, the width falls back to 100 or 180.
        float width = GetThemeFont("font")?.GetStringSize(Text, HorizontalAlignment.Left, -1, GetThemeFontSize("font_size")).X ?? limit;
        // Adds 56 for padding, then clamps. A 100 px label gives 156 wide by 52 high when not
        // compact, and the width never exceeds 420.
        CustomMinimumSize = new Vector2(Mathf.Clamp(width + 56, Compact ? 42 : 52, 420), Compact ? 42 : 52);
    }
    /// <summary>
    /// Text has no change event here, so it is polled every frame.
    /// </summary>
    public override void _Process(double delta) { if (_lastText != Text) FitLabel(); }
    /// <summary>
    /// The surface is drawn at half scale, so doubling the size covers the button.
    /// </summary>
    void Layout() => _surface.Size = Size * 2;
    public override void _Draw()
    {
        if (_surface == null) return;
        _surface.Modulate = Disabled ? new Color(.55f,.6f,.65f) : ButtonPressed ? new Color(.75f,.9f,.95f) :
            HasFocus() || IsHovered() ? new Color(1.2f,1.2f,1.2f) : Colors.White;
        if (HasFocus() && !Disabled) DrawLine(new Vector2(22, Size.Y - 12), new Vector2(Size.X - 22, Size.Y - 12), new Color("75e6ed"), 2);
    }
    public override void _ExitTree() { Resized -= Layout; }
}
