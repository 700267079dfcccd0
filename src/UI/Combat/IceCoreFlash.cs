/*
 * Draws an additive-blended glow of six translucent blue rings under a white core, positioned and
 * sized by SetFlash. A strength of zero or less draws nothing, and the material is detached and
 * disposed when the node leaves the tree.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class IceCoreFlash : Control
{
    private Vector2 _center;
    private float _strength, _radius;
    private CanvasItemMaterial _lightMaterial = null!;

    public override void _Ready()
    {
        _lightMaterial = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        Material = _lightMaterial;
    }
    public void SetFlash(Vector2 center, float strength, float radius)
    { _center=center; _strength=strength; _radius=radius; QueueRedraw(); }
    public override void _Draw()
    {
        if(_strength<=0f)return;
        // Rings are drawn largest first, with radii from 1.17 down to 0.57 of the radius (117 to
        // 57 for radius 100), so overlaps add up toward the center.
        for(int ring=6;ring>=1;ring--)DrawCircle(_center,_radius*(0.45f+ring*0.12f),new Color(0.08f,0.65f,1.0f,_strength*0.16f));
        DrawCircle(_center,_radius*0.50f,new Color(1,1,1,_strength));
    }
    public override void _ExitTree()
    {
        Material=null;
        _lightMaterial?.Dispose();
        _lightMaterial=null!;
    }
}
