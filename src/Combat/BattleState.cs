/*
 * Holds the mutable state of one battle, seeded from the run's GameState, and snapshots its end
 * result into an immutable BattleOutcome. The BattleState constructor copies the run's loot
 * loadout, subnet, integrity, owned programs and upgrade levels, so changes made during the battle
 * stay local to it. Adversaries enter and leave only through AddAdversary and RemoveAdversary,
 * which keep instance ids unique within the battle. BattleOutcome copies the loot slots and
 * consumed loot ids when it is built, so later edits to the BattleState do not show in it.
 */
using CyberHacker.Data;
using CyberHacker.Game;
using System.Collections.ObjectModel;

namespace CyberHacker.Combat;

/// <summary>
/// Result of a finished battle, read from a BattleState at construction; integrity, stolen credits
/// and loot slots are the values at that moment.
/// </summary>
public sealed class BattleOutcome
{
    internal GameState Owner { get; }
    internal BattleContent Content { get; }
    public Guid BattleId { get; }
    public string ServerId { get; }
    public int SubnetNumber { get; }
    public BattleOutcomeKind Kind { get; }
    public int Integrity { get; }
    public int LootCredits { get; }
    public int StolenCredits { get; }
    public int EnemiesDefeated { get; }
    public IReadOnlyList<string> ConsumedLootIds { get; }
    public IReadOnlyList<string> LootSlots { get; }
    public EventCounters EventCounters { get; internal set; } = new();

    internal BattleOutcome(
        GameState owner,
        Guid battleId,
        BattleState state,
        BattleOutcomeKind kind,
        IEnumerable<string> consumedLoot,
        int lootCredits,
        BattleContent content,
        int enemiesDefeated = 0)
    {
        Owner = owner;
        Content = content;
        BattleId = battleId;
        ServerId = state.ServerId;
        SubnetNumber = state.SubnetNumber;
        Kind = kind;
        Integrity = state.Integrity;
        // Materialised into a new array so a lazy or later-modified sequence passed by the caller
        // cannot change the recorded ids.
        ConsumedLootIds = Array.AsReadOnly(consumedLoot.ToArray());
        // Copied rather than wrapped, so slots the BattleState consumes after this point still
        // appear here as they were.
        LootSlots = Array.AsReadOnly(state.LootSlots.ToArray());
        LootCredits = lootCredits;
        StolenCredits = state.PendingStolenCredits;
        EnemiesDefeated = enemiesDefeated;
    }
}

public sealed class BattleState
{
    private readonly string[] _lootSlots;

    public string ServerId { get; }
    public int SubnetNumber { get; }
    public int PhishingSuccesses { get; internal set; }
    public int PendingStolenCredits { get; internal set; }
    public int PhishingStartingPayout { get; internal set; }
    public bool PhishingLocked => PhishingSuccesses >= 4;
    /// <summary>
    /// Doubles per success: a starting payout of 10 with 2 successes gives 10 &lt;&lt; 2 = 40, and
    /// the fourth success locks the payout at 0, so the largest multiplier reached is 8.
    /// </summary>
    public int NextPhishingPayout => PhishingLocked ? 0 : PhishingStartingPayout << PhishingSuccesses;
    public int Integrity { get; private set; }
    public int MaxIntegrity { get; private set; }
    public int Firewall { get; set; }
    public int StartingFirewall { get; set; }
    public int Power { get; set; }
    public int RateLimitExecutions { get; internal set; }
    public int Trace { get; internal set; }
    public bool RateLimitActive { get; internal set; }
    public bool TraceActive { get; internal set; }
    public bool Segmented { get; internal set; }
    public BattlePhase Phase { get; private set; }
    public int TurnNumber { get; private set; }
    public IReadOnlyList<AdversaryBattleState> Adversaries { get; }
    public PendingProgramSelection? PendingProgramSelection { get; internal set; }
    public IReadOnlyDictionary<string, int> ProgramUpgradeLevels { get; }
    public bool AdrenalineWeakenAtTurnEnd { get; internal set; }
    /// <summary>
    /// A live read-only view: slots nulled by ConsumeLootSlot show up as null here without shifting
    /// the other slots' indexes.
    /// </summary>
    public IReadOnlyList<string> LootSlots => Array.AsReadOnly(_lootSlots);
    /// <summary>
    /// Nulls the slot instead of removing it so slot indexes stay stable; an index outside the
    /// loadout throws IndexOutOfRangeException.
    /// </summary>
    internal void ConsumeLootSlot(int slot) => _lootSlots[slot] = null;

    // One-battle loot flags
    public bool AlwaysIgnoreShields { get; set; }
    public bool AlwaysDamageBoost { get; set; }
    public int HealOnKill { get; set; }
    public int ShieldOnKill { get; set; }
    public int BonusDamage { get; set; }
    public int SelfDamagePerTurn { get; set; }

    // Adversary modifier flags
    public bool EnemiesIgnorePlayerShields { get; set; }
    public bool EnemiesAlwaysDamageBoost { get; set; }
    public bool ForceNoShields { get; set; }
    public Dictionary<int, int> ConfusedCosts { get; } = new();
    public int MaxPower { get; set; } = 3;
    public int HandSize { get; set; } = 5;
    public double MapDifficultyMultiplier { get; set; } = 1.0;
    /// <summary>
    /// Starts at 1 and only grows, so ids of removed adversaries are never handed out again in the
    /// same battle.
    /// </summary>
    public int NextAdversaryInstanceId { get; private set; } = 1;
    private readonly List<AdversaryBattleState> _adversaries = new();

    public List<string> DeckProgramIds { get; } = new();
    public ProgramTrash TrashHeapProgramIds { get; } = new();
    public Guid ProgramCopyScope { get; } = Guid.NewGuid();
    public ProgramMemory CurrentHandProgramIds { get; } = new();
    public List<BattleEffect> ActiveEffects { get; } = new();
    public List<BattleEffect> UpcomingEffects { get; } = new();
    public List<GlobalEffect> ActiveGlobalEffects { get; } = new();
    public List<GlobalEffect> UpcomingGlobalEffects { get; } = new();
    public Dictionary<string, GameProgram> TemporaryPrograms { get; } = new();
    public List<string> ActivatedOneBattleLootIds { get; } = new();

    public BattleState(string serverId, GameState run)
    {
        ArgumentNullException.ThrowIfNull(run);
        if (string.IsNullOrWhiteSpace(serverId)) throw new ArgumentException("Server ID required.", nameof(serverId));
        ServerId = serverId;
        // ToArray makes a private copy, so consuming slots in battle leaves the run's loadout
        // untouched.
        _lootSlots = run.LootLoadout.ToArray();
        SubnetNumber = run.CurrentSubnet;
        Integrity = run.Integrity; MaxIntegrity = run.MaxIntegrity;
        DeckProgramIds.AddRange(run.OwnedProgramIds);
        ProgramUpgradeLevels = new ReadOnlyDictionary<string, int>(
            run.ProgramUpgradeLevels.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
        // Wraps the backing list, so callers see adversaries added or removed later but cannot
        // modify the list themselves.
        Adversaries = _adversaries.AsReadOnly();
    }

    /// <summary>
    /// Clamps to 0..MaxIntegrity, so 150 with a maximum of 100 is stored as 100 and -5 as 0.
    /// </summary>
    public void SetIntegrity(int value) => Integrity = Math.Clamp(value, 0, MaxIntegrity);
    /// <summary>
    /// Lowering the maximum pulls integrity down to it; raising the maximum leaves integrity where
    /// it was.
    /// </summary>
    public void SetMaxIntegrity(int value) { if (value < 1) throw new ArgumentOutOfRangeException(nameof(value)); MaxIntegrity = value; Integrity = Math.Min(Integrity, value); }

    public void SetTurnPosition(BattlePhase phase, int turnNumber)
    {
        if (!Enum.IsDefined(phase)) throw new ArgumentOutOfRangeException(nameof(phase));
        // Setup must be turn 0, player and enemy turns must be turn 1 or later, and any other
        // defined phase only needs a non-negative turn.
        if (turnNumber < 0 ||
            (phase == BattlePhase.Setup && turnNumber != 0) ||
            ((phase is BattlePhase.PlayerTurn or BattlePhase.EnemyTurn) && turnNumber == 0)) {
            throw new ArgumentOutOfRangeException(nameof(turnNumber));
        }
        Phase = phase;
        TurnNumber = turnNumber;
    }

    public AdversaryBattleState AddAdversary(string templateId) {
        if (string.IsNullOrWhiteSpace(templateId)) throw new ArgumentException("Enemy template ID required.", nameof(templateId));
        // The id is taken before the increment; the checked context throws OverflowException
        // instead of wrapping past int.MaxValue.
        var enemy = new AdversaryBattleState(checked(NextAdversaryInstanceId++), templateId);
        _adversaries.Add(enemy);
        return enemy;
    }

    public bool RemoveAdversary(int instanceId) {
        var idx = _adversaries.FindIndex(enemy => enemy.InstanceId == instanceId);
        if (idx < 0) return false;
        // Clears the adversary's trojan payloads before dropping it, so nothing still holding the
        // object sees stale payloads; an unknown id returns false and changes nothing.
        _adversaries[idx].TrojanPayloads.Clear();
        _adversaries.RemoveAt(idx); return true;
    }
}
