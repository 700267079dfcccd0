/*
 * Draws eighteen animated cyan and pink streaks that curve out from the first source point, timed
 * by an age value. Callers enable it with Configure, then call SetPose with the age, sources and
 * screen bounds; Stop hides it by pushing the age past the active window.
 */
using Godot;
namespace CyberHacker.UI.Combat;

public partial class BehavioralAiEnergyStrike : Control
{
    /// <summary>
    /// Starting at 10 keeps the age outside the active window, so nothing draws until SetPose.
    /// </summary>
    bool _available; float _age = 10f; Vector2[] _sources = System.Array.Empty<Vector2>();
    public bool CanProject => _available && _sources.Length > 0 && new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
    public bool Active => CanProject && _age >= .25f && _age < 1.3f;
    public int LogicalEmissions => 18;
    public override void _Ready() { MouseFilter = MouseFilterEnum.Ignore; ClipContents = true; ZIndex = 10; }
    public void Configure(bool available) { _available = available; }
    /// <summary>
    /// Sources become relative to the new Position, because drawing uses local coordinates.
    /// </summary>
    public void SetPose(float age, Vector2[] sources, Rect2 bounds) { Position = bounds.Position; Size = bounds.Size; _sources = new Vector2[sources.Length]; for (int i=0;i<sources.Length;i++) _sources[i]=sources[i]-Position; _age=age; QueueRedraw(); }
    public void Stop(){_age=10f;QueueRedraw();}
    public override void _Draw()
    {
        if (!Active) return;
        Vector2 origin=_sources[0]; Color cyan=new(.05f,.7f,1,1), pink=new(1,.05f,.8f,1), white=new(1,1,1,1);
        for(int i=0;i<LogicalEmissions;i++)
        {
            // Each streak starts 0.035 later and lasts 0.43 of age: streak 0 spans 0.25 to 0.68,
            // streak 17 spans 0.845 to 1.275.
            float t=(_age-.25f-i*.035f)/.43f; if(t<0||t>1)continue; float e=t*t;
            float side=i%2==0?1:-1; Vector2 d=new(side*(45+i%5*12),80+i%3*8);
            Vector2 Point(float u)=>origin+d*u*u+new Vector2(-side*Mathf.Sin(u*Mathf.Pi)*38,Mathf.Sin(u*Mathf.Pi)*(i%3)*7);
            var from=Point(t);var to=Point(Mathf.Max(0,t-.12f));
            // Alpha fades as t goes from 0.83 to 1.
            float w=1+3.5f*e,alpha=1-Mathf.SmoothStep(.83f,1,t);
            var c=new Color(i%2==0?cyan:pink,alpha);
            DrawLine(to,from,c,w,true);DrawLine(to.Lerp(from,.5f),from,new Color(white,alpha),w*.35f,true);
            if(t>.85f)DrawArc(from,3+8*e,0,Mathf.Pi,8,new Color(c,alpha*.5f),1,true);
        }
    }
}
