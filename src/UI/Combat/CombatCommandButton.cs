/*
 * Button that draws its look from textures under Combat/Buttons named by Graphic: a nine-patch
 * border over a stretched slice of the same texture, with every built-in stylebox emptied so only
 * these show. _Ready loads the textures and builds both children, so Graphic must be set before
 * the node enters the tree. _Draw swaps the border texture and tint for the current state, and
 * SetGuidance runs a looping Modulate pulse that is stopped when the node leaves the tree.
 */
using Godot;

namespace CyberHacker.UI.Combat;

// Divider-to-divider asset scale; the tiled mid thickness adapts to combat text size and padding.
public partial class CombatCommandButton : Button
{
    /// <summary>
    /// The default also gets a wider minimum width, 224 instead of 160.
    /// </summary>
    [Export] public string Graphic { get; set; } = "execute_module";
    NinePatchRect _border;
    Texture2D _normal, _pressed;
    Tween _guidance;

    public override void _Ready()
    {
        _normal = CombatArtwork.Load("Combat/Buttons/" + Graphic);
        _pressed = CombatArtwork.Load("Combat/Buttons/" + Graphic + "_pressed");
        CustomMinimumSize = new Vector2(Graphic == "execute_module" ? 224 : 160, 44);
        AddThemeFontSizeOverride("font_size", 15);
        // Empty styleboxes still carry content margins, so the label keeps its padding inside the
        // border.
        var empty = new StyleBoxEmpty { ContentMarginLeft = 22, ContentMarginRight = 22, ContentMarginTop = 10, ContentMarginBottom = 10 };
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" }) AddThemeStyleboxOverride(state, empty);
        // Focus is shown by the border tint in _Draw instead.
        AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        _border = new NinePatchRect
        {
            Name = "SurfaceBorder",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Texture = _normal,
            DrawCenter = false,
            PatchMarginLeft = 20,
            PatchMarginRight = 20,
            PatchMarginTop = 14,
            PatchMarginBottom = 14
        };
        // Fills the button inset 12 px horizontally and 10 px vertically, stretching region (80,
        // 20, 10, 50) of the normal texture. ShowBehindParent draws it below the button's own
        // text.
        var interior = new TextureRect
        {
            Name = "AssetInterior",
            ShowBehindParent = true,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Texture = new AtlasTexture { Atlas = _normal, Region = new Rect2(80, 20, 10, 50) },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale
        };
        AddChild(interior);
        interior.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        interior.OffsetLeft = 12; interior.OffsetRight = -12; interior.OffsetTop = 10; interior.OffsetBottom = -10;
        // Added after the interior so the border draws on top of it.
        AddChild(_border);
        _border.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }
    public bool GuidanceActive => _guidance != null;
    public void SetGuidance(bool active)
    {
        // Repeating the current state does nothing, so an active pulse is not restarted.
        if (active == GuidanceActive) return;
        _guidance?.Kill();
        _guidance = null;
        Modulate = Colors.White;
        if (!active) return;
        // SetLoops with no count loops forever; each 2.2 s cycle brightens above white and
        // returns.
        _guidance = CreateTween().SetLoops();
        _guidance.TweenProperty(this, "modulate", new Color(1.18f, 1.18f, 1.12f), 1.1).SetTrans(Tween.TransitionType.Sine);
        _guidance.TweenProperty(this, "modulate", Colors.White, 1.1).SetTrans(Tween.TransitionType.Sine);
    }
    public override void _ExitTree() => SetGuidance(false);
    public override void _Draw()
    {
        // The border exists only after _Ready, so an earlier redraw skips the work.
        if (_border == null) return;
        // A missing pressed texture falls back to the normal one, and a disabled button always
        // shows normal.
        _border.Texture = ButtonPressed && !Disabled ? _pressed ?? _normal : _normal;
        _border.Modulate = Disabled ? new Color(.4f, .45f, .48f, .6f) : HasFocus() || IsHovered() ? new Color(1.2f, 1.2f, 1.2f) : Colors.White;
    }
}
