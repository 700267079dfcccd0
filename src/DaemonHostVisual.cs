/*
 * Draws a texture stretched to the control's size, shifted by hover and recoil motion, and feeds
 * reaction timers to an activity shader. The attack, hit and signature timers idle at 10, drop to
 * 0 when a reaction starts, and climb by frame time back to that cap. The death age is -1 while
 * alive and runs from 0 to 2 during shutdown. UpdatePose pushes these timers to the shader and
 * moves the attached surge to follow the artwork.
 */
using Godot;namespace CyberHacker.UI.Combat;
/// <summary>Draws authored artwork with shader-driven activity lights and drives an attached corruption surge.</summary>
public partial class DaemonHostVisual:EnemyAnimationVisual,IEnemyDeathVisual{
 [Export] public float HoverPixels{get;set;}=2.2f;[Export] public float ActivityStrength{get;set;}=1f;[Export] public float RecoilPixels{get;set;}=5f;private Texture2D _texture;private Rect2 _crop;
 /// <summary>
 /// Ages are in seconds; 10 is the idle value, and a death age of -1 means not shutting down.
 /// </summary>
 private ShaderMaterial _lights;private System.Threading.Tasks.TaskCompletionSource _shutdown;private float _attack=10,_hit=10,_signature=10,_death=-1,_time;private DaemonCorruptionSurge _surge;private System.Func<Rect2> _bounds;
 public bool ArtworkAvailable=>_texture!=null;public bool HasDeathArtwork=>ArtworkAvailable;public bool ShutdownComplete=>_death>=2;
 public bool CanProject=>_surge is{CanProject:true};
 public override bool SupportsSignature=>ArtworkAvailable;public override bool SignatureActive=>_signature<1.8f&&_death<0;public override bool ReactionActive=>_attack<1.2f||_hit<.36f||_death>=0;
 public void Configure(Texture2D texture){_texture=texture;_crop=texture is AtlasTexture atlas?atlas.Region:new Rect2(Vector2.Zero,texture?.GetSize()??Vector2.One);
  _lights=new(){Shader=GD.Load<Shader>("res://Assets/Shaders/DaemonHostActivity.gdshader")};Material=_lights;MouseFilter=MouseFilterEnum.Ignore;TextureFilter=TextureFilterEnum.LinearWithMipmaps;SetProcess(texture!=null);}
 /// <summary>
 /// Any earlier surge is freed before its replacement is created. UpdatePose runs at once so the
 /// new surge gets a pose before the next frame.
 /// </summary>
 public void AttachSurge(Control host,System.Func<Rect2> bounds){if(_surge!=null&&GodotObject.IsInstanceValid(_surge))_surge.QueueFree();_surge=new();host.AddChild(_surge);_surge.Configure(_texture);_bounds=bounds;UpdatePose();}
 protected override void StartAttack(){if(_death<0)_attack=0;}protected override void StartHit(){if(_death<0)_hit=0;}protected override void StartSignature(){if(_death<0)_signature=0;}
 protected override void StopSignature()=>_signature=10;protected override void ResetReactions(){_attack=_hit=10;if(_surge!=null&&GodotObject.IsInstanceValid(_surge))_surge.Stop();}
 public void PlayShutdown(){if(_death>=0)return;StopAnimations();_death=0;UpdatePose();}
 public System.Threading.Tasks.Task PlayDeathAsync(){if(!ArtworkAvailable||!IsInsideTree())return System.Threading.Tasks.Task.CompletedTask;
  // Because of ??=, repeated calls share one task. It resolves here only if shutdown has already
  // finished, otherwise in _Process, ResetPreview or _ExitTree.
  _shutdown??=new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);PlayShutdown();if(ShutdownComplete)_shutdown.TrySetResult();return _shutdown.Task;}
 public void ResetPreview(){_shutdown?.TrySetResult();_shutdown=null;_death=-1;StopAnimations();UpdatePose();}
 public override void _ExitTree(){base._ExitTree();_shutdown?.TrySetResult();if(_surge!=null&&GodotObject.IsInstanceValid(_surge))_surge.QueueFree();_surge=null;}
 /// <summary>
 /// While alive, the base CanAnimate gate applies; during shutdown, the control only needs to be in
 /// the tree, visible and not queued for deletion.
 /// </summary>
 public override void _Process(double delta){base._Process(delta);if(_death<0?!CanAnimate:!IsInsideTree()||!IsVisibleInTree()||IsQueuedForDeletion())return;
  // The clock freezes during shutdown, and the death age clamps at 2 so ShutdownComplete becomes
  // true.
  float seconds=(float)delta;if(_death>=0)_death=Mathf.Min(2,_death+seconds);else _time+=seconds;_attack=Mathf.Min(10,_attack+seconds);_hit=Mathf.Min(10,_hit+seconds);_signature=Mathf.Min(10,_signature+seconds);UpdatePose();if(ShutdownComplete)_shutdown?.TrySetResult();}
 /// <summary>
 /// Recoil is a decaying oscillation: at hit age 0 the x offset is -RecoilPixels (-5), and it ends
 /// at 0.36 s. Hover is a sine of ±HoverPixels.
 /// </summary>
 private Vector2 Motion=>_death>=0?Vector2.Zero:new(_hit<.36f?-RecoilPixels*Mathf.Exp(-_hit*12)*Mathf.Cos(_hit*26):0,SignatureActive?0:HoverPixels*Mathf.Sin(_time*.85f));
 public void UpdatePose(){_lights?.SetShaderParameter("clock",_time);_lights?.SetShaderParameter("attack_age",_attack);_lights?.SetShaderParameter("hit_age",_hit);_lights?.SetShaderParameter("signature_age",_signature);_lights?.SetShaderParameter("death_age",_death);_lights?.SetShaderParameter("strength",ActivityStrength);
  if(_surge!=null&&GodotObject.IsInstanceValid(_surge)&&_bounds!=null){Vector2[] sources={new(376,197),new(143,290),new(676,291),new(273,434),new(469,497),new(204,622),new(654,643)};
   // Points go from crop space to control space, plus motion, then into the surge parent's space.
   // For example, with a crop at the origin sized 800 and Size 400, (376,197) becomes (188,98.5).
   var transform=_surge.GetParent<Control>().GetGlobalTransformWithCanvas().AffineInverse()*GetGlobalTransformWithCanvas();for(int i=0;i<sources.Length;i++)sources[i]=transform*((sources[i]-_crop.Position)*Size/_crop.Size+Motion);
   // During shutdown the surge is given the idle attack age.
   _surge.SetPose(_death<0?_attack:10,sources,_bounds());}QueueRedraw();}
 public override void _Draw(){if(_texture==null||Size.X<=0||Size.Y<=0)return;DrawSetTransform(Motion);DrawTextureRect(_texture,new Rect2(Vector2.Zero,Size),false);DrawSetTransform(Vector2.Zero);}
}
