/*
 * Provides shared UI styling helpers: a padding-only StyleBox and a nine-patch frame placed behind
 * a panel's content. Frame builds its artwork host on the first call and only reconfigures it on
 * later calls. A Resized handler keeps the frame and its inset backing matched to the panel's
 * size.
 */
using Godot;
namespace CyberHacker.UI;

public static class SharedArtwork
{
    public const string Root = "res://Assets/Images/UI/";
    public static StyleBox Padding(float horizontal, float vertical) => new StyleBoxEmpty { ContentMarginLeft=horizontal, ContentMarginRight=horizontal, ContentMarginTop=vertical, ContentMarginBottom=vertical };
    public static void Frame(PanelContainer panel, string path, int sourceBorder = 32, bool center = false, float scale = .5f)
    {
        // Finding an existing host makes repeated calls reuse the nodes instead of stacking new
        // frames.
        Node? host = panel.GetNodeOrNull<Node>("FrameArtwork");
        if (host == null)
        {
            // Moving the host to index 0 makes it draw before the panel's other children, so it
            // sits behind them.
            host = new Node2D { Name="FrameArtwork" }; panel.AddChild(host); panel.MoveChild(host, 0);
            var backing = new ColorRect { Name="Backing", Position=new Vector2(16,16), Color=new Color("081923"), MouseFilter=Control.MouseFilterEnum.Ignore };
            host.AddChild(backing);
            var frame = new NinePatchRect { Name="Frame", MouseFilter=Control.MouseFilterEnum.Ignore, Scale=new Vector2(.5f,.5f), TextureFilter=CanvasItem.TextureFilterEnum.LinearWithMipmaps };
            host.AddChild(frame);
            // The frame is scaled down, so its unscaled size is the panel size divided by the
            // scale. A 400×200 panel at 0.5 gives 800×400. The backing is inset 16 px on each side
            // and clamped at zero.
            panel.Resized += () => { frame.Size = panel.Size / frame.Scale.X; backing.Size = (panel.Size - new Vector2(32,32)).Max(Vector2.Zero); };
        }
        var ninePatch = host.GetNode<NinePatchRect>("Frame");
        ninePatch.Scale = new Vector2(scale,scale); ninePatch.Texture = GD.Load<Texture2D>(path); ninePatch.DrawCenter = center;
        ninePatch.PatchMarginLeft = ninePatch.PatchMarginRight = ninePatch.PatchMarginTop = ninePatch.PatchMarginBottom = sourceBorder;
        // When the nine-patch draws its own center, the backing is hidden.
        ninePatch.Size = panel.Size / scale; host.GetNode<ColorRect>("Backing").Visible = !center;
        host.GetNode<ColorRect>("Backing").Size = (panel.Size - new Vector2(32,32)).Max(Vector2.Zero);
    }
}
