/*
 * Draws timed combat effects on a Godot Control, moving from a source point to a target whose
 * artwork size scales the impact shapes. The caller passes the elapsed age on each redraw. Arrival
 * and Duration split each effect into a travel phase and a fading impact phase. Line, Shard and
 * Loop build the shapes, and Draw picks one branch per visual. Some points are skipped when they
 * fall inside protected rectangles.
 */
using Godot;
using System.Collections.Generic;
namespace CyberHacker.UI.Combat;

public static class ExpansionProgramVfx
{
    /// <summary>
    /// Relies on enum declaration order: any value declared from Shellshock through GhostProcess
    /// counts as handled.
    /// </summary>
    public static bool Handles(TravelVisual v) => v is>=TravelVisual.Shellshock and<=TravelVisual.GhostProcess;
    /// <summary>
    /// Seconds until the effect reaches its target; unlisted visuals, Overcommit among them, use
    /// 0.60.
    /// </summary>
    public static float Arrival(TravelVisual v) => v switch{TravelVisual.Shellshock=>.30f,TravelVisual.CodeInjection=>.32f,TravelVisual.Deadlock=>.65f,TravelVisual.NullPointer=>.44f,TravelVisual.PacketFilter=>.52f,TravelVisual.GhostProcess=>.65f,_=>.60f};
    /// <summary>
    /// Total length in seconds, longer than the matching arrival for every visual here, so the fade
    /// window in Draw is never zero; unlisted visuals use 1.20.
    /// </summary>
    public static float Duration(TravelVisual v) => v switch{TravelVisual.Shellshock=>.65f,TravelVisual.CodeInjection=>.80f,TravelVisual.Deadlock=>1.10f,TravelVisual.NullPointer=>.90f,TravelVisual.PacketFilter=>.80f,TravelVisual.GhostProcess=>1.00f,_=>1.20f};
    /// <summary>
    /// Draws a glow pass first, four pixels wider at 13 percent of the colour's alpha, then the
    /// sharp core line over it.
    /// </summary>
    static void Line(Control c,Vector2 a,Vector2 b,Color color,float width=1.5f){c.DrawLine(a,b,new Color(color,color.A*.13f),width+4,true);c.DrawLine(a,b,color,width,true);}
    /// <summary>
    /// A closed sliver with its tip at p plus d and two rear corners pushed sideways by 38 percent
    /// of d.
    /// </summary>
    static void Shard(Control c,Vector2 p,float angle,float size,Color color){var d=Vector2.FromAngle(angle)*size;var n=d.Orthogonal()*.38f;c.DrawPolyline(new[]{p+d,p-d*.6f+n,p-d*.3f-n,p+d},color,1.3f,true);}
    /// <summary>
    /// Approximates an ellipse rotated by angle, using 40 glowing segments; half holds the two
    /// radii.
    /// </summary>
    static void Loop(Control c,Vector2 p,Vector2 half,float angle,Color color){Vector2 Point(int i){float a=i*Mathf.Tau/40;return p+new Vector2(Mathf.Cos(a)*half.X,Mathf.Sin(a)*half.Y).Rotated(angle);}for(int i=1;i<=40;i++)Line(c,Point(i-1),Point(i),color);}
    public static void Draw(Control c,Vector2 from,Vector2 to,Vector2 artwork,Vector2 hub,float age,TravelVisual v,IReadOnlyList<Rect2> protectedAreas,bool drawHub)
    { bool Safe(Vector2 p){foreach(var r in protectedAreas)if(r.Grow(6).HasPoint(p))return false;return true;}
      // late runs from 0 to 1 between arrival and duration, and fade mirrors it; for Shellshock
      // (.30, .65), an age of .475 gives late .5 and fade .5.
      float arrive=Arrival(v),progress=Mathf.Clamp(age/arrive,0,1),late=Mathf.Clamp((age-arrive)/(Duration(v)-arrive),0,1),fade=1-late;
      // half is 45 percent of the artwork size and sets the spread of the shapes drawn around the
      // target.
      Vector2 dir=(to-from).Normalized(),normal=dir.Orthogonal();Vector2 half=artwork*.45f;var orange=new Color("ff8528");var ok=new Color("69ff98");var teal=new Color("51d8ff");var corp=new Color("bb65ef");
      // Shards gather at the source during the burst, a projectile eases in along the path, then a
      // ring and shards expand at the target; Overcommit has a longer burst and sends a backlash
      // toward the source after 0.68 s.
      if(v is TravelVisual.Shellshock or TravelVisual.Overcommit)
      { bool over=v==TravelVisual.Overcommit;float burst=over?.28f:.08f;var red=over?new Color("ff4c24"):orange;
        // The eight burst shards spiral inward from 27 pixels to 5 while fading in as b goes from
        // 0 to 1.
        if(age<burst){float b=age/burst;for(int i=0;i<8;i++){var p=from+Vector2.FromAngle(i*Mathf.Tau/8+b)*(22*(1-b)+5);if(Safe(p))Shard(c,p,i+b,4+b*3,new Color(red,b));}if(Safe(from))c.DrawCircle(from,9+b*7,new Color(red,.15f*b));}
        else if(age<arrive){float p=(age-burst)/(arrive-burst);Vector2 pos=from.Lerp(to,p*p);Vector2 tail=from.Lerp(to,Mathf.Max(0,p*p-.1f));if(Safe(pos)&&Safe(tail))Line(c,tail,pos,red,over?6:3);for(int i=0;i<6;i++){var q=pos-dir*i*5+normal*(i%2*2-1)*4;if(Safe(q))Shard(c,q,dir.Angle(),5,new Color(red,1-i*.12f));}}
        else{float e=Mathf.Clamp((age-arrive)/.32f,0,1);c.DrawArc(to,7+e*(over?48:35),0,Mathf.Tau,32,new Color(red,1-e),over?3:2,true);for(int i=0;i<12;i++){Vector2 r=Vector2.FromAngle(i*2.4f);Shard(c,to+r*(8+e*44),i+e,8*(1-e)+1,new Color(red,1-e));}if(over&&age>.68f){float back=Mathf.Clamp((age-.68f)/.52f,0,1);var p=to.Lerp(from,back);if(Safe(p))for(int i=0;i<5;i++)c.DrawRect(new Rect2(p+normal*(i-2)*5-dir*i*7,new Vector2(9,2)),new Color(1,.12f,.2f,(1-back)*.7f));if(back>.65f&&Safe(from))c.DrawArc(from,14+back*9,0,Mathf.Tau,24,new Color(1,.25f,.1f,(1-back)*2),2,true);}}
      }
      else if(v==TravelVisual.CodeInjection)
      { if(age<arrive+.09f){float p=age/arrive;Vector2 pos=from.Lerp(to,Mathf.Min(1,p))+dir*Mathf.Max(0,p-1)*80;if(Safe(pos))Line(c,pos-dir*42,pos,ok,1.6f);}
        // The seven code lines wait until 0.10 s after arrival, just after the travelling line
        // stops drawing at arrival plus 0.09.
        if(age>=arrive){c.DrawCircle(to,12+late*9,new Color(ok,fade*.16f));if(age>arrive+.10f)for(int i=0;i<7;i++){Vector2 start=to+new Vector2((i%3-1)*half.X*.55f,(i-3)*half.Y*.22f);Vector2 p=start+new Vector2(half.X*.45f,0);Line(c,start,p,new Color(ok,fade*.8f),1.5f);Line(c,p,p+new Vector2(0,9),new Color(teal,fade*.6f),1);}}
      }
      else if(v==TravelVisual.Deadlock)
      { float appear=Mathf.Clamp(age/.30f,0,1),complete=Mathf.Clamp((age-.30f)/.35f,0,1);
        // Two loops start left and right of the source, 30 pixels up, and slide to the target over
        // 0.30 s. Over the next 0.35 s they unwind to a resting tilt of 0.36 radians.
        for(int side=-1;side<=1;side+=2){Vector2 center=(from+new Vector2(side*half.X*2,-30)).Lerp(to,appear),loopHalf=new Vector2(half.X+9,half.Y*.42f+5);float angle=side*(1-complete)*2.5f+side*.36f;Loop(c,center,loopHalf,angle,new Color(side<0?teal:corp,fade*.8f*appear));}
        // Interference lines show only during the first 35 percent of the fade window.
        if(age>=arrive && late<.35f)for(int i=0;i<5;i++){var p=to+new Vector2(-half.X,(i-2)*9);Line(c,p,p+new Vector2(half.X*2,Mathf.Sin(i*7+age*90)*5),new Color(teal,(1-late/.35f)*.6f),1);}
      }
      else if(v==TravelVisual.NullPointer)
      { if(drawHub&&age<.32f){float e=Mathf.Clamp(age/.32f,0,1);Vector2 p=hub+new Vector2(Mathf.Sin(age*85)*e*5,0);c.DrawPolyline(new[]{p+new Vector2(-21,-28),p+new Vector2(21,8),p+new Vector2(3,9),p+new Vector2(-6,27),p+new Vector2(-13,10),p+new Vector2(-21,-28)},new Color(corp,1-e*.6f),2,true);for(int i=0;i<4;i++)Shard(c,p+Vector2.FromAngle(i*2.3f)*e*32,i,6,new Color(corp,e));}
        // Shards leave the hub at 0.20 s and fly for 0.24 s, landing exactly at NullPointer's 0.44
        // arrival.
        if(age>.20f&&age<arrive){for(int i=0;i<5;i++){float flight=Mathf.Clamp((age-.20f)/.24f,0,1);Shard(c,(hub+new Vector2(i*5,-i*4)).Lerp(to,flight),i+flight,7,new Color(corp,.85f));}}
        // After arrival, a dark veil and jittering lines cover the target, and the jitter shrinks
        // with fade.
        if(age>=arrive){c.DrawRect(new Rect2(to-half*.7f,half*1.4f),new Color(.04f,.01f,.08f,.22f*fade));for(int i=0;i<6;i++){float x=Mathf.Sin(i*13+age*65)*11*fade;var p=to+new Vector2(-half.X+x,(i-3)*half.Y*.24f);Line(c,p,p+new Vector2(half.X*(i%2==0?1.6f:1),0),new Color(corp,fade*.65f),1);}}
      }
      else if(v==TravelVisual.PacketFilter)
      { float appear=Mathf.Clamp(age/.15f,0,1),block=1-Mathf.Clamp((age-.46f)/.34f,0,1)*.8f;
        // After 0.46 s, block shrinks the cells toward 20 percent, and the added 6 keeps them
        // visible. The C# remainder gives -1 for the left column, so the left column shifts up and
        // the right column down by 35 percent of a cell.
        Vector2 center=to-dir*22*(1-late);float cellH=Mathf.Min(half.X,half.Y)*.65f*appear*block+6;for(int row=-1;row<=1;row++)for(int col=-1;col<=1;col++){Vector2 cellC=center+new Vector2(col*cellH*.85f,row*cellH*.75f+col%2*cellH*.35f);float r=cellH*.48f;for(int i=0;i<6;i++)Line(c,cellC+Vector2.FromAngle(i*Mathf.Tau/6)*r,cellC+Vector2.FromAngle((i+1)*Mathf.Tau/6)*r,new Color(teal,appear*fade*.7f),1);}
        // Each packet starts 65 ms after the previous one. While t is below 1 it slides 55 pixels
        // into the grid; from 1 to 2 it splits into fading shards; after that it is skipped.
        for(int i=0;i<4;i++){float t=(age-.12f-i*.065f)/.16f;if(t<0||t>2)continue;Vector2 start=center+normal*(i-1.5f)*11+dir*(Mathf.Max(0,1-t)*55);if(t<1)c.DrawRect(new Rect2(start,new Vector2(6,3)),new Color(1,.22f,.25f,.85f));else for(int j=0;j<3;j++)Shard(c,start+normal*(j-1)*(t-1)*22-dir*(t-1)*9,j,3,new Color(1,.22f,.25f,2-t));}
        // A padlock: the rectangle is the body, and the upper half arc from Pi to Tau is the
        // shackle.
        if(age>arrive){c.DrawRect(new Rect2(to-new Vector2(7,3),new Vector2(14,11)),new Color(teal,fade),false,2);c.DrawArc(to+new Vector2(0,-3),5,Mathf.Pi,Mathf.Tau,12,new Color(teal,fade),2,true);}
      }
      else
      { if(age<arrive){float s=progress*progress*(3-2*progress);Vector2 pos=from.Lerp(to+dir*12,s)+normal*Mathf.Sin(progress*Mathf.Pi)*16;for(int i=3;i>=0;i--){Vector2 p=pos-dir*i*11;float a=(1-progress*.65f)*(.55f-i*.12f);if(!Safe(p))continue;var rect=new Rect2(p-new Vector2(11,17),new Vector2(22,34));c.DrawRect(rect,new Color(ok,a*.12f));c.DrawRect(rect,new Color(ok,a),false,1);for(int j=0;j<3;j++)Line(c,rect.Position+new Vector2(4,7+j*8),rect.Position+new Vector2(14+j%2*3,7+j*8),new Color(teal,a),1);}}
        else{Loop(c,to,half*.58f,late*.4f,new Color(ok,fade*.42f));for(int i=0;i<6;i++){Vector2 p=to+new Vector2(Mathf.Sin(i*6+age*30)*half.X*.35f,(i-3)*half.Y*.22f);Line(c,p,p+new Vector2(12*fade,0),new Color(ok,fade*.65f),1);}}
      }
    }
}
