/*
 * Holds the mutable state of one adversary during a battle: health, shields, timed isolation,
 * damage-over-time effects, turn and action counters and flags, keyed by an instance id and its
 * template id. Only code in the same assembly can construct it.
 */
using System;

namespace CyberHacker.Combat;
using System.Collections.Generic;

public sealed class AdversaryBattleState
{
    public int InstanceId { get; }
    public List<DamageOverTimeEffect> DamageOverTimeEffects { get; } = new();
    public List<int> TrojanPayloads { get; } = new();
    /// <summary>
    /// Each instance gets its own random identifier when it is created.
    /// </summary>
    public Guid IsolationStatusId { get; } = Guid.NewGuid();
    public string TemplateId { get; }
    public bool IsSpawned { get; internal set; }
    public int Health { get; set; }
    public int MaxHealth { get; internal set; }
    public int Shields { get; set; }
    public bool OrphanCollapsed { get; internal set; }
    public int IsolationTurnsRemaining { get; internal set; }
    /// <summary>
    /// True for as long as any isolation turns remain.
    /// </summary>
    public bool IsIsolated => IsolationTurnsRemaining > 0;
    public int TurnCount { get; set; }
    public int CurrentActionIndex { get; set; }
    internal int? PredictedCopyId { get; set; }
    public double DamageMultiplier { get; set; } = 1;
    internal bool CounterattackSpent { get; set; }
    /// <summary>
    /// Ordinal comparison, so entries that differ only in case are stored separately.
    /// </summary>
    internal HashSet<string> AdaptedDefinitions { get; }
        = new(StringComparer.Ordinal);

    internal AdversaryBattleState(int instanceId, string templateId)
    {
        InstanceId = instanceId;
        TemplateId = templateId;
    }
}
