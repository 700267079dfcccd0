/*
 * Renders an animated enemy portrait: the configured texture fills the control, and tinted screen
 * and eye polygons, data lines and mouth effects are drawn over it. Each reaction runs on its own
 * timer. _Process advances the timers, capping reactions at 10 and shutdown at 2, and _Draw
 * derives every overlay from how far each timer has run. Until Configure receives a texture,
 * processing stays off and _Draw draws nothing. The task from PlayDeathAsync completes when
 * shutdown reaches 2 seconds, when the node exits the tree, or when ResetPreview runs.
 */
using Godot;
using System.Threading.Tasks;
namespace CyberHacker.UI.Combat;
public partial class SysadminVisual:EnemyAnimationVisual,IEnemyDeathVisual {
 [Export] public float ActivityStrength{get;set;}=1; [Export] public float MotionPixels{get;set;}=1;
 TaskCompletionSource _shutdown;
 /// <summary>
 /// Corners are in source-texture pixels, mapped through Point. Their order matters, because stream
 /// lines interpolate along edges 0–3 and 1–2.
 /// </summary>
 static readonly Vector2[][] Screens={new[]{new Vector2(151,157),new Vector2(233,177),new Vector2(236,286),new Vector2(156,269)},new[]{new Vector2(426,247),new Vector2(548,265),new Vector2(545,346),new Vector2(425,326)},new[]{new Vector2(590,169),new Vector2(658,188),new Vector2(632,259),new Vector2(572,237)}};
 static readonly Vector2[][] Eyes={new[]{new Vector2(359,147),new Vector2(367,145),new Vector2(367,163),new Vector2(360,166)},new[]{new Vector2(385,139),new Vector2(395,137),new Vector2(395,155),new Vector2(386,158)}};
 /// <summary>
 /// A reaction timer at 10 means idle. _death at -1 means alive, and 0 to 2 is shutdown progress in
 /// seconds.
 /// </summary>
 Texture2D _texture;Rect2 _crop;float _time=0,_attack=10,_hit=10,_signature=10,_death=-1;
 public bool HasDeathArtwork=>ArtworkAvailable;
 public bool ArtworkAvailable=>_texture!=null;
 public bool ShutdownComplete=>_death>=2;
 public override bool ReactionActive=>_attack<0.8f||_hit<0.34f||_death>=0;
 public override bool SupportsSignature=>ArtworkAvailable;
 public override bool SignatureActive=>_signature<2.2f;
 public override void _Ready(){base._Ready();MouseFilter=MouseFilterEnum.Ignore;TextureFilter=TextureFilterEnum.LinearWithMipmaps;}
 /// <summary>
 /// For an AtlasTexture only its region is mapped, so polygon coordinates remain in atlas-sheet
 /// pixels.
 /// </summary>
 public void Configure(Texture2D texture){_texture=texture;_crop=texture is AtlasTexture a?a.Region:new Rect2(Vector2.Zero,texture?.GetSize()??Vector2.One);if(texture==null)GD.PushWarning("Sysadmin visual missing original artwork; static fallback retained.");SetProcess(texture!=null);}
 /// <summary>
 /// Once shutdown has begun, new reactions are ignored.
 /// </summary>
 protected override void StartAttack(){if(_death<0)_attack=0;}
 protected override void StartHit(){if(_death<0)_hit=0;}
 protected override void StartSignature(){if(_death<0)_signature=0;}
 protected override void StopSignature(){_signature=10;QueueRedraw();}
 protected override void ResetReactions(){_attack=_hit=10;QueueRedraw();}
 public void PlayShutdown(){if(_death>=0)return;StopAnimations();_death=0;QueueRedraw();}
 /// <summary>
 /// One completion source is reused, so repeated calls during a shutdown share a task. Asynchronous
 /// continuations keep awaiting code from resuming inside _Process.
 /// </summary>
 public Task PlayDeathAsync(){if(!ArtworkAvailable||!IsInsideTree())return Task.CompletedTask;_shutdown??=new(TaskCreationOptions.RunContinuationsAsynchronously);PlayShutdown();if(ShutdownComplete)_shutdown.TrySetResult();return _shutdown.Task;}
 public void ResetPreview(){_shutdown?.TrySetResult();_shutdown=null;_death=-1;StopAnimations();QueueRedraw();}
 public override void _ExitTree(){base._ExitTree();_shutdown?.TrySetResult();}
 /// <summary>
 /// While alive, animation depends on CanAnimate; during shutdown it only needs to be visible in
 /// the tree. _time freezes once shutdown starts.
 /// </summary>
 public override void _Process(double delta){base._Process(delta);if(!(_death<0?CanAnimate:IsInsideTree()&&IsVisibleInTree()&&!IsQueuedForDeletion()))return;float dt=(float)delta;if(_death>=0)_death=Mathf.Min(2,_death+dt);else _time+=dt;_attack=Mathf.Min(10,_attack+dt);_hit=Mathf.Min(10,_hit+dt);_signature=Mathf.Min(10,_signature+dt);QueueRedraw();if(ShutdownComplete)_shutdown?.TrySetResult();}
 /// <summary>
 /// With a crop at (100,100) sized 400x400 and a 200x200 control, source point (300,300) maps to
 /// (100,100).
 /// </summary>
 Vector2 Point(Vector2 p)=>(p-_crop.Position)*Size/_crop.Size; Vector2[] Polygon(Vector2[] p){var o=new Vector2[p.Length];for(int i=0;i<p.Length;i++)o[i]=Point(p[i]);return o;}
 /// <summary>
 /// Attack eases to 1 over 0.24 s, then falls linearly to 0 at 0.8 s; at 0.52 s it is 0.5. Lunge
 /// drops from 1 to 0 between 0.24 and 0.38 s.
 /// </summary>
 public override void _Draw(){if(_texture==null||Size.X<=0||Size.Y<=0)return;float hit=_hit<0.34f?Mathf.Pow(1-_hit/0.34f,2):0;float attack=_attack<0.24f?Mathf.SmoothStep(0,1,_attack/0.24f):_attack<0.8f?1-(_attack-0.24f)/0.56f:0;float lunge=_attack is>=0.24f and<0.38f?1-(_attack-0.24f)/0.14f:0;var c=Size/2;var jitter=_death>=0?Vector2.Zero:new Vector2(MotionPixels*Mathf.Sin(_time*.8f)-hit*3,MotionPixels*.35f*Mathf.Sin(_time*.6f)+hit);
 // Brightness holds until 1.2 s into shutdown and then dims to 0.35 by 2 s. Alpha falls from 1 to
 // 0.65 across the whole two seconds.
 DrawSetTransform(c+jitter,_death>=0?0:Mathf.Sin(_time*.7f)*.008f-hit*.025f);float fade=_death<0?1:Mathf.Lerp(1,.35f,Mathf.Clamp((_death-1.2f)/.8f,0,1));DrawTextureRect(_texture,new Rect2(-c,Size),false,new Color(fade,fade,fade,_death>=0?Mathf.Lerp(1,.65f,_death/2):1));DrawSetTransform(c+jitter,_death>=0?0:Mathf.Sin(_time*.7f)*.008f-hit*.025f);
 // Screen i goes dark at 0.45 + 0.35i seconds, which is 0.45, 0.8 and 1.15. Screens turn red while
 // attack exceeds 0.05. During a signature, streams double and scroll faster.
 for(int i=0;i<Screens.Length;i++){var s=Polygon(Screens[i]);for(int j=0;j<s.Length;j++)s[j]-=c;bool fallen=_death>=.45f+i*.35f;var bg=fallen?new Color(.005f,.012f,.01f,.96f):new Color(attack>.05f?1:.02f,attack>.05f?.1f:1,.2f,(.1f+attack*.38f+hit*.25f)*ActivityStrength);DrawColoredPolygon(s,bg);if(!fallen){if(_death>=0&&Mathf.Sin(_death*19+i*1.7f)>.3f)DrawColoredPolygon(s,new Color(.35f,1,.6f,.35f));int streams=SignatureActive?8:4;for(int r=0;r<streams;r++){float t=(r/(float)streams+_time*(SignatureActive?.9f:.12f))%1;var a=s[0].Lerp(s[3],t);var b=s[1].Lerp(s[2],t);float wave=.35f+.5f*(.5f+.5f*Mathf.Sin(r*2.7f+i));DrawLine(a.Lerp(b,.08f),a.Lerp(b,wave),new Color(attack>.05f?1:.2f,attack>.05f?.3f:1,.45f,(SignatureActive?.65f:.32f)*ActivityStrength),.8f,true);if(r==1&&(_time*2+i)%2<1)DrawLine(a.Lerp(b,.7f),a.Lerp(b,.8f),new Color(.6f,1,.75f,.7f*ActivityStrength),1,true);}}}
 // Each eye closes for 0.18 s in every 4.7 s cycle, with the two eyes offset. Eyes also close
 // during strong hits, flicker from 0.2 s of shutdown, and stay shut from 1.1 s.
 for(int i=0;i<2;i++){var e=Polygon(Eyes[i]);for(int j=0;j<e.Length;j++)e[j]-=c;bool blink=(_time+i*1.1f)%4.7f<.18f||hit>.3f||_death>=1.1f||(_death>=.2f&&Mathf.Sin(_death*24+i*2)>.8f);DrawColoredPolygon(e,blink?new Color(.001f,.012f,.007f,.94f):new Color(.15f,1,.5f,(.18f+attack*.5f+(SignatureActive?.35f:0))*ActivityStrength));}
 // The lunge ring grows from radius 8 to 16 as it fades. Sparks rise from the mouth between 0.2
 // and 1.2 s of shutdown.
 var mouth=Point(new Vector2(486,299))-c;if(lunge>0)DrawArc(mouth,8+8*(1-lunge),0,Mathf.Tau,48,new Color(1,.3f,.08f,lunge*.8f),2,true);if(_death is>=.2f and<1.2f)for(int i=0;i<5;i++)DrawLine(mouth+new Vector2(i*3-6,0),mouth+new Vector2(i*4-8,-4-(_death*.9f+i)%1*8),new Color(.3f,1,.6f,(1-_death/1.2f)*.7f),1,true);DrawSetTransform(Vector2.Zero,0,default);}
}
