/*
 * A menu button that draws its own artwork. _Ready replaces every style state with one empty
 * stylebox, sets fonts and colors, then adds a nine-patch background child and an icon child and
 * lays them out again on each resize. SetPrimary picks the background texture and minimum height,
 * and can be called before _Ready: it then only stores the flag, which _Ready applies later. _Draw
 * tints the children by state and draws the "continue" arrow and a focus underline.
 */
using Godot;

namespace CyberHacker.UI.Menu;

public partial class MenuAction : Button
{
  const string Root = "res://Assets/Images/Menu/Buttons/";
  NinePatchRect _surface;
  TextureRect _icon;
  /// <summary>
  /// "continue" and "" load no texture; any other value loads Root + IconName + ".png".
  /// </summary>
  [Export] public string IconName { get; set; } = "";
  [Export] public bool Compact { get; set; }
  public bool IsPrimary { get; private set; }

  public override void _Ready()
  {
    Alignment = Compact ? HorizontalAlignment.Center : HorizontalAlignment.Left;
    Flat = true;
    MouseDefaultCursorShape = CursorShape.PointingHand;
    TextureFilter = TextureFilterEnum.LinearWithMipmaps;
    StyleBoxEmpty style = new()
    {
      ContentMarginLeft = Compact ? 22 : 62,
      ContentMarginRight = 22,
      ContentMarginTop = 12,
      ContentMarginBottom = 12
    };
    // One empty stylebox for all states hides the default frames; the 62-pixel left margin leaves
    // room for the icon.
    foreach (string state in new[] { "normal", "hover", "hover_pressed", "pressed", "disabled", "focus" })
      AddThemeStyleboxOverride(state, style);
    AddThemeFontSizeOverride("font_size", Compact ? 14 : 18);
    AddThemeColorOverride("font_color", new Color("cce0e6"));
    AddThemeColorOverride("font_hover_color", new Color("efffff"));
    AddThemeColorOverride("font_focus_color", new Color("efffff"));
    AddThemeColorOverride("font_disabled_color", new Color("8ba3ad"));

    _surface = Surface("Surface", true);
    _icon = new()
    {
      Name = "Icon",
      Texture = IconName == "continue" || IconName == ""
              ? null : GD.Load<Texture2D>(Root + IconName + ".png"),
      ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
      StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
      MouseFilter = MouseFilterEnum.Ignore
    };
    AddChild(_icon);
    Resized += LayoutArtwork;
    SetPrimary(IsPrimary);
    LayoutArtwork();
  }

  /// <summary>
  /// The rect is half scale and is sized to twice the button in LayoutArtwork, so its patch margins
  /// show at half size.
  /// </summary>
  NinePatchRect Surface(string name, bool center)
  {
    NinePatchRect rect = new()
    {
      Name = name,
      MouseFilter = MouseFilterEnum.Ignore,
      ShowBehindParent = true,
      Scale = new Vector2(.5f, .5f),
      DrawCenter = center,
      PatchMarginLeft = 48,
      PatchMarginRight = 48,
      PatchMarginTop = 36,
      PatchMarginBottom = 36
    };
    AddChild(rect);
    return rect;
  }

  void LayoutArtwork()
  {
    // For example, a 300x54 button gets a 600x108 rect, which shows as 300x54.
    _surface.Size = Size * 2;
    // Centers the 28-pixel icon vertically: at height 54, y is 13.
    _icon.Position = new Vector2(22, (Size.Y - 28) * .5f);
    _icon.Size = new Vector2(28, 28);
  }

  public void SetPrimary(bool primary)
  {
    IsPrimary = primary;
    // Compact buttons are 42 high; otherwise primary buttons are 64 and secondary buttons are 54.
    CustomMinimumSize = new Vector2(0, Compact ? 42 : (primary ? 64 : 54));
    // Before _Ready there is no surface yet, so only the flag and size are kept.
    if (_surface is null) return;
    string file = primary ? "primary" : "secondary";
    _surface.Texture = GD.Load<Texture2D>(Root + file + ".png");
    QueueRedraw();
  }

  public override void _Draw()
  {
    if (_surface is null) return;
    // Disabled wins, then pressed, then hover or focus; values above 1 brighten the texture.
    _surface.Modulate = Disabled ? new(.65f,.72f,.75f,1)
      : ButtonPressed ? new(.8f,1,1,1) : (IsHovered() || HasFocus() ? new(1.2f,1.3f,1.3f,1) : Colors.White);
    _icon.Modulate = Disabled ? new(.65f,.72f,.75f,1) : Colors.White;
    // The arrow stands in for the icon texture: x runs 29 to 44, and it is 18 high, centered.
    if (IconName == "continue") DrawColoredPolygon([new(29, Size.Y/2-9), new(44, Size.Y/2),
                                        new(29, Size.Y/2+9)], Disabled ? new Color("607b82") : new("8ff6ee"));
    // The underline starts at x 62, where non-compact text begins.
    if (HasFocus() && !Disabled) DrawLine(new(62, Size.Y-12), new(Size.X-24, Size.Y-12), new("73eef4"));
  }

  public override void _ExitTree() => Resized -= LayoutArtwork;
}
