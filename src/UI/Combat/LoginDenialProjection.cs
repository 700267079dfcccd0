/*
 * Draws a brief ACCESS DENIED plate that swells from a source point and settles below it. SetPose
 * drives it with an age in seconds, a source point and the bounds to occupy, making the source
 * local to those bounds. It draws only after Configure(true), with the source inside the control
 * and age from 0.25 to under 1.1. Stop pushes age past that span.
 */
using Godot;

namespace CyberHacker.UI.Combat;

public partial class LoginDenialProjection : Control {
    private bool _available;
    private float _age=10f;const float IMPACT=.25f,LIFE=1.1f,SETTLE=.6f;
    private Vector2 _source;private Font _font;
    public bool CanProject=>_available&&new Rect2(Vector2.Zero,Size).HasPoint(_source);
    public bool Active=>CanProject&&_age>=IMPACT&&_age<LIFE;
    /// <summary>
    /// Depth runs from 0 to 1 between age 0.25 and 0.85, so age 0.55 gives 0.5.
    /// </summary>
    public float Depth=>Mathf.Clamp((_age-IMPACT)/SETTLE,0f,1f);
    /// <summary>
    /// Eases by Depth squared toward a point 140 below the source, kept 125 from the sides and 45
    /// above the bottom.
    /// </summary>
    public Vector2 Centre=>_source.Lerp(new(Mathf.Clamp(_source.X,125,Size.X-125),Mathf.Min(_source.Y+140,Size.Y-45)),Depth*Depth);
    public float Width=>Mathf.Lerp(50,216,Depth*Depth);
    public override void _Ready(){MouseFilter=MouseFilterEnum.Ignore;ClipContents=true;ZIndex=10;_font=ThemeDB.FallbackFont;}
    public void Configure(bool available){_available=available;}
    public void SetPose(float age,Vector2 source,Rect2 bounds){Position=bounds.Position;Size=bounds.Size;_source=source-Position;_age=age;QueueRedraw();}
    public void Stop(){_age=10f;QueueRedraw();}
    public override void _Draw(){if(!Active)return;
        float a=Mathf.SmoothStep(IMPACT,.34f,_age)*(1-Mathf.SmoothStep(.9f,LIFE,_age));float w=Width,h=Mathf.Lerp(12,52,Depth);Vector2[] p={Centre+new Vector2(-w*.43f,-h*.5f),Centre+new Vector2(w*.43f,-h*.5f),Centre+new Vector2(w*.5f,h*.5f),Centre+new Vector2(-w*.5f,h*.5f)};
        DrawColoredPolygon(p,new Color(.035f,.003f,.009f,a*.88f));Vector2[] o={p[0],p[1],p[2],p[3],p[0]};DrawPolyline(o,new Color(1,.02f,.08f,a*.18f),5,true);DrawPolyline(o,new Color(1,.09f,.17f,a),1.8f,true);
        float flash=Mathf.Max(0,1-Mathf.Abs(_age-.9f)/.035f);if(flash>0)DrawPolyline(o,new Color(1,.75f,.78f,a*flash),2.5f,true);
        // Steps the size down until the text fits in 82% of the plate width, stopping at 6.
        int fs=(int)Mathf.Lerp(6,21,Depth);string t="ACCESS DENIED";var s=_font.GetStringSize(t,fontSize:fs);while(fs>6&&s.X>w*.82f){fs--;s=_font.GetStringSize(t,fontSize:fs);}
        DrawString(_font,Centre+new Vector2(-s.X/2,fs*.35f),t,fontSize:fs,modulate:new Color(1,.65f,.69f,a));
        if(_age>.75f&&_age<.88f)for(int i=0;i<3;i++)DrawLine(Centre+new Vector2(-w*.5f+i*24,h*.55f+4),Centre+new Vector2(-w*.5f+i*24+10,h*.55f+4),new(1,.1f,.16f,a*.65f),1,true);
    }
}
