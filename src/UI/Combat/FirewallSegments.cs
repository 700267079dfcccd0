/*
 * Shows a firewall value as a twelve-segment bar. The drawn amount is tweened toward each new
 * value, and each rounded step is reported through DisplayedValueChanged.
 */
using System;
using Godot;
namespace CyberHacker.UI.Combat;

public partial class FirewallSegments : Control
{
    /// <summary>
    /// Carries the whole number currently drawn: once per tween step, or once when the value is set
    /// without animation.
    /// </summary>
    public event Action<int>? DisplayedValueChanged;
    public int Value{get;private set;}float _shown;Tween? _animation;bool _initialized;

    /// <summary>
    /// The first call always snaps to the value. Repeated equal values are ignored after that, and
    /// negative values are clamped to 0.
    /// </summary>
    public void Display(int value,bool animate=true)
    {if(_initialized&&Value==value)return;Value=Math.Max(0,value);_animation?.Kill();
     if(_initialized&&animate)
     {_animation=CreateTween();_animation.TweenMethod(Callable.From<float>(v=>{_shown=v;DisplayedValueChanged?.Invoke((int)Math.Round(v));QueueRedraw();}),_shown,(float)Value,.35).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);}
     else{_shown=Value;DisplayedValueChanged?.Invoke(Value);}_initialized=true;TooltipText=$"Firewall {Value}. Each segment represents up to {Math.Max(1L,(Value+11L)/12L)} Firewall.";QueueRedraw();}
    public override void _Notification(int what){if(what==NotificationResized)QueueRedraw();}
    public override void _Draw()
    {var segmentValue=Math.Max(1L,(Value+11L)/12L);
     for(int i=0;i<12;i++)
     {var rect=new Rect2(i*Size.X/12f,0,Math.Max(1,Size.X/12f-2),Size.Y);DrawRect(rect,new Color("163041"));
      // A partially covered segment fills proportionally from its left edge.
      float filled=Math.Clamp((_shown-i*segmentValue)/segmentValue,0,1);if(filled>0)DrawRect(new Rect2(rect.Position,new Vector2(rect.Size.X*filled,rect.Size.Y)),new Color("639ff0"));}}
}
