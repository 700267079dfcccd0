/*
 * Records a snapshot of a BattleState when constructed, and later compares a newer state against
 * it to append battle events describing what changed. The constructor copies scalar vitals,
 * per-enemy health, shields and template, status views, resources and program lists. Append
 * rebuilds the same views from the new state and emits events in a fixed order: credits, player
 * vitals, enemy vitals or spawns, status removals, applied or changed statuses, kills, resources
 * and programs. The snapshot is never updated, so each Append call compares against
 * construction-time values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;

namespace CyberHacker.Combat;

internal sealed class BattleChanges
{
  private readonly int _stolen,_integrity,_firewall;
  private readonly Dictionary<int,(int Health,int Shields,string TemplateId)> _enemies;
  private readonly Dictionary<Guid,StatusView> _statuses;
  private readonly ResourcesView _resources;
  private readonly ProgramsView _programs;
  public BattleChanges(BattleState state){
    _stolen=state.PendingStolenCredits;_integrity=state.Integrity;_firewall=state.Firewall;
    // Keyed by InstanceId, so ToDictionary throws if two adversaries share an id.
    _enemies=state.Adversaries.ToDictionary(a=>a.InstanceId,a=>(a.Health,a.Shields,a.TemplateId));
    _statuses=Statuses(state);_resources=Resources(state);_programs=Programs(state);
  }
  static ResourcesView Resources(BattleState s)=>new(s.Power,s.MaxPower,s.HandSize,s.SelfDamagePerTurn);
  /// <summary>
  /// ToArray copies each collection, so the snapshot does not follow later changes to the state's
  /// lists.
  /// </summary>
  static ProgramsView Programs(BattleState s)=>new(Array.AsReadOnly(s.DeckProgramIds.ToArray()),Array.AsReadOnly(s.CurrentHandProgramIds.ToArray()),Array.AsReadOnly(s.TrashHeapProgramIds.ToArray()),Array.AsReadOnly(s.TemporaryPrograms.Values.ToArray())){Slots=Array.AsReadOnly(s.CurrentHandProgramIds.Slots.ToArray())};
  /// <summary>
  /// Flattens every kind of status into one id-keyed map; Add throws if two sources produce the
  /// same Guid.
  /// </summary>
  static Dictionary<Guid,StatusView> Statuses(BattleState s){var r=new Dictionary<Guid,StatusView>();
    // An effect tied to an adversary is shown as Server-side, otherwise Player; effects found in
    // UpcomingEffects are flagged as upcoming.
    foreach(var e in s.ActiveEffects.Concat(s.UpcomingEffects))r.Add(e.Id,new StatusView(e.Id,e.EffectType.ToString(),e.AdversaryInstanceId,e.AdversaryInstanceId.HasValue?PlayerOrServer.Server:PlayerOrServer.Player,null,null,e.TurnsRemaining,null,e.Expiry,s.UpcomingEffects.Contains(e)));
    foreach(var g in s.ActiveGlobalEffects)r.Add(g.Id,new StatusView(g.Id,g.EffectType.ToString(),null,g.AppliesTo,g.SourceInstanceId,null,null,null,BattleEffectExpiry.PhaseTicks,false));
    foreach(var a in s.Adversaries){if(a.IsIsolated)r.Add(a.IsolationStatusId,new StatusView(a.IsolationStatusId,"Isolated",a.InstanceId,PlayerOrServer.Server,null,null,a.IsolationTurnsRemaining,null,BattleEffectExpiry.PhaseTicks,false));
      foreach(var d in a.DamageOverTimeEffects){r.Add(d.Id,new StatusView(d.Id,"DamageOverTime",a.InstanceId,PlayerOrServer.Server,null,d.SourceProgramId,d.TurnsRemaining,d.Damage,BattleEffectExpiry.PhaseTicks,false));
       // Patient Zero is kept only while turns remain, so it ends with a StatusRemoved once the
       // count reaches zero.
       if(d.IsPatientZero&&d.TurnsRemaining>0)r.Add(d.PatientZeroStatusId,new StatusView(d.PatientZeroStatusId,"PatientZero",a.InstanceId,PlayerOrServer.Server,null,d.SourceProgramId,d.TurnsRemaining,d.Damage,BattleEffectExpiry.PhaseTicks,false));}}
    return r;}
  /// <summary>
  /// Player vitals use the Integrity and Firewall pair, with a null id.
  /// </summary>
  public void Append(BattleState state,List<BattleEvent> events,DamageAudioSource? damageSource=null){var currentStatuses=Statuses(state);
    if(_stolen!=state.PendingStolenCredits)events.Add(new(BattleEventKind.CreditsStolen,null,"phishingattack",_stolen,state.PendingStolenCredits));
    Vitals(null,_integrity,state.Integrity,_firewall,state.Firewall,events);
    foreach(var a in state.Adversaries){
      if(_enemies.TryGetValue(a.InstanceId,out var old)){
        // Orphan-collapsed enemies that existed before emit no vitals events; enemies not in the
        // snapshot are reported as spawned with full current values.
        if(!a.OrphanCollapsed)Vitals(a.InstanceId,old.Health,a.Health,old.Shields,a.Shields,events,damageSource);
      } else events.Add(new(BattleEventKind.EnemySpawned,a.InstanceId,a.TemplateId,0,a.Health,null,0,a.Shields));
    }
    foreach(var s in _statuses.Values)if(!currentStatuses.ContainsKey(s.Id))events.Add(new(BattleEventKind.StatusRemoved,s.EnemyId,null,s.Turns??0,0,s.Type,null,null,s,null));
    // A status missing from the snapshot is reported as applied, and one whose view compares
    // unequal as changed; null Turns become 0.
    foreach(var n in currentStatuses.Values){_statuses.TryGetValue(n.Id,out var old);if(old!=n)events.Add(new(old==null?BattleEventKind.StatusApplied:BattleEventKind.StatusChanged,n.EnemyId,null,old?.Turns??0,n.Turns??0,n.Type,null,null,old,n));}
    // Any snapshot enemy absent from the new state counts as killed, with health and shields
    // dropping to 0.
    foreach(var old in _enemies)if(!state.Adversaries.Any(a=>a.InstanceId==old.Key))events.Add(new(BattleEventKind.EnemyKilled,old.Key,old.Value.TemplateId,old.Value.Health,0,null,old.Value.Shields,0));
    var r=Resources(state);if(r!=_resources)events.Add(new(BattleEventKind.ResourcesChanged,null,null,0,0,null,null,null,null,null,null,null,_resources,r));
    var programs=Programs(state);
    // The hand is compared through its Slots, not through the hand id list.
    if(!_programs.Deck.SequenceEqual(programs.Deck)||!_programs.Slots.SequenceEqual(programs.Slots)||!_programs.Trash.SequenceEqual(programs.Trash)||!_programs.Temporary.SequenceEqual(programs.Temporary))events.Add(new(BattleEventKind.ProgramsChanged,null,null,0,0,null,null,null,null,null,null,null,null,null,_programs,programs));
  }
  /// <summary>
  /// Emits a firewall event before a health event; damageSource is attached only to decreases, so
  /// shields 5→2 carry it while health 10→12 becomes Healing without it.
  /// </summary>
  static void Vitals(int? id,int beforeHealth,int afterHealth,int beforeShield,int afterShield,List<BattleEvent> events,DamageAudioSource? damageSource=null){
    if(beforeShield!=afterShield)events.Add(new(BattleEventKind.FirewallChanged,id,null,beforeShield,afterShield,null,null,null,null,null,null,null,null,null,null,null,null,null,afterShield<beforeShield?damageSource:null));
    if(beforeHealth!=afterHealth)events.Add(new(afterHealth<beforeHealth?BattleEventKind.Damage:BattleEventKind.Healing,id,null,beforeHealth,afterHealth,null,null,null,null,null,null,null,null,null,null,null,null,null,afterHealth<beforeHealth?damageSource:null));
  }
}
