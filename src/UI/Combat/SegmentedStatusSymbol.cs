/*
 * Draws a fixed cyan glyph: a dot on the left joined by lines to three square outlines stacked on
 * the right.
 */
using Godot;
using Godot.Bridge;

namespace CyberHacker.UI.Combat;

public partial class SegmentedStatusSymbol : Control
{
    public override void _Draw()
    {
        var c=new Color("75dbe9");
        var spine=new Vector2(5,14);
        foreach(float y in new[]{5f,14f,23f}){
            var p=new Vector2(23,y);
            DrawLine(spine,p,c,1.4f,true);
            DrawRect(new Rect2(p-new Vector2(3,3),new Vector2(6,6)),c,false,1.4f);
        }
        DrawCircle(spine,3,c);
    }
}
