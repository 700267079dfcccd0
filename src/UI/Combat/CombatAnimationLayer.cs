/*
 * Draws a full-screen combat overlay of projectile pulses, enemy death dissolves, clone replica
 * flights, zone bursts, RAM-panel damage smoke and a confusion swirl. Callers start effects
 * through Launch, GhostTick, ZoneEffect, CaptureDeath, IntegrityHit and the status setters, which
 * store positions divided by the layer size so they follow resizes. _Process ages every entry,
 * fires each pulse's impact once (counters, replica start, recoil, status event) and removes
 * expired entries. Per-frame processing is switched off whenever Active is false. _Draw multiplies
 * the stored positions back by Size and keeps program card labels in a protected-area list for the
 * effect drawers.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

namespace CyberHacker.UI.Combat;
public partial class CombatAnimationLayer : Control
{
	/// <summary>
	/// Shared limit for pulses, deaths, replicas, zones and protected areas; new pulses, zones and
	/// death captures are ignored once their list is full.
	/// </summary>
	public const int Capacity = 16;
	public const float TravelSeconds = 0.288f;
	public const float ImpactSeconds = 0.312f;
	/// <summary>
	/// Also serves as the travel time of a Trojan pulse in PulseTravel and DrawTrojan.
	/// </summary>
	public const float DeathDissolveSeconds = 0.24f;
	public int ReplicaCount => _replicas.Count;
	public int ReplicationsStarted { get; private set; }
	public Vector2 LastReplicaDestination { get; private set; }
	/// <summary>
	/// Only the most recently launched pulse can receive a replica, and only when it is a
	/// CloneAttack, so this must follow that Launch directly. The flight itself starts when the
	/// pulse impacts.
	/// </summary>
	public void AttachReplica(Texture2D texture, Vector2 destination)
	{ if (_pulses.Count == 0 || _pulses[^1].Visual != TravelVisual.CloneAttack) return; _pulses[^1].Replica = texture; _pulses[^1].ReplicaDestination = Normalize(destination); }
	public int DeathSnapshotCount => _deaths.Count;
	/// <summary>
	/// Returns true when the enemy is already captured. The dissolve waits for the latest arrival
	/// among pulses aimed at the enemy: a 0.288 s pulse aged 0.1 s gives Arrival 0.188. Penetration
	/// adds 0.5 s. With no such pulse, remaining stays -1 and nothing is captured.
	/// </summary>
	public bool CaptureDeath(EnemyView enemy)
	{
		foreach (var death in _deaths) if (death.Id == enemy.InstanceId) return true;
		float remaining = -1;
		foreach (var pulse in _pulses)
			if (pulse.TargetId == enemy.InstanceId)
				remaining = Mathf.Max(remaining, Mathf.Max(0, PulseTravel(pulse) + (pulse.Visual == TravelVisual.Penetration ? .5f : 0) - pulse.Age));
		if (remaining < 0 || _deaths.Count >= Capacity) return false;
		var artwork = enemy.GetNode<TextureRect>("%Artwork"); if (artwork.Texture == null) return false;
		// The artwork transform is stored divided by the layer size; DrawDeaths scales it back, so
		// the snapshot stays aligned after a resize.
		var t = GetGlobalTransformWithCanvas().AffineInverse() * artwork.GetGlobalTransformWithCanvas(); var size = Size.Max(Vector2.One);
		_deaths.Add(new DeathSnapshot { Id = enemy.InstanceId, Texture = artwork.Texture, Size = artwork.Size, Transform = new Transform2D(t.X / size, t.Y / size, t.Origin / size), FlipH = artwork.FlipH, FlipV = artwork.FlipV, Arrival = remaining });
		// The live artwork is hidden, leaving only the snapshot visible.
		artwork.Hide(); SetProcess(true); QueueRedraw(); return true;
	}
	public bool Confused { get; private set; }
	public int ActivePulseCount => _pulses.Count;
	public event System.Action StatusVisualsChanged;
	/// <summary>
	/// ORs the persistent energy flags of pulses still travelling to the target; impacted pulses no
	/// longer count.
	/// </summary>
	public StatusEnergy PendingStatusEnergy(int target) { var e = StatusEnergy.None; foreach (var p in _pulses) if (p.TargetId == target && !p.Impacted) e |= PresentationRegistry.PersistentEnergy(p.Visual); return e; }
	public bool CoordinatedActive => _pulses.Exists(p => p.Visual == TravelVisual.Coordinated);
	public bool CoordinatedTravelling => _pulses.Exists(p => p.Visual == TravelVisual.Coordinated && !p.Impacted);
	public bool ExpansionActive => _pulses.Exists(p => ExpansionProgramVfx.Handles(p.Visual));
	public bool ExpansionTravelling => _pulses.Exists(p => ExpansionProgramVfx.Handles(p.Visual) && !p.Impacted);
	public void GhostTick(Vector2 target)
	{ int before=_pulses.Count; Launch(target,target,false,false,false,null,false,null,TravelVisual.GhostProcess); if(_pulses.Count>before)_pulses[^1].Age=ExpansionProgramVfx.Arrival(TravelVisual.GhostProcess); }
	public int LaunchedCount { get; private set; }
	public int ImpactCount { get; private set; }
	public Vector2 LastOrigin { get; private set; }
	public Vector2 LastDestination { get; private set; }
	public bool LastFirewall { get; private set; }
	public bool LastIntegrity { get; private set; }
	public int TrojanLaunchCount { get; private set; }
	public TravelVisual LastVisual { get; private set; }
	public int LaunchCount(TravelVisual visual) => _launchCounts.GetValueOrDefault(visual);
	/// <summary>
	/// Order matters: expansion visuals win, then Trojan (0.24 s), then result visuals, then the
	/// four special visuals, else 0.288 s.
	/// </summary>
	static float PulseTravel(Pulse p)
	{
		if (ExpansionProgramVfx.Handles(p.Visual)) return ExpansionProgramVfx.Arrival(p.Visual);
		return p.Trojan ? DeathDissolveSeconds : ProgramResultVfx.Handles(p.Visual) ? ProgramResultVfx.Travel(p.Visual) : p.Visual is TravelVisual.Tendril or TravelVisual.Infection or TravelVisual.CloneAttack or TravelVisual.Coordinated ? SpecialProgramVfx.Travel(p.Visual) : TravelSeconds;
	}
	public int ImpactCountFor(TravelVisual visual) => _impactCounts.GetValueOrDefault(visual);
	public int SmokeHitCount { get; private set; }
	public bool CriticalSmoke { get; private set; }
	public float SmokeStrength { get; private set; }
	/// <summary>
	/// Each setter and _Process end with SetProcess(Active), so processing stops once nothing is
	/// left to animate.
	/// </summary>
	bool Active => Confused || CriticalSmoke || _smokeRemaining > 0 || _pulses.Count > 0 || _deaths.Count > 0 || _replicas.Count > 0 || _zones.Count > 0;
	public void IntegrityHit(int damage)
	{
		// Each hit resets the 1.8 s timer and raises strength by 0.45 plus damage/50, with damage
		// capped at 30. From 0, damage 10 gives 0.65; later hits clamp at 1.
		if (damage <= 0) return; SmokeHitCount++; _smokeRemaining = SmokeSeconds; SmokeStrength = Mathf.Min(1, SmokeStrength + .45f + Mathf.Min(damage, 30) / 50f); SetProcess(true); QueueRedraw();
	}
	public void SetCriticalSmoke(int integrity, int maximum, bool combatActive)
	{ CriticalSmoke = combatActive && maximum > 0 && integrity > 0 && integrity * 4L <= maximum; SetProcess(Active); QueueRedraw(); }
	ScrollContainer _ramScroll;
	readonly CodeStream _codeStream = new();
	readonly RamDamageSmoke _smoke = new();
	readonly SpecialProgramVfx _special = new();
	readonly ProgramResultVfx _results = new();
	readonly List<ReplicaFlight> _replicas = new(Capacity);
	readonly List<DeathSnapshot> _deaths = new(Capacity);
	readonly List<Pulse> _pulses = new(Capacity);
	readonly List<Rect2> _protectedAreas = new(Capacity);
	/// <summary>
	/// Launches of Trojan pulses are counted under Injection, not under their visual.
	/// </summary>
	readonly Dictionary<TravelVisual, int> _launchCounts = new(), _impactCounts = new();
	/// <summary>
	/// Running seconds that drive the smoke and confusion swirl motion.
	/// </summary>
	float _phase;
	float _smokeRemaining;
	public const float SmokeSeconds = 1.8f;
	public override void _Ready()
	{
		// Input passes through the overlay, it draws above siblings, and effects may extend past
		// its rect.
		MouseFilter = MouseFilterEnum.Ignore; FocusMode = FocusModeEnum.None; ZIndex = 10; ClipContents = false;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Idle until the first effect starts.
		SetProcess(false);
	}
	/// <summary>
	/// RamBounds reads this scroll on every draw through DrawSmoke, so it must be set before the
	/// layer draws.
	/// </summary>
	public void Configure(ScrollContainer scroll) { _ramScroll = scroll; }
	/// <summary>
	/// Centre of the control expressed in this layer's local coordinates.
	/// </summary>
	public Vector2 VisualAnchor(Control control) => GetGlobalTransformWithCanvas().AffineInverse() * (control.GetGlobalTransformWithCanvas() * (control.Size / 2));
	public Vector2 RamAnchor => VisualAnchor(_ramScroll);
	/// <summary>
	/// Size.Max(Vector2.One) avoids dividing by a zero-sized layer; on 800×600, (400,300) becomes
	/// (0.5,0.5).
	/// </summary>
	Vector2 Normalize(Vector2 p) => p / Size.Max(Vector2.One);
	public void Launch(Vector2 from, Vector2 to, bool hostile, bool firewall, bool integrity, EnemyView enemy = null, bool trojan = false, int? targetId = null, TravelVisual visual = TravelVisual.CodeStream)
	{
		// A full list drops the launch silently; no Last values or counters change.
		if (_pulses.Count >= Capacity) return;
		LastOrigin = from; LastDestination = to; LastFirewall = firewall; LastIntegrity = integrity;
		// Fallback artwork size when there is no valid enemy.
		var artwork = new Vector2(100, 120);
		if (IsInstanceValid(enemy))
		{
			// Measures the artwork's on-screen size through both canvas transforms, clamped to
			// 40–220 wide and 40–200 tall.
			var image = enemy.GetNode<Control>("%Artwork"); var inv = GetGlobalTransformWithCanvas().AffineInverse(); var t = inv * image.GetGlobalTransformWithCanvas(); var actual = (t * image.Size - t * Vector2.Zero).Abs(); artwork = actual.Clamp(new Vector2(40, 40), new Vector2(220, 200));
		}
		// An explicit targetId takes precedence over the enemy's instance id.
		_pulses.Add(new Pulse { From = Normalize(from), To = Normalize(to), Hostile = hostile, Firewall = firewall, Integrity = integrity, Enemy = enemy, Trojan = trojan, TargetId = targetId ?? enemy?.InstanceId, Visual = visual, Artwork = Normalize(artwork) });
		LastVisual = trojan ? TravelVisual.Injection : visual; _launchCounts[LastVisual] = LaunchCount(LastVisual) + 1;
		if (trojan) TrojanLaunchCount++;
		LaunchedCount++; SetProcess(true); QueueRedraw();
	}
	public void SetConfused(bool active) { Confused = active; SetProcess(Active); QueueRedraw(); }
	public void Stop(bool preserveDeaths = false)
	{
		// Pending replicas are dropped, so impacting pulses start no further flights.
		_replicas.Clear(); _zones.Clear(); foreach (var p in _pulses) p.Replica = null;
		Confused = false; CriticalSmoke = false; _smokeRemaining = 0; SmokeStrength = 0;
		// Keeps only pulses whose target still has a death snapshot, so those dissolves keep their
		// timing; pulses with no target id are removed.
		if (preserveDeaths) _pulses.RemoveAll(p => !_deaths.Exists(d => d.Id == p.TargetId));
		else { _pulses.Clear(); _deaths.Clear(); }
		SetProcess(Active); QueueRedraw(); StatusVisualsChanged?.Invoke();
	}
	/// <summary>
	/// The event is cleared first, so Stop's notification reaches no handlers during teardown.
	/// </summary>
	public override void _ExitTree() { StatusVisualsChanged = null; Stop(); _smoke.Release(); _special.Release(); }
	public override void _Process(double delta)
	{
		// Replica flights last 0.42 s; reverse loops let RemoveAt run without skipping entries.
		for (var i=_replicas.Count-1;i>=0;i--) { _replicas[i].Age+=(float)delta; if(_replicas[i].Age>=.42f)_replicas.RemoveAt(i); }
		TickZones((float)delta);
		_phase += (float)delta;
		_smokeRemaining = Mathf.Max(0, _smokeRemaining - (float)delta);
		// Strength falls to zero only when the timer runs out; DrawSmoke fades it over the last
		// half second.
		if (_smokeRemaining == 0) SmokeStrength = 0;
		for (var i = _deaths.Count - 1; i >= 0; i--)
		{
			_deaths[i].Age += (float)delta;
			// A snapshot lives until its arrival plus the dissolve time.
			if (_deaths[i].Age >= _deaths[i].Arrival + DeathDissolveSeconds) _deaths.RemoveAt(i);
		}
		var statusChanged = false;
		for (var i = _pulses.Count - 1; i >= 0; i--)
		{
			var pulse = _pulses[i];
			pulse.Age += (float)delta;
			var travel = PulseTravel(pulse);
			// The Impacted flag makes the impact step run exactly once per pulse.
			if (!pulse.Impacted && pulse.Age >= travel)
			{
				pulse.Impacted = true; ImpactCount++;
				var replica = pulse.Replica;
				if (replica is not null && _replicas.Count < Capacity)
				{
					// The flight starts at the pulse origin; when the replica list is full, no
					// flight starts for this pulse.
					_replicas.Add(new ReplicaFlight { Texture = replica, From = pulse.From, To = pulse.ReplicaDestination }); pulse.Replica = null; ReplicationsStarted++;
					LastReplicaDestination = pulse.ReplicaDestination * Size;
				}
				// The status event is raised once after the loop, only if an impacting visual
				// carries persistent energy.
				statusChanged |= PresentationRegistry.PersistentEnergy(pulse.Visual) != StatusEnergy.None;
				_impactCounts[pulse.Visual] = ImpactCountFor(pulse.Visual) + 1;
				// Recoil depends on enum order. It is skipped for every visual from FrostWave to
				// Containment and from Deadlock to GhostProcess, and for an enemy that is gone, out
				// of the tree or queued for deletion.
				if (pulse.Visual is not ((>= TravelVisual.FrostWave and <= TravelVisual.Containment) or (>= TravelVisual.Deadlock and <= TravelVisual.GhostProcess)) && IsInstanceValid(pulse.Enemy) && pulse.Enemy.IsInsideTree() && !pulse.Enemy.IsQueuedForDeletion()) pulse.Enemy.PlayImpactRecoil();
				// The enemy reference is released after impact because it is not needed later.
				pulse.Enemy = null;
			}
			// Time kept after arrival: Coordinated and expansion visuals use a fixed total (1.5 s
			// or Duration), others a tail; a code stream is removed at 0.288+0.312 = 0.6 s.
			var tailDuration = pulse.Visual == TravelVisual.Coordinated ? 1.5f-travel
				: ExpansionProgramVfx.Handles(pulse.Visual) ? ExpansionProgramVfx.Duration(pulse.Visual)-travel
				: pulse.Trojan ? .16f
				: ProgramResultVfx.Handles(pulse.Visual) ? ProgramResultVfx.Impact(pulse.Visual)
				: pulse.Visual is TravelVisual.Infection or TravelVisual.Tendril ? .26f : ImpactSeconds;
			if (pulse.Age >= travel + tailDuration) _pulses.RemoveAt(i);
		}
		SetProcess(Active);
		QueueRedraw();
		if (statusChanged) StatusVisualsChanged?.Invoke();
	}
	public override void _Draw()
	{
		// Deaths are drawn first so every other effect lies on top of them.
		DrawDeaths();
		// Program card cost, title and detail labels are collected again each frame and handed to
		// the effect drawers as protected areas.
		_protectedAreas.Clear();
		var inverse = GetGlobalTransformWithCanvas().AffineInverse();
		var programRow = GetParent().GetNodeOrNull<HBoxContainer>("%Programs");
		if (programRow is not null) foreach (var child in programRow.GetChildren(false)) if (child is ProgramView program)
				{
					Protect(program.GetNodeOrNull<Control>("%Cost")); Protect(program.GetNodeOrNull<Control>("%Title")); Protect(program.GetNodeOrNull<Control>("%Details"));
				}
		// Only the first NullPointer pulse gets true for the final draw argument.
		var nullPointerDrawn = false;
		foreach (var pulse in _pulses)
		{
			var from = pulse.From * Size;
			var to = pulse.To * Size;
			if (ExpansionProgramVfx.Handles(pulse.Visual)) { ExpansionProgramVfx.Draw(this, from, to, pulse.Artwork * Size, new Vector2(Size.X * .5f, to.Y + 70), pulse.Age, pulse.Visual, _protectedAreas, !nullPointerDrawn); if (pulse.Visual == TravelVisual.NullPointer) nullPointerDrawn = true; }
			else if (pulse.Trojan) DrawTrojan(from, to, pulse.Age);
			else if (ProgramResultVfx.Handles(pulse.Visual)) _results.Draw(this, from, to, pulse.Artwork * Size, pulse.Age, pulse.Visual, _protectedAreas);
			else if (pulse.Visual is TravelVisual.Tendril or TravelVisual.Infection) _special.Draw(this, from, to, pulse.Age, pulse.Visual, _protectedAreas);
			else if (pulse.Visual == TravelVisual.CloneAttack)
			{
				// Clone attacks draw two thin streams offset 12 px to either side plus a main
				// stream.
				var direction = to - from; direction = direction.Normalized(); var side = direction.Orthogonal();
				for (var spread = -1; spread <= 1; spread += 2) _codeStream.Draw(this, from + side * spread * 12, to, pulse.Age, false, false, false, 55, _protectedAreas, true, false, 2);
				_codeStream.Draw(this, from, to, pulse.Age, false, pulse.Firewall, pulse.Integrity, 120, _protectedAreas, false, true, 1);
			}
			else if (pulse.Visual == TravelVisual.Coordinated) BotnetVfx.Draw(this, to, pulse.Artwork * Size, pulse.Age);
			else _codeStream.Draw(this, from, to, pulse.Age, pulse.Hostile, pulse.Firewall, pulse.Integrity, 120, _protectedAreas, true, true, 1);
			// After travel, hostile integrity pulses flash five red marks on the RAM panel that
			// fade over the impact time; at age 0.444 s the fault is 0.5 and the alpha is 0.325.
			if (pulse.Hostile && pulse.Integrity && pulse.Age >= TravelSeconds)
			{
				var fault = Mathf.Max(0, 1 - (pulse.Age - TravelSeconds) / ImpactSeconds); var ram = RamBounds();
				for (var mark = 0; mark < 5; mark++) { var p = new Vector2(ram.Position.X + ram.Size.X * (.16f + mark * .16f), ram.Position.Y + 4 + mark % 2 * 3); DrawRect(new Rect2(p, new Vector2(32, 3)), new Color(.9f, .25f, .12f, fault * .65f)); }
			}
		}
		foreach (var r in _replicas)
		{
			// Progress is squared for an easing start, with up to a 24 px lift at mid-flight; the
			// copy shrinks to 65 % by the end.
			var p = Mathf.Clamp(r.Age / .42f, 0, 1); var a = r.From * Size; var b = r.To * Size; var center = a.Lerp(b, p * p) + new Vector2(0, -24 * Mathf.Sin(p * Mathf.Pi));
			var size = new Vector2(38, 48) * (1 - p * .35f);
			// For the first 28 % of the flight an outline marks the source.
			if (p < .28f) DrawRect(new Rect2(a-size*.55f,size*1.1f),new Color(.3f,.95f,1,(1-p)*.45f),false,1);
			DrawTextureRect(r.Texture, new Rect2(center - size / 2, size), false, new Color(.35f, .85f, 1, .5f * (1 - p)));
			DrawRect(new Rect2(center - size / 2, size), new Color(.35f, .85f, 1, .65f * (1 - p)), false, 1);
		}
		DrawZones();
		DrawSmoke();
		// Seven swirls drift along the top edge of the RAM panel while confused.
		if (Confused)
		{
			var bounds = RamBounds();
			for (var mark = 0; mark < 7; mark++) {
				var center = new Vector2(bounds.Position.X + bounds.Size.X * (.08f + mark * .14f) + 10 * Mathf.Sin(_phase * .8f + mark), bounds.Position.Y - 12 + 5*Mathf.Sin(_phase*SmokeSeconds+mark));
				// Spiral point at step/32; the radius grows with u, and SmokeSeconds serves as the
				// turn count, giving 1.8 turns.
				Vector2 Pt(int step) { var u = step / 32f; var phase = u * Mathf.Tau * SmokeSeconds + _phase * 1.6f + mark; return center + new Vector2(Mathf.Cos(phase) * (6 + 16 * u), Mathf.Sin(phase) * (4 + 10 * u)); }
				for (var step=1;step<=32;step++) {
					var color=mark%2==0?new Color(.25f,.85f,.9f,.65f):new Color(.72f,.3f,.67f,.55f);
					// A wide faint line under a thin one gives each segment a glow.
					D(Pt(step-1),Pt(step),new Color(color,.1f),5);
					D(Pt(step-1),Pt(step),color,1.4f);
				}
			}
		}
		void D(Vector2 a,Vector2 b,Color color,float width){DrawLine(a,b,color,width,true);}
		// Hidden or missing controls are skipped; the others are converted into layer-local rects.
		void Protect(Control control) { if (control is null || !control.IsVisibleInTree()) return; var transform = inverse * control.GetGlobalTransformWithCanvas(); _protectedAreas.Add(new Rect2(transform * Vector2.Zero, transform * control.Size - transform * Vector2.Zero)); }
	}
	void DrawDeaths()
	{
		foreach (var death in _deaths)
		{
			var matrix = death.Transform;
			// The normalized snapshot matrix is scaled by the current Size before drawing.
			DrawSetTransformMatrix(new Transform2D(matrix.X * Size, matrix.Y * Size, matrix.Origin * Size));
			// Phase stays 0 until Arrival, then rises to 1 over 0.24 s.
			var phase = Mathf.Clamp((death.Age - death.Arrival) / DeathDissolveSeconds, 0, 1);
			var recoil = phase > 0 ? -4 * Mathf.Sin(Mathf.Min(1, phase * 1.5f) * Mathf.Pi) : 0;
			var source = death.Texture.GetSize();
			for (var band = 0; band < 12; band++)
			{
				// Bands vanish top first, staggered by 0.045; at phase 0.4 band 0 has alpha 0.4
				// and band 11 has 0.895.
				var visible = 1 - Mathf.Clamp(phase * 1.5f - band * .045f, 0, 1);
				var shake = phase > 0 ? Mathf.Sin(band * 3.7f) * 18 * phase : 0;
				var destination = new Rect2(new Vector2(shake, band * death.Size.Y / 12 + recoil), new Vector2(death.Size.X, death.Size.Y / 12));
				var region = new Rect2(new Vector2(0, band * source.Y / 12), new Vector2(source.X, source.Y / 12));
				// Flips are drawn as negative sizes with the position shifted by the band size.
				if (death.FlipH) { destination.Position += new Vector2(destination.Size.X, 0); destination.Size = new Vector2(-destination.Size.X, destination.Size.Y); }
				if (death.FlipV) { region.Position = new Vector2(0, source.Y - (band + 1) * source.Y / 12); destination.Position += new Vector2(0, destination.Size.Y); destination.Size = new Vector2(destination.Size.X, -destination.Size.Y); }
				DrawTextureRectRegion(death.Texture, destination, region, new Color(1, 1, 1, visible));
				if (phase > 0 && phase < .35f) DrawRect(destination, new Color(.2f, .85f, 1, (.35f - phase) * .45f), true);
			}
		}
		// Resets the transform so later draws use layer coordinates.
		DrawSetTransform(Vector2.Zero);
	}
	void DrawTrojan(Vector2 from, Vector2 to, float age)
	{
		var red = new Color(1, .22f, .06f, 1);
		if (age < DeathDissolveSeconds)
		{
			// The tail lags the head by 0.055 s, giving a short streak.
			var head = from.Lerp(to, age / DeathDissolveSeconds);
			var tail = from.Lerp(to, Mathf.Max(0, (age - .055f) / DeathDissolveSeconds));
			DrawLine(tail, head, new Color(red, .12f), 9, true); DrawLine(tail, head, new Color(red, .5f), 4, true); DrawLine(tail, head, red, 1.5f, true);
		}
		else
		{
			// After arrival, a ring and a square expand and fade over 0.16 s, matching the Trojan
			// tail in _Process.
			var t = (age - DeathDissolveSeconds) / .16f;
			DrawArc(to, 6 + 12 * t, 0, Mathf.Tau, 20, new Color(red, 1 - t), 1.5f, true);
			DrawRect(new Rect2(to - new Vector2(4, 4), new Vector2(8, 8)), new Color(red, 1 - t), false, 1.5f);
		}
	}
	/// <summary>
	/// Hit smoke fades in the last 0.5 s of its timer; critical smoke adds 0.8, and the total is
	/// capped at 1.2.
	/// </summary>
	void DrawSmoke() { var f = SmokeStrength * Mathf.Clamp(_smokeRemaining / .5f, 0, 1) + (CriticalSmoke ? .8f : 0); _smoke.Draw(this, RamBounds(), _phase, Mathf.Min(1.2f, f)); }
	Rect2 RamBounds() { var t = GetGlobalTransformWithCanvas().AffineInverse() * _ramScroll.GetGlobalTransformWithCanvas(); return new Rect2(t * Vector2.Zero, t * _ramScroll.Size - t * Vector2.Zero); }

	/// <summary>
	/// From, To, Artwork and ReplicaDestination hold size-normalized values.
	/// </summary>
	sealed class Pulse { public Vector2 From, To, Artwork; public float Age; public bool Hostile, Firewall, Integrity, Impacted, Trojan; public EnemyView Enemy; public int? TargetId; public TravelVisual Visual; public Texture2D Replica; public Vector2 ReplicaDestination; }
	sealed class ReplicaFlight { public Texture2D Texture; public Vector2 From, To; public float Age; }
	sealed class DeathSnapshot { public int Id; public Texture2D Texture; public Transform2D Transform; public Vector2 Size; public bool FlipH, FlipV; public float Age, Arrival; }
	/// <summary>
	/// From and To are normalized like pulse positions.
	/// </summary>
	class ZonePulse { public Vector2 From, To; public TravelVisual Visual; public float Age; }
	readonly List<ZonePulse> _zones = new(Capacity);
	public int ZoneCount => _zones.Count;
	public int ZoneLaunches { get; private set; }
	public Vector2 LastZoneSource { get; private set; }
	public Vector2 LastZoneDestination { get; private set; }
	/// <summary>
	/// Full capacity drops the zone, while the Last values keep raw pixel positions.
	/// </summary>
	public void ZoneEffect(TravelVisual visual, Vector2 from, Vector2 to)
	{
		if (_zones.Count >= Capacity) return;
		_zones.Add(new ZonePulse { Visual = visual, From = Normalize(from), To = Normalize(to) });
		ZoneLaunches++; LastZoneSource = from; LastZoneDestination = to;
		SetProcess(true); QueueRedraw();
	}
	/// <summary>
	/// Zones last 0.55 s.
	/// </summary>
	void TickZones(float delta) { for (var i = _zones.Count-1; i>=0; i--) { _zones[i].Age+=delta; if(_zones[i].Age>=.55f)_zones.RemoveAt(i);} }
	void DrawZones()
	{
		foreach(var zone in _zones)
		{
			var u=Mathf.Clamp(zone.Age/.55f,0,1);var from=zone.From*Size;var to=zone.To*Size;
			var vortex=zone.Visual==TravelVisual.Vortex;
			// A vortex spins 18 particles around the source with a shrinking radius; other visuals
			// carry them from source to destination on a smoothstep path.
			for(var i=0;i<18;i++){var angle=i*Mathf.Tau/18f+(vortex?u*8:u*2);var radius=(vortex?34:20)*(1-u);var origin=vortex?from:from.Lerp(to,Mathf.SmoothStep(0,1,u));var a=origin+Vector2.FromAngle(angle)*radius;var color=vortex?new Color(.035f,.48f,.52f,1-u):new Color(.12f,.85f,.8f,1-u);DrawRect(new Rect2(a,new Vector2(3+i%3,2)),color,true);if(vortex)DrawLine(a,origin+Vector2.FromAngle(angle-.5f)*radius*.75f,new Color(.015f,.28f,.31f,(1-u)*.8f),2,true);}
			if(vortex)DrawCircle(from,10*(1-u),new Color(.003f,.025f,.03f,(1-u)*.7f));
		}
	}
}
