/*
 * Builds read-only id-keyed lookups for programs, adversaries and loot, then validates the content
 * and throws ArgumentException on the first violation found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;
using System.Collections.ObjectModel;

namespace CyberHacker.Combat;

public sealed class BattleContent
{
  public IReadOnlyDictionary<string,GameProgram> Programs{get;}
  public IReadOnlyDictionary<string,Adversary> Adversaries{get;}
  public IReadOnlyDictionary<string,LootItem> Loot{get;}
  /// <summary>
  /// ToDictionary throws on duplicate ids within each collection.
  /// </summary>
  public BattleContent(IEnumerable<GameProgram> programs,IEnumerable<Adversary> adversaries,IEnumerable<LootItem> loot){Programs=new ReadOnlyDictionary<string,GameProgram>(programs.ToDictionary(p=>p.Id));Adversaries=new ReadOnlyDictionary<string,Adversary>(adversaries.ToDictionary(a=>a.Id));Loot=new ReadOnlyDictionary<string,LootItem>(loot.ToDictionary(l=>l.Id));
    if(Programs.Keys.Concat(Adversaries.Keys).Concat(Loot.Keys).Any(string.IsNullOrWhiteSpace))throw new ArgumentException("Content definitions require non-empty IDs.");
    if(Programs.Values.Any(p=>p.PowerCost<0||!Enum.IsDefined(p.Targets)))throw new ArgumentException("Invalid program cost or targeting.");
    // A null StatusDuration passes; level-one-only programs may be neither scalable nor have
    // upgrades.
    if(Programs.Values.Any(p=>p.CorruptCopiesToTrash<0||p.StatusDuration is <=0||p.IsLevelOneOnly&&(p.IsScalable||p.Upgrades.Count>0)))throw new ArgumentException("Invalid Program expansion metadata.");
    foreach(var a in Adversaries.Values){if(a.Health<=0||a.Shields<0)throw new ArgumentException("Invalid enemy vitals: "+a.Id);
      // Null Actions count as empty; a Spawn effect must name an adversary defined in this same
      // content.
      foreach(var action in a.Actions??new()){if(action.Effect?.EffectType==ActionEffectType.Spawn&&(action.Effect.SpawnEnemyId==null||!Adversaries.ContainsKey(action.Effect.SpawnEnemyId)))throw new ArgumentException("Missing spawn definition on "+a.Id);}}
  }
}
