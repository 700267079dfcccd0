using System;
using Godot;

namespace CyberHacker.UI.Combat;

public partial class SecurityBotEnergyStrike : Control
{
	bool _available;
	/// <summary>
	/// Starts beyond the active window so nothing draws before SetPose.
	/// </summary>
	float _age = 10f;
	Vector2[] _sources = Array.Empty<Vector2>();
	const int InternalFanEmissions = 3;
	/// <summary>
	/// Only the first source counts, and it must lie inside this control's local rectangle.
	/// </summary>
	public bool CanProject => _available && _sources.Length > 0 && new Rect2(Vector2.Zero, Size).HasPoint(_sources[0]);
	public bool Active => CanProject && _age >= .25f && _age < 1.3f;
	public int LogicalEmissions => InternalFanEmissions;
	public override void _Ready() { MouseFilter=MouseFilterEnum.Ignore; ClipContents=true; ZIndex=10; }
	public void Configure(bool available) => _available=available;
	/// <summary>
	/// Sources become relative to the new Position, matching the local coordinates CanProject and
	/// _Draw use.
	/// </summary>
	public void SetPose(float age, Vector2[] sources, Rect2 bounds) { Position=bounds.Position; Size=bounds.Size; _sources=new Vector2[sources.Length]; for(int i=0;i<sources.Length;i++)_sources[i]=sources[i]-Position; _age=age; QueueRedraw(); }
	/// <summary>
	/// Age 10 exceeds the 1.3 cutoff, making Active false.
	/// </summary>
	public void Stop() { _age=10f; QueueRedraw(); }
	/// <summary>
	/// Emission e starts at age .25+.23e and lasts .48, so the third spans .71 to 1.19; targets fan
	/// 39 apart, 125 below the source, and the tail lags the eased tip by .14.
	/// </summary>
	public override void _Draw() { if(!Active)return; for(int e=0;e<InternalFanEmissions;e++){float time=(_age-.25f-e*.23f)/.48f; if(time<0||time>1)continue; float scan=time*time; Vector2 source=_sources[0]; Vector2 target=source+new Vector2((e-1)*39,125); Vector2 tip=source.Lerp(target,scan); Vector2 tail=source.Lerp(target,Mathf.Max(0,scan-.14f)); float width=Mathf.Lerp(1.4f,6,scan); float alpha=1-Mathf.SmoothStep(.8f,1,time); DrawLine(tail,tip,new Color(1,.14f,.01f,alpha*.18f),width*2.5f,true); DrawLine(tail,tip,new Color(1,.34f,.025f,alpha),width,true); DrawLine(tail.Lerp(tip,.35f),tip,new Color(1,1,.85f,alpha),width*.4f,true);} }
}
