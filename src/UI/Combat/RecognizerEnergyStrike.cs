/*
 * Draws two timed red beams straight down from two source points, inside a box that SetPose places
 * and sizes. Beams show only while Configure has enabled them, exactly two sources lie inside the
 * box, and the age is within its window; Stop pushes the age past that window.
 */
using Godot;

namespace CyberHacker.UI.Combat;

/// <summary>
/// Non-blocking red refusal energy projected by the two Recognizer lenses.
/// </summary>
public partial class RecognizerEnergyStrike:Control
{
    /// <summary>
    /// Starting at 10 keeps Active false until SetPose supplies a real age.
    /// </summary>
    private float _age=10f;
    private Vector2[] _sources=System.Array.Empty<Vector2>();
    private bool _available;

    public bool CanProject=>_available&&_sources.Length==2&&new Rect2(Vector2.Zero,Size).HasPoint(_sources[0])&&new Rect2(Vector2.Zero,Size).HasPoint(_sources[1]);
    public bool Active=>CanProject&&_age>=.25f&&_age<1.8f;
    public int LogicalEmissions=>2;

    public override void _Ready()
    {
        // Ignoring the mouse lets clicks pass through to the controls beneath.
        MouseFilter=MouseFilterEnum.Ignore; ClipContents=true; ZIndex=10;
    }
    public void Configure(bool available){_available=available;}
    public void SetPose(float age,Vector2[] sources,Rect2 bounds)
    {
        Position=bounds.Position;Size=bounds.Size;
        _sources=new Vector2[sources.Length];
        // Position was set just above, so subtracting it turns sources given in the bounds' space
        // into local points.
        for(int i=0;i<sources.Length;i++)_sources[i]=sources[i]-Position;
        _age=age;QueueRedraw();
    }
    public void Stop(){_age=10f;QueueRedraw();}
    public override void _Draw()
    {
        if(!Active)return;
        for(int i=0;i<LogicalEmissions;i++)
        {
            // The second beam starts 0.11 later; for example, age 0.5 gives e of 0.2 and 0.09.
            float e=_age-.3f-i*.11f;
            if(e<0||e>1.35f)continue;
            // Alpha fades in over the first 0.07 and fades out between 1.05 and 1.35.
            float a=Mathf.SmoothStep(0,.07f,e)*(1f-Mathf.SmoothStep(1.05f,1.35f,e));
            // Each beam reaches 95 down but stops 2 short of the bottom edge.
            Vector2 from=_sources[i],to=new Vector2(from.X,Mathf.Min(Size.Y-2,from.Y+95));
            float pulse=1+.12f*Mathf.Sin(e*37);
            DrawLine(from,to,new Color(1,.025f,.01f,a*.10f),20*pulse,true);
            DrawLine(from,to,new Color(1,.055f,.020f,a*.65f), 9*pulse,true);
            DrawLine(from,to,new Color(1,.65f,.55f,a),4*pulse,true);
            DrawLine(from,to,new Color(1,.97f,.90f,a),1.8f,true);
            DrawCircle(from,5,new Color(1,.30f,.10f,a));
        }
    }
}
