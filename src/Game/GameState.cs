/*
 * Holds the whole mutable state of one run: Integrity and its maximum, Credits, Alert, owned
 * Programs and Loot copies, a six-slot Loot loadout, the current subnet's servers, queued battle
 * rewards and Store/Code Smith stock. A battle moves through RegisterBattle, then
 * TryApplyBattleOutcome, which checks the outcome against the registered battle and commits it,
 * then PrepareRewards, ResolveReward and ContinueAfterRewards. While a battle or reward review is
 * open, loadout edits, services and subnet completion are refused. Maximum Integrity is a base
 * value plus the Health of permanent Loot in the loadout, and the loadout methods recompute it.
 * CaptureSave writes a version 5 snapshot. RestoreSave checks every field before rebuilding an
 * instance. Subnets advance through TryAdvanceSubnet and EnterCurrentSubnet, or end with
 * TryCompleteRun at the last subnet.
 */
using System.IO;
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Persistence;
using CyberHacker.Subnet;

namespace CyberHacker.Game;

/// <summary>
/// Explicit model for the current run.
/// </summary>
public sealed class GameState
{
    /// <summary>
    /// Maximum Integrity without the Health of equipped permanent Loot. RemoveLootCopy,
    /// TrySetLootLoadout and InitializeLootLoadout add EquippedHealth to this value to get
    /// MaxIntegrity. The constructor seeds it with maxIntegrity, and RestoreSave overwrites it with
    /// the saved base.
    /// </summary>
    private long _baseMaxIntegrity;
    /// <summary>
    /// Server of the battle recorded by RegisterBattle. TryApplyBattleOutcome only accepts an
    /// outcome whose ServerId matches it, and both battle markers are cleared together.
    /// </summary>
    private string? _activeServerId;
    /// <summary>
    /// Fixes the length of _lootLoadout and the slot count that loadout inputs, saves and outcomes
    /// must provide.
    /// </summary>
    public const int LootSlotCount = 6;
    /// <summary>
    /// Set only by TryCompleteRun and RestoreSave. Status reports Victory whenever it is set,
    /// whatever the Integrity.
    /// </summary>
    private bool _victory;

    public long RunSeed { get; }
    public int CurrentSubnet { get; private set; }
    /// <summary>
    /// The number is padded to two digits, so subnet 3 displays as "SUBNET 03".
    /// </summary>
    public string SubnetName => $"SUBNET {CurrentSubnet:00}";
    public int Integrity { get; private set; }
    public int MaxIntegrity { get; private set; }
    public int Credits { get; private set; }
    public int Alert { get; private set; }
    /// <summary>
    /// Builds a new ordinal-sorted array on every read, so callers get a snapshot rather than a
    /// live view.
    /// </summary>
    public IReadOnlyCollection<string> DiscoveredLootIds =>
        _discoveredLootIds.OrderBy(id => id, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Updated only by replacing it with `with` copies, so a half-built record is never visible.
    /// New runs record events from the start; RestoreSave clears that flag for saves with unusable
    /// event counters.
    /// </summary>
    public RunStatistics Statistics { get; private set; } = new() { EventHistoryFromRunStart = true };
    /// <summary>
    /// Holds one entry per owned copy, so duplicates are expected. Each copy also remembers the
    /// Health it applied when acquired.
    /// </summary>
    private readonly LootOwnership _ownedLootIds = new();
    /// <summary>
    /// AddOwnedLoot adds any ID here. TryAcquireLoot and RestoreSave only add Loot that has no
    /// Program benefit.
    /// </summary>
    private readonly HashSet<string> _discoveredLootIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Empty until GenerateSubnet runs. It is replaced as a whole by GenerateSubnet,
    /// TryAdvanceSubnet and RestoreSave.
    /// </summary>
    public IReadOnlyList<Server> Servers { get; private set; } = [];
    /// <summary>
    /// The constructor assigns a read-only wrapper over _ownedProgramIds, so it reflects later
    /// additions and removals. The same Program ID may appear more than once.
    /// </summary>
    public IReadOnlyList<string> OwnedProgramIds { get; }
    private readonly List<string> _ownedProgramIds = [];
    /// <summary>
    /// The constructor assigns the LootOwnership instance itself, so readers see copies, duplicates
    /// included, in acquisition order.
    /// </summary>
    public IReadOnlyList<string> OwnedLootIds { get; }
    /// <summary>
    /// Non-null from RegisterBattle until TryApplyBattleOutcome or CancelPreparedBattle. While it
    /// is set, saving, loadout changes, services and loot removal are refused.
    /// </summary>
    public Guid? ActiveBattleId { get; private set; }
    /// <summary>
    /// A null entry marks an empty slot. The same ID may fill several slots only for non-permanent
    /// Loot.
    /// </summary>
    private readonly string[] _lootLoadout = new string[LootSlotCount];
    /// <summary>
    /// The Loot table last given to TrySetLootLoadout or InitializeLootLoadout. EquippedHealth
    /// looks items up here, so until one of them runs every equipped item counts as zero Health.
    /// </summary>
    private IReadOnlyDictionary<string, LootItem> _lootDefinitions =
        new Dictionary<string, LootItem>();
    /// <summary>
    /// Rewards stay in this list after they are continued. Only TryAdvanceSubnet clears it.
    /// </summary>
    private readonly List<PendingBattleRewards> _pendingRewards = [];
    public IReadOnlyList<PendingBattleRewards> PendingRewards => _pendingRewards.AsReadOnly();
    /// <summary>
    /// The first entry not yet continued, so queued rewards are reviewed in the order battles added
    /// them.
    /// </summary>
    public PendingBattleRewards? ActiveRewards => _pendingRewards.FirstOrDefault(r => !r.Continued);
    public bool HasPendingRewardReview => ActiveRewards is not null;

    /// <summary>Generates one encounter's Reward Lottery without changing Run inventory.</summary>
    public bool PrepareRewards(Guid battleId, Random? random = null)
    {
        // A null ActiveRewards makes the comparison unequal and returns false. Only the reward
        // under review can be generated.
        var rewards = ActiveRewards;
        if (rewards?.BattleId != battleId) return false;
        rewards.Generate(random ?? Random.Shared); return true;
    }

    /// <summary>Validates and atomically commits the current encounter's reward choice.</summary>
    public bool ResolveReward(Guid battleId,int choiceId,string? selection)
    {
        // Each choice moves out of Pending once. A null selection skips it, and a non-null one
        // must match what the choice offers.
        var rewards=ActiveRewards;
        if(rewards?.BattleId!=battleId)return false;
        var choice=rewards.Choices.FirstOrDefault(c=>c.Id==choiceId);
        // A choice already Taken or Skipped, or an unknown choiceId, returns false without
        // changes.
        if(choice?.Decision!=RewardDecision.Pending)return false;
        if(selection is null){choice.Decision=RewardDecision.Skipped;return true;}
        if(choice.Kind==OptionalRewardKind.Program)
        {
            // A Program pick is only valid after Generate has filled the choice's ProgramIds.
            if(!rewards.ChoicesGenerated)return false;
            if(!choice.ProgramIds.Contains(selection))return false;
            // The checked counter is built before AddOwnedProgram, so an overflow throws while
            // ownership and Statistics are still untouched.
            var statistics=Statistics with{ProgramsAcquired=checked(Statistics.ProgramsAcquired+1)};
            AddOwnedProgram(selection);
            Statistics=statistics;
            choice.SelectedProgramId=selection;
        }
        else
        {
            // A Loot choice offers exactly one item, and the selection must equal its LootId.
            if(selection!=choice.LootId)return false;
            var loot=rewards.Content.Loot[selection];
            // Statistics are committed only after TryAcquireLoot succeeds, so a refused
            // acquisition leaves the counter unchanged.
            var statistics=Statistics with{LootAcquired=checked(Statistics.LootAcquired+1)};
            if(!TryAcquireLoot(loot))return false;
            Statistics=statistics;
        }
        choice.Decision=RewardDecision.Taken;return true;
    }

    public bool ContinueAfterRewards(Guid battleId)
    {
        var rewards=ActiveRewards;
        // Rewards can only be continued once IsResolved is true. Setting Continued moves
        // ActiveRewards to the next entry, or clears HasPendingRewardReview when none is left.
        if(rewards?.BattleId!=battleId||!rewards.IsResolved)return false;
        rewards.Continued=true;return true;
    }

    /// <summary>
    /// Invalid subnet, capacity, Integrity or Credits values throw, while Alert is clamped into
    /// range instead. The defaults start a fresh run on subnet 1 with 30 of 30 Integrity.
    /// </summary>
    public GameState(int initialAlert = 0, int integrity = 30, int maxIntegrity = 30, int credits = 0, int currentSubnet = 1, long runSeed = 0)
    {
        if (currentSubnet is < 1 or > SubnetGenerator.TotalSubnets) throw new ArgumentOutOfRangeException(nameof(currentSubnet));
        if (maxIntegrity <= 0) throw new ArgumentOutOfRangeException(nameof(maxIntegrity));
        if (integrity is < 0 || integrity > maxIntegrity) throw new ArgumentOutOfRangeException(nameof(integrity));
        if (credits < 0) throw new ArgumentOutOfRangeException(nameof(credits));
        Alert = Math.Clamp(initialAlert, ServerBalance.MinAlert, SubnetRules.MaximumAlert);
        RunSeed = runSeed;
        CurrentSubnet = currentSubnet;
        // Earlier subnets count as completed, so starting on subnet 3 records 2.
        CompletedSubnets = currentSubnet - 1;
        // The base maximum starts equal to MaxIntegrity because no Loot is equipped yet.
        Integrity = integrity; MaxIntegrity = maxIntegrity; _baseMaxIntegrity = maxIntegrity; Credits = credits;
        OwnedProgramIds = _ownedProgramIds.AsReadOnly();
        OwnedLootIds = _ownedLootIds;
    }

    /// <summary>
    /// Clamps to 0..MaxIntegrity. Reaching 0 makes Status report Defeated unless the run is already
    /// won.
    /// </summary>
    public void SetIntegrity(int value) => Integrity = Math.Clamp(value, 0, MaxIntegrity);
    public void SetMaxIntegrity(int value)
    {
        if (value < 1) throw new ArgumentOutOfRangeException(nameof(value));
        // Stores the base so that later loadout recomputes give back this value. For example, a
        // value of 40 with +5 equipped Health stores a base of 35.
        _baseMaxIntegrity = value - EquippedHealth(_lootLoadout);
        MaxIntegrity = value;
        // Integrity is only lowered to fit the new maximum, never raised.
        Integrity = Math.Min(Integrity, value);
    }
    public void AddCredits(int amount)
    {
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
        // The checked addition throws on overflow. These Credits are not counted in Statistics.
        Credits = checked(Credits + amount);
    }

    public bool TrySpendCredits(int amount)
    {
        if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
        // If Credits are short, it returns false with nothing changed. A negative amount throws
        // instead.
        if (amount > Credits) return false;
        Credits -= amount;
        // Only successful spending is recorded in the CreditsSpent event counter.
        AddEventCounters(new EventCounters { CreditsSpent = amount });
        return true;
    }

    public void SetAlert(int value)
    {
        Alert = Math.Clamp(value, ServerBalance.MinAlert, SubnetRules.MaximumAlert);
        // A new Alert can unlock or relock servers that are not hacked, so availability is
        // recalculated each time.
        RefreshAvailability();
    }
    public void AddOwnedProgram(string id) { ValidateId(id); _ownedProgramIds.Add(id); }
    public bool RemoveOwnedProgram(string id) { ValidateId(id); return _ownedProgramIds.Remove(id); }
    /// <summary>
    /// The copy records zero applied Health. Unlike TryAcquireLoot, this also marks
    /// Program-granting Loot as discovered.
    /// </summary>
    public void AddOwnedLoot(string id) { ValidateId(id); _ownedLootIds.Add(id); _discoveredLootIds.Add(id); }
    /// <summary>
    /// Refused during Combat. It goes through RemoveLootCopy, so it also returns false when
    /// unequipping would leave an invalid maximum.
    /// </summary>
    public bool RemoveOwnedLoot(string id) { ValidateId(id); return ActiveBattleId is null && RemoveLootCopy(id); }

    private bool TryAcquireLoot(LootItem loot)
    {
        ValidateId(loot.Id);
        int beforeMax = MaxIntegrity, beforeIntegrity = Integrity;
        _ownedLootIds.Acquire(loot.Id,
            loot.Duration == LootDuration.Always ? (long)(loot.Benefits?.Health ?? 0) + (loot.Drawbacks?.Health ?? 0) : 0);
        if(loot.Benefits?.Program is null)
            _discoveredLootIds.Add(loot.Id);
        MaxIntegrity = beforeMax;
        SetIntegrity(beforeIntegrity);
        return true;
    }

    private static void ValidateId(string id)
    {
        // Null, empty and whitespace-only IDs are all rejected with ArgumentException.
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A content ID is required.", nameof(id));
    }

    internal void RegisterBattle(Guid battleId, string serverId)
    {
        // Only one battle at a time. None may start during a reward review or against a server
        // that is missing or not attackable.
        if (ActiveBattleId is not null || HasPendingRewardReview || !Servers.Any(s => s.Id == serverId && s.IsAttackable))
            throw new InvalidOperationException("A battle is already active or the server is unavailable.");
        ActiveBattleId = battleId;
        _activeServerId = serverId;
    }

    public bool TryApplyBattleOutcome(BattleOutcome outcome, Random? rewardRandom = null)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        if (!ReferenceEquals(outcome.Owner, this) || ActiveBattleId != outcome.BattleId ||
            _activeServerId != outcome.ServerId || outcome.SubnetNumber != CurrentSubnet) return false;
        var server = Servers.Single(s => s.Id == outcome.ServerId);
        // An already hacked server cannot be won again.
        if (outcome.Kind == BattleOutcomeKind.Victory && server.State == ServerState.Hacked) return false;
        // Each consumed ID needs as many owned copies as consumptions, so consuming ["a","a"]
        // needs two copies of "a".
        foreach (var group in outcome.ConsumedLootIds.GroupBy(id => id))
            if (_ownedLootIds.Count(id => id == group.Key) < group.Count()) return false;
        rewardRandom ??= Random.Shared;
        bool victory = outcome.Kind == BattleOutcomeKind.Victory;
        // A win over the Mainframe on the final subnet grants no reward, no stolen Credits and no
        // queued review.
        bool victoryGrantsNoReward = victory && CurrentSubnet == SubnetGenerator.TotalSubnets &&
                                      server.Definition.Kind == ServerKind.Mainframe;
        // For a rewarded win on a server that generates optional rewards, BreachRewardPolicy picks
        // the Loot. A Mainframe also gets a second entry, "program_common". Every other case uses
        // the definition's fixed LootIds.
        var generatedLoot = victory && !victoryGrantsNoReward && server.Definition.Rewards.GenerateOptional
            ? (server.Definition.Kind == ServerKind.Mainframe
                ? new[] { BreachRewardPolicy.Generate(server.Definition, CurrentSubnet, outcome.Content,
                    OwnedLootIds, rewardRandom, true), "program_common" }
                : new[] { BreachRewardPolicy.Generate(server.Definition, CurrentSubnet, outcome.Content,
                    OwnedLootIds, rewardRandom, false) })
            : server.Definition.Rewards.LootIds;
        var rewards = victory && !victoryGrantsNoReward
            ? new PendingBattleRewards(outcome.BattleId,server.Id,server.Definition.Rewards.Credits,generatedLoot,outcome.Content,
                CurrentSubnet,server.Definition.Difficulty,server.Definition.Kind==ServerKind.Mainframe)
            : null;
        if(rewards is not null)rewards.StolenCredits=outcome.StolenCredits;
        // The lottery is rolled here, before any GameState field changes.
        if(server.Definition.Rewards.GenerateOptional)rewards?.Generate(rewardRandom);
        // The new total is checked before anything is committed. For example, 100 Credits plus 20
        // LootCredits, 50 reward Credits and 30 stolen gives 200. An overflow throws and leaves
        // the run unchanged.
        int stolenCredits=victory&&!victoryGrantsNoReward?outcome.StolenCredits:0,credits=checked(Credits+outcome.LootCredits+(rewards?.Credits??0)+stolenCredits);
        // Every counter is computed with checked arithmetic into a new record. That record
        // replaces Statistics only at the commit below.
        var statistics=Statistics with{
            ServersBreached=checked(Statistics.ServersBreached+(victory?1:0)),
            EnemiesDefeated=checked(Statistics.EnemiesDefeated+outcome.EnemiesDefeated),
            CreditsEarned=checked(Statistics.CreditsEarned+outcome.LootCredits+(rewards?.Credits??0)+stolenCredits),
            JackOuts=checked(Statistics.JackOuts+(outcome.Kind==BattleOutcomeKind.JackOut?1:0)),
            Events=Statistics.Events.Add(outcome.EventCounters)};
        // Outcome Integrity is clamped to the current MaxIntegrity. Zero makes Status report
        // Defeated.
        SetIntegrity(outcome.Integrity); Credits = credits; Statistics=statistics;
        // Recorded only on Defeat. RestoreSave later requires the named server to be unhacked.
        if (outcome.Kind == BattleOutcomeKind.Defeat) DefeatServerId = server.Id;
        // Each consumed ID removes the first matching copy, once per consumption.
        foreach (var id in outcome.ConsumedLootIds) _ownedLootIds.Remove(id);
        // The loadout is replaced by the first six entries of the outcome's slots.
        Array.Copy(outcome.LootSlots.ToArray(), _lootLoadout, LootSlotCount);
        if (outcome.Kind == BattleOutcomeKind.Victory)
        {
            server.State = ServerState.Hacked;
            // Winning a Store or Code Smith server flags it for a one-time unlock notice, cleared
            // by AcknowledgeServiceUnlock.
            if (server.Definition.Kind is ServerKind.Store or ServerKind.CodeSmith)
                NewlyUnlockedServiceId = server.Id;
            // Only non-Mainframe wins raise Alert. SetAlert then recalculates which remaining
            // servers are locked.
            if (server.Definition.Kind != ServerKind.Mainframe) SetAlert(Alert + server.Definition.AlertIncrease);
            if (rewards is not null) _pendingRewards.Add(rewards);
        }
        // Cleared for every outcome kind, so a new battle can be registered.
        ActiveBattleId = null; _activeServerId = null; return true;
    }

    public void GenerateSubnet(IReadOnlyList<ServerDefinition> definitions)
    {
        if (Servers.Count != 0) throw new InvalidOperationException("The current subnet already exists.");
        if (definitions.Count == 0 || definitions.Count(d => d.Kind == ServerKind.Mainframe) != 1 ||
            definitions.Select(d => d.Id).Distinct().Count() != definitions.Count ||
            definitions.Any(d => string.IsNullOrWhiteSpace(d.Id) || !Enum.IsDefined(d.Kind) || !Enum.IsDefined(d.Difficulty) ||
                                 d.Rewards is null || d.Rewards.Credits < 0))
            throw new ArgumentException("Invalid subnet definitions.", nameof(definitions));
        var environments = new[] { ServerEnvironment.Industrial, ServerEnvironment.Corporate,
            ServerEnvironment.Research, ServerEnvironment.Darknet };
        // Environments are assigned in turn by index: 0 Industrial, 1 Corporate, 2 Research, 3
        // Darknet, then 4 back to Industrial.
        Servers = Array.AsReadOnly(definitions.Select((d, index) => new Server(d, environments[index % environments.Length])).ToArray());
        // Presentation identities are filled from the run seed and subnet number. Locks are
        // applied only afterwards, by RefreshAvailability.
        ServerIdentityCatalog.Default.AssignMissing(Servers, RunSeed, CurrentSubnet);
        RefreshAvailability();
    }

    private void RefreshAvailability()
    {
        // Hacked servers are never relocked. Others are Available only while the lock rule reports no
        // reason at the current Alert.
        foreach (var server in Servers)
            if (server.State != ServerState.Hacked)
                server.State = SubnetRules.GetLockReason(server.Definition, Alert) is null
                    ? ServerState.Available : ServerState.Locked;
    }
    /// <summary>
    /// Loadout changes require an active run with no pending transition, battle or reward review.
    /// </summary>
    public bool CanInspectLoadout => Status == RunStatus.Active && !TransitionPending &&
                                     ActiveBattleId is null && !HasPendingRewardReview;

    public LootDropResult TryDropLoot(string? id, BattleContent content)
    {
        if (!CanInspectLoadout) return new(false, "Finish Combat and reward review before changing your Loadout.");
        if (string.IsNullOrWhiteSpace(id) || !content.Loot.ContainsKey(id)) return new(false, "Unknown Loot item.");
        if (!_ownedLootIds.Contains(id)) return new(false, "This Loot is no longer owned.");
        if (!RemoveLootCopy(id)) return new(false, "Dropping this item would leave invalid maximum Integrity.");
        return new(true, "Dropped one " + content.Loot[id].Name + ".");
    }

    private bool RemoveLootCopy(string id)
    {
        int index = _ownedLootIds.IndexOf(id); if (index < 0) return false;
        var slots = _lootLoadout.ToArray();
        // Counts the copies that will remain after this one is removed. Each equipped slot of that
        // ID consumes one of them.
        int ownedAfter = _ownedLootIds.Count(owned => owned == id) - 1;
        // The comparison happens before the decrement, so the earliest slots keep the remaining
        // copies. With two owned copies equipped in slots 1 and 4, slot 4 is cleared. With one
        // owned copy, its only slot is cleared.
        for (int i = 0; i < slots.Length; i++) if (slots[i] == id && ownedAfter-- <= 0) slots[i] = null!;
        // The health check uses a working copy of the slots, so a rejection leaves both the
        // loadout and the owned copies untouched.
        long candidateMax = _baseMaxIntegrity + EquippedHealth(slots);
        if (candidateMax is < 1 or > int.MaxValue) return false;
        _ownedLootIds.RemoveAt(index);
        Array.Copy(slots, _lootLoadout, LootSlotCount);
        // Capacity follows the new loadout. Integrity may drop to fit it but is never raised.
        MaxIntegrity = (int)candidateMax;
        Integrity = Math.Min(Integrity, MaxIntegrity);
        return true;
    }
    /// <summary>
    /// A read-only wrapper over the live slot array, with null entries for empty slots.
    /// EquippedLootIds skips those nulls.
    /// </summary>
    public IReadOnlyList<string> LootLoadout => Array.AsReadOnly(_lootLoadout);
    public IEnumerable<string> EquippedLootIds => _lootLoadout.OfType<string>();

    /// <summary>
    /// Sums benefit plus drawback Health of permanent items found in _lootDefinitions, once per
    /// slot. Other durations and unknown IDs add 0. For example, slots with a permanent +10/-2 item
    /// and an expendable give 8.
    /// </summary>
    private long EquippedHealth(IEnumerable<string?> slots) => slots.OfType<string>().Sum(id =>
        _lootDefinitions.TryGetValue(id, out var item) && item.Duration == LootDuration.Always
            ? (long)(item.Benefits?.Health ?? 0) + (item.Drawbacks?.Health ?? 0) : 0L);

    public LootDropResult TrySetLootLoadout(IReadOnlyList<string?> slots, BattleContent content)
    {
        if (!CanInspectLoadout)
            return new(false, "Finish Combat and reward review before changing equipment.");
        if (slots is null || slots.Count != LootSlotCount) return new(false, "Exactly six slot positions are required.");
        var candidate = slots.ToArray();
        // Grouping by ID lets one check cover duplicates. Two copies of an expendable may fill two
        // slots, but a permanent item is refused in a second slot even when two copies are owned.
        foreach (var group in candidate.OfType<string>().GroupBy(id => id))
        {
            if (!content.Loot.TryGetValue(group.Key, out var item) ||
                (item.Benefits?.Program is not null ||
                 group.Count() > OwnedLootIds.Count(id => id == group.Key) ||
                 (item.Duration == LootDuration.Always && group.Count() > 1)))
                return new(false, "Slots must reference owned combat Loot; a permanent definition occupies one slot.");
        }
        // The Loot table is replaced before the health check, so EquippedHealth reads the
        // definitions passed in. This happens even if the maximum check then rejects the loadout.
        _lootDefinitions = content.Loot;
        long candidateMax = _baseMaxIntegrity + EquippedHealth(candidate);
        // A rejected maximum leaves the slots as they were.
        if (candidateMax < 1 || candidateMax > int.MaxValue) return new(false, "Equipment would leave invalid maximum Integrity.");
        Array.Copy(candidate, _lootLoadout, LootSlotCount); RecomputeEquippedIntegrity();
        return new(true, "Loadout saved.");
    }

    public void InitializeLootLoadout(BattleContent content, IReadOnlyList<string?>? savedSlots = null)
    {
        if (ActiveBattleId is not null) throw new InvalidOperationException("Equipment is locked during Combat.");
        _lootDefinitions = content.Loot;
        Array.Clear(_lootLoadout);
        var desired = savedSlots ?? [.. OwnedLootIds
            .Where(id => content.Loot[id].Benefits?.Program is null).Cast<string?>()];
        // The used dictionary counts copies placed per ID, so placements never exceed the owned
        // count.
        var used = new Dictionary<string, int>(); int slot = 0;
        foreach (var id in desired)
        {
            if (slot >= LootSlotCount) break;
            // A legacy high count for a permanent item restores one equippable copy.
            if (id is not null && content.Loot.TryGetValue(id, out var item) && item.Benefits?.Program is null &&
                used.GetValueOrDefault(id) < OwnedLootIds.Count(owned => owned == id) &&
                (item.Duration != LootDuration.Always || used.GetValueOrDefault(id) == 0))
            { _lootLoadout[slot] = id; used[id] = used.GetValueOrDefault(id) + 1; }
            // An explicit empty save slot is intentional; only default placement skips it.
            if (savedSlots is not null || _lootLoadout[slot] is not null) slot++;
        }
        // Old permanent-upgrade saves may exceed the total maximum that existed when
        // they were made. Keep every owned Loot item while restoring a playable state.
        long restoredMax = _baseMaxIntegrity + EquippedHealth(_lootLoadout);
        // Walks from the last slot back to the first while the maximum is out of range. It clears
        // only items that push the wrong way: negative Health when the maximum is below 1,
        // positive Health when it is too large. For example, a base of 5 with -10 equipped in slot
        // 5 clears that slot and gives 5.
        for (int i = LootSlotCount - 1; i >= 0 && restoredMax is < 1 or > int.MaxValue; i--)
        {
            long delta = EquippedHealth([_lootLoadout[i]]);
            if ((restoredMax < 1 && delta < 0) || (restoredMax > int.MaxValue && delta > 0))
            { _lootLoadout[i] = null!; restoredMax -= delta; }
        }
        // Throws if clearing slots could not bring the maximum back into range.
        RecomputeEquippedIntegrity();
        // A recorded pre-transition Integrity must not exceed the restored maximum.
        if (TransitionIntegrityBefore is { } before)
            TransitionIntegrityBefore = Math.Min(before, MaxIntegrity);
    }

    private void RecomputeEquippedIntegrity()
    {
        long candidateMax = _baseMaxIntegrity + EquippedHealth(_lootLoadout);
        if (candidateMax is < 1 or > int.MaxValue) throw new InvalidOperationException("Equipment has invalid maximum Integrity.");
        MaxIntegrity = (int)candidateMax;
        Integrity = Math.Min(Integrity, MaxIntegrity);
    }

    internal bool CancelPreparedBattle(Guid battleId)
    {
        // Only the matching battle can be cancelled. Nothing but the two battle markers changes.
        if (ActiveBattleId != battleId) return false;
        ActiveBattleId = null; _activeServerId = null; return true; // Prepared Combat has no commit.
    }
    /// <summary>
    /// Store offers for this subnet. Permanent items use display slots 0 to 5 and expendables 6 to
    /// 8.
    /// </summary>
    private readonly List<ServiceOffer> _storeStock = [];
    private readonly List<ServiceOffer> _programStock = [];
    /// <summary>
    /// Set once stock is rolled and left set after purchases, so an emptied Store does not restock
    /// until TryAdvanceSubnet resets it.
    /// </summary>
    private bool _storeGenerated;
    private bool _programsGenerated;

    public CyberHacker.Persistence.RunSave CaptureSave()
    {
        if (ActiveBattleId is not null) throw new InvalidOperationException("Cannot checkpoint active Combat.");
        // Only the reward under review is written. Continued rewards are not saved.
        return new RunSave
        {
            Version = 5,
            SavedAt = DateTimeOffset.UtcNow,
            RunStatus = Status,
            RunState = new RunSnapshot
            {
                RunSeed = RunSeed,
                CompletedSubnets = CompletedSubnets,
                TransitionPending = TransitionPending,
                TransitionIntegrityBefore = TransitionIntegrityBefore,
                Statistics = Statistics,
                Integrity = Integrity,
                BaseMaxIntegrity = _baseMaxIntegrity,
                Credits = Credits,
                DefeatServerId = DefeatServerId,
                Alert = Alert,
                CurrentSubnet = CurrentSubnet,
                Programs = _ownedProgramIds.ToArray(),
                ProgramUpgradeLevels = new Dictionary<string,int>(_programUpgradeLevels, StringComparer.Ordinal),
                Loot = _ownedLootIds.Snapshot(),
                LootLoadout = _lootLoadout.ToArray(),
                DiscoveredLootIds = DiscoveredLootIds.ToArray(),
                Servers = Servers.Select(s => new ServerSave
                {
                    Id = s.Id,
                    TemplateId = string.IsNullOrEmpty(s.Definition.TemplateId)
                        ? s.Id : s.Definition.TemplateId,
                    IdentityName = s.IdentityName,
                    DisplayRole = s.DisplayRole,
                    GenerateOptionalReward = s.Definition.Rewards.GenerateOptional,
                    Difficulty = s.Definition.Difficulty, EnemyIds = s.Definition.EnemyIds.ToArray(),
                    RewardCredits = s.Definition.Rewards.Credits, RewardLootIds = s.Definition.Rewards.LootIds.ToArray(),
                    Hacked = s.State == ServerState.Hacked, Environment = s.Environment
                }).ToArray(),
                StoreGenerated = _storeGenerated,
                StoreOffers = _storeStock.Select(o => o.ContentId).ToArray(),
                StoreOfferSlots = _storeStock.Select(o => o.DisplaySlot).ToArray(),
                CodeSmithGenerated = _programsGenerated,
                CodeSmithOffers = _programStock.Select(o => o.ContentId).ToArray(),
                CodeSmithSlotRarities = _programStock.Select(o => o.IntendedRarity ?? default).ToArray(),
                CodeSmithOfferSlots = _programStock.Select(o => o.DisplaySlot).ToArray(),
                NewlyUnlockedServiceId = NewlyUnlockedServiceId,
                PendingRewards = ActiveRewards?.CaptureSave()
            }
        };
    }

    /// <summary>
    /// Throws InvalidDataException on a false condition. The attribute lets nullable analysis treat
    /// values checked in the condition as non-null afterwards.
    /// </summary>
    internal static void RequireSave([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition, string message)
    { if (!condition) throw new InvalidDataException(message); }

    public static GameState RestoreSave(CyberHacker.Persistence.RunSave save, BattleContent content,
        IReadOnlyList<ServerDefinition> definitions)
    {
        // Checks the header, collections, resources, Programs, upgrade levels, Loot, capacity and
        // server roster before building an instance. It then applies and cross-checks the
        // remaining fields and ends with InitializeLootLoadout.
        RequireSave(save is { Version: 5 }, "Unsupported save version.");
        // The previous check already proved save is not null. RunState is checked on the next
        // line.
        var s = save.RunState!;
        RequireSave(s is not null && save.SavedAt != default && Enum.IsDefined(save.RunStatus), "Missing run state or invalid header.");
        RequireSave(s.Programs is not null && s.Loot is not null && s.Servers is not null &&
                    s.StoreOffers is not null && s.CodeSmithOffers is not null, "Missing run collections.");
        RequireSave(s.CurrentSubnet is >= 1 and <= SubnetGenerator.TotalSubnets && s.Alert is >= ServerBalance.MinAlert and <= SubnetRules.MaximumAlert &&
                    s.Credits >= 0, "Invalid run resources.");
        // A run must own at least one Program, and every one must be a known permanent definition.
        RequireSave(s.Programs.Length > 0 && s.Programs.All(id => id is { } && content.Programs.TryGetValue(id, out var p) && !p.IsTemporary),
            "Unknown owned Program.");
        // Levels must be positive and name known permanent Programs. Level-one-only Programs may
        // only be stored at level 1.
        RequireSave(s.ProgramUpgradeLevels is not null && s.ProgramUpgradeLevels.All(pair =>
            pair.Value >= 1 && content.Programs.TryGetValue(pair.Key, out var p) &&
            !p.IsTemporary && (!p.IsLevelOneOnly || pair.Value == 1)),
            "Invalid Program upgrade metadata: known permanent definitions and positive levels required.");
        // baseMax becomes the capacity used for the Integrity checks and passed to the
        // constructor.
        long baseMax = s.BaseMaxIntegrity;
        foreach (var copy in s.Loot)
        {
            RequireSave(copy is not null && copy.Id is not null && content.Loot.ContainsKey(copy.Id), "Unknown owned Loot.");
            var item = content.Loot[copy.Id];
            long expected = item.Duration == LootDuration.Always ? (long)(item.Benefits?.Health ?? 0)
                + (item.Drawbacks?.Health ?? 0) : 0;
            // A copy may carry 0 or exactly its item's net permanent Health. For a +10/-3 item
            // that means 0 or 7, and any other value fails.
            RequireSave(copy.AppliedHealth == 0 || copy.AppliedHealth == expected,
                "Invalid or incompatible Loot Health contribution.");
            if (s.LootLoadout is null) baseMax = checked(baseMax + copy.AppliedHealth); // old save migration
        }
        if (s.LootLoadout is not null)
        {
            RequireSave(s.LootLoadout.Length == LootSlotCount, "Invalid Loot slot count.");
            // Each distinct equipped ID that is owned and known adds its Health once. A base of 30
            // with a +5 permanent item in two slots gives 35.
            baseMax += s.LootLoadout.OfType<string>().Distinct().Where(id => s.Loot.Any(copy => copy.Id == id) && content.Loot.ContainsKey(id)).Sum(id => content.Loot[id].Duration == LootDuration.Always ? (long)(content.Loot[id].Benefits?.Health ?? 0) + (content.Loot[id].Drawbacks?.Health ?? 0) : 0L);
        }
        // The capacity must fit 1..int.MaxValue, and Integrity must lie within 0..capacity.
        RequireSave(baseMax is >= 1 and <= int.MaxValue && s.Integrity >= 0 && s.Integrity <= baseMax, "Invalid Integrity capacity.");
        // A Defeated status must come with 0 Integrity, and 0 Integrity with a Defeated status.
        RequireSave((save.RunStatus == RunStatus.Defeated) == (s.Integrity == 0), "Run status disagrees with Integrity.");

        // Definitions are keyed by ID. Saved servers point into this catalog through their
        // TemplateId.
        var catalog = definitions.ToDictionary(d => d.Id);
        // The roster must match the definitions one to one. Each saved server ID is either its
        // template ID or the subnet-prefixed form, such as "core" or "s2-core" on subnet 2. All
        // enemies and reward Loot must be known content.
        RequireSave(s.Servers.Length == catalog.Count && s.Servers.All(v => v is not null &&
            v.TemplateId is not null && catalog.ContainsKey(v.TemplateId) &&
            (v.Id == v.TemplateId || v.Id == $"s{s.CurrentSubnet}-{v.TemplateId}") &&
            Enum.IsDefined(v.Environment) && Enum.IsDefined(v.Difficulty) &&
            v.EnemyIds is not null && v.EnemyIds.All(id => id is not null && content.Adversaries.ContainsKey(id)) &&
            v.RewardCredits >= 0 && v.RewardLootIds is not null &&
            v.RewardLootIds.All(id => id is not null && content.Loot.ContainsKey(id))) &&
            s.Servers.Select(v => v.Id).Distinct().Count() == catalog.Count &&
            s.Servers.Select(v => v.TemplateId).Distinct().Count() == catalog.Count &&
            definitions.Count(d => d.Kind == ServerKind.Mainframe) == 1, "Invalid server roster, encounter or Environment.");
        // A generated optional reward is allowed only on a Combat or Mainframe template with no
        // fixed reward Loot.
        RequireSave(s.Servers.All(v => !v.GenerateOptionalReward ||
            (catalog[v.TemplateId].Kind is ServerKind.Combat or ServerKind.Mainframe &&
             v.RewardLootIds.Length == 0)), "Invalid generated reward policy.");
        RequireSave(definitions.All(d => d.Rewards.LootIds.All(content.Loot.ContainsKey) &&
                                         d.EnemyIds.All(id => content.Adversaries.ContainsKey(id))),
            "Server references unavailable content.");

        // The checked capacity is passed as the maximum so the constructor's Integrity checks
        // pass. The initializer then sets the private base to the saved value.
        var game = new GameState(s.Alert, s.Integrity, (int)baseMax, s.Credits, s.CurrentSubnet, s.RunSeed)
        { _baseMaxIntegrity = s.BaseMaxIntegrity };
        foreach (var id in s.Programs) game._ownedProgramIds.Add(id);
        // Level 1 entries are not stored, which matches SetProgramUpgradeLevel. Entries keyed
        // "overclock" are also left out.
        foreach (var pair in s.ProgramUpgradeLevels)
            if (pair.Value>1&&pair.Key!="overclock")
                game._programUpgradeLevels.Add(pair.Key,pair.Value);
        // Copies are restored in saved order with their recorded Health.
        foreach (var copy in s.Loot) game._ownedLootIds.Acquire(copy.Id, copy.AppliedHealth);
        // Discovery combines the saved discovered IDs with every owned copy. It keeps only known
        // Loot that does not grant a Program.
        foreach(string id in(s.DiscoveredLootIds??[]).Concat(s.Loot.Select(copy=>copy.Id)))
        {
            if(id is not null&&content.Loot.TryGetValue(id,out var item)&&item.Benefits?.Program is null)
                game._discoveredLootIds.Add(id);
        }
        // Name, kind, position and description come from the template. The Mainframe description
        // is rebuilt with the subnet number. Difficulty, enemies and rewards come from the saved
        // server.
        game.Servers = Array.AsReadOnly(s.Servers.Select(v =>
        {
            var t = catalog[v.TemplateId];
            var definition = new ServerDefinition
            {
                Id = v.Id, TemplateId = v.TemplateId, Name = t.Name, Kind = t.Kind,
                Description = t.Kind == ServerKind.Mainframe ? $"SUBNET {s.CurrentSubnet} CONTROL CORE. Alert 10 required." : t.Description,
                X = t.X, Y = t.Y,
                Difficulty = v.Difficulty, EnemyIds = Array.AsReadOnly(v.EnemyIds.ToArray()),
                Rewards = new ServerRewards { Credits = v.RewardCredits,
                    GenerateOptional = v.GenerateOptionalReward,
                    LootIds = Array.AsReadOnly(v.RewardLootIds.ToArray()) }
            };
            // A server's name and role must both be null, or both non-blank with at most 64
            // characters each.
            RequireSave(v.IdentityName is null && v.DisplayRole is null ||
                        (!string.IsNullOrWhiteSpace(v.IdentityName) &&
                         !string.IsNullOrWhiteSpace(v.DisplayRole) &&
                         v.IdentityName.Length <= 64 && v.DisplayRole.Length <= 64),
                "Invalid server presentation identity.");
            // Saved servers come back Hacked or Available. Locks are applied later, once Alert is
            // known.
            return new Server(definition, v.Environment)
            { State = v.Hacked ? ServerState.Hacked : ServerState.Available,
              IdentityName = v.IdentityName ?? "", DisplayRole = v.DisplayRole ?? "" };
        }).ToArray());
        // Servers saved without an identity get one derived from the run seed and subnet.
        ServerIdentityCatalog.Default.AssignMissing(game.Servers, game.RunSeed, game.CurrentSubnet);
        // Every counter must be non-negative, and a missing Statistics record is rejected.
        RequireSave(s.Statistics is not null && s.Statistics.ServersBreached >= 0 &&
                    s.Statistics.EnemiesDefeated >= 0 && s.Statistics.CreditsEarned >= 0 &&
                    s.Statistics.JackOuts >= 0 && s.Statistics.LootAcquired >= 0 &&
                    s.Statistics.ProgramsAcquired >= 0,
            "Invalid run statistics.");
        // A victorious run records SubnetGenerator.TotalSubnets completed subnets. Any other run records
        // CurrentSubnet - 1, the same value the constructor derives.
        RequireSave(s.CompletedSubnets == (save.RunStatus == RunStatus.Victory
                ? SubnetGenerator.TotalSubnets : s.CurrentSubnet - 1),
            "Invalid completion history.");
        // A Victory must be on the final subnet with its Mainframe hacked, with no pending reward
        // and no pending transition.
        RequireSave(save.RunStatus != RunStatus.Victory ||
                    (s.CurrentSubnet == SubnetGenerator.TotalSubnets && game.MainframeControlled &&
                     s.PendingRewards is null && !s.TransitionPending),
            "Invalid Victory state.");
        // A pending transition must look exactly as TryAdvanceSubnet leaves it. That means an
        // active run past subnet 1 with Alert 0, full Integrity, no hacked servers, no rewards and
        // no generated stock.
        RequireSave(!s.TransitionPending || (save.RunStatus == RunStatus.Active &&
                    s.CurrentSubnet > 1 && s.Alert == 0 && s.Integrity == baseMax &&
                    s.Servers.All(v => !v.Hacked) && s.PendingRewards is null &&
                    !s.StoreGenerated && !s.CodeSmithGenerated),
            "Invalid transition state.");
        game._victory = save.RunStatus == RunStatus.Victory;
        game.CompletedSubnets = s.CompletedSubnets; game.TransitionPending = s.TransitionPending;
        // Missing or invalid event counters are replaced with empty ones. The run is then marked
        // as not having event history from its start.
        game.Statistics = s.Statistics is { Events: null or { IsValid: false } } legacyStatistics ? legacyStatistics with
        {
            Events = new(),
            EventHistoryFromRunStart = false
        } : s.Statistics;
        // A pre-transition Integrity is allowed only during a transition, and must be positive and
        // no more than capacity.
        RequireSave(s.TransitionIntegrityBefore is null ||
            (s.TransitionPending && s.TransitionIntegrityBefore > 0 &&
             s.TransitionIntegrityBefore <= baseMax), "Invalid transition recovery.");
        game.TransitionIntegrityBefore = s.TransitionIntegrityBefore;
        // Restored servers start as Available or Hacked. Locks are applied from Alert here, before the
        // checks below that read server state.
        game.RefreshAvailability();
        // A defeat target requires a Defeated run and an unhacked server with that ID.
        RequireSave(s.DefeatServerId is null || (save.RunStatus == RunStatus.Defeated &&
                    game.Servers.Any(v => v.Id == s.DefeatServerId && v.State != ServerState.Hacked)),
            "Invalid defeat target.");
        game.DefeatServerId = s.DefeatServerId;
        // An unlock notice must name a server whose service is currently usable.
        RequireSave(s.NewlyUnlockedServiceId is null || game.Servers.Any(
            v => v.Id == s.NewlyUnlockedServiceId && v.IsServiceUsable),
            "Invalid newly unlocked service.");
        game.NewlyUnlockedServiceId = s.NewlyUnlockedServiceId;
        // Store offers must be unique, known, non-Program Loot with a valid price. There can be at
        // most 6 permanent and 3 expendable offers, the same counts PrepareService rolls.
        RequireSave(s.StoreOffers.All(id => id is not null && content.Loot.TryGetValue(id, out var l)
                    && Enum.IsDefined(l.Duration) && l.Benefits?.Program is null && l.Price >= 0)
                    && s.StoreOffers.Distinct().Count() == s.StoreOffers.Length
                    && s.StoreOffers.Count(id => content.Loot[id].Duration == LootDuration.Always) <= 6
                    && s.StoreOffers.Count(id => content.Loot[id].Duration != LootDuration.Always) <= 3,
                    "Invalid Store offers.");
        // Generated stock needs a usable Store server, and ungenerated stock must be empty.
        RequireSave(s.StoreGenerated
            ? game.Servers.Any(v => v.IsServiceUsable && v.Definition.Kind == ServerKind.Store)
            : s.StoreOffers.Length == 0,
            "Invalid Store generation state.");
        // Code Smith offers must be permanent, non-playtest Programs. There can be at most 6, and
        // only when generated with a usable Code Smith server.
        RequireSave(s.CodeSmithOffers.All(id => id is not null && content.Programs.TryGetValue(id, out var p)
                    && !p.IsTemporary && !p.IsPlaytestOnly)
                    && (s.CodeSmithGenerated ? s.CodeSmithOffers.Length <= 6 &&
                        game.Servers.Any(v => v.IsServiceUsable && v.Definition.Kind == ServerKind.CodeSmith)
                        : s.CodeSmithOffers.Length == 0),
                    "Invalid Code Smith offers.");
        // Rarities are optional. When present, there is one per offer and each is Common, Uncommon
        // or Rare.
        RequireSave(s.CodeSmithSlotRarities is null || (
            s.CodeSmithSlotRarities.Length == s.CodeSmithOffers.Length &&
            s.CodeSmithSlotRarities.All(r => r is Rarity.Common or Rarity.Uncommon or Rarity.Rare)),
            "Invalid Code Smith slot rarities.");
        // Display slots are optional. When present, there is one per offer, each in 0..5, with no
        // repeats.
        RequireSave(s.CodeSmithOfferSlots is null || (
            s.CodeSmithOfferSlots.Length == s.CodeSmithOffers.Length &&
            s.CodeSmithOfferSlots.All(slot => slot is >= 0 and < 6) &&
            s.CodeSmithOfferSlots.Distinct().Count() == s.CodeSmithOfferSlots.Length),
            "Invalid Code Smith display slots.");
        game._storeGenerated = s.StoreGenerated; game._programsGenerated = s.CodeSmithGenerated;
        // Saved Store slots must keep permanent offers in 0..5 and expendables in 6..8, with no
        // repeats.
        if (s.StoreOfferSlots is not null)
            RequireSave(s.StoreOfferSlots.Length == s.StoreOffers.Length &&
                        s.StoreOfferSlots.Distinct().Count() == s.StoreOfferSlots.Length &&
                        s.StoreOfferSlots.Select((slot, index) => content.Loot[s.StoreOffers[index]].Duration == LootDuration.Always
                            ? slot is >= 0 and < 6 : slot is >= 6 and < 9)
                            .All(valid => valid), "Invalid Store display slots.");
        // Without saved slots, positions are assigned in offer order. Offers [permanent,
        // expendable, permanent] get 0, 6 and 1. Every offer gets a new Guid, so offer IDs from
        // before the save no longer match.
        int permanentSlot = 0, expendableSlot = 6;
        game._storeStock.AddRange(s.StoreOffers.Select((id, index) => new ServiceOffer(Guid.NewGuid(), id,
            s.StoreOfferSlots?[index] ?? (content.Loot[id].Duration == LootDuration.Always
                ? permanentSlot++ : expendableSlot++))));
        // Missing Code Smith slots fall back to the offer index. Missing rarities come from the
        // subnet's slot plan at that index.
        game._programStock.AddRange(s.CodeSmithOffers.Select((id, index) => new ServiceOffer(Guid.NewGuid(), id,
            s.CodeSmithOfferSlots?[index] ?? index,
            s.CodeSmithSlotRarities?[index] ?? CodeSmithStockPolicy.Slots(s.CurrentSubnet)[index])));
        if (s.PendingRewards is not null)
        {
            // Only an active run may carry a reward under review. It is rebuilt against the new
            // instance and content.
            RequireSave(save.RunStatus == RunStatus.Active, "Ended run cannot have pending rewards.");
            game._pendingRewards.Add(CyberHacker.Combat.PendingBattleRewards.RestoreSave(s.PendingRewards,game,content));
        }
        // Runs last so the loadout is checked against the restored copies and the restored
        // definitions set MaxIntegrity.
        game.InitializeLootLoadout(content, s.LootLoadout);
        return game;
    }
    /// <summary>
    /// A new read-only wrapper over the live dictionary on each read. A Program with no entry is at
    /// level 1.
    /// </summary>
    public IReadOnlyDictionary<string,int> ProgramUpgradeLevels=>new System.Collections.ObjectModel.ReadOnlyDictionary<string,int>(_programUpgradeLevels);
    private readonly Dictionary<string,int> _programUpgradeLevels=new(StringComparer.Ordinal);
    /// <summary>
    /// Builds a resolver on each call, so the result always reflects the current upgrade levels.
    /// </summary>
    public EffectiveProgram? ResolveProgram(string? id,BattleContent content)=>new EffectiveProgramResolver(content.Programs,ProgramUpgradeLevels,null).Resolve(id);
    internal void SetProgramUpgradeLevel(string id,int level,BattleContent content)
    {
        if(string.IsNullOrWhiteSpace(id)||!content.Programs.TryGetValue(id,out var p)||p.IsTemporary)
            throw new ArgumentException("Upgrade requires a known permanent Program definition.",nameof(id));
        if(level<1)throw new ArgumentOutOfRangeException(nameof(level));
        if(p.IsLevelOneOnly&&level!=1)throw new ArgumentOutOfRangeException(nameof(level),"Program is permanently Level I only.");
        if(ActiveBattleId is not null)throw new InvalidOperationException("Cannot change Run levels during Combat.");
        // Level 1 removes the entry instead of storing it, so only real upgrades are kept.
        if(level==1)_programUpgradeLevels.Remove(id);else _programUpgradeLevels[id]=level;
    }

    /// <summary>
    /// The victory flag wins over Integrity, so a won run with 0 Integrity still reports Victory.
    /// </summary>
    public RunStatus Status => _victory ? RunStatus.Victory : Integrity > 0 ? RunStatus.Active : RunStatus.Defeated;
    public int CompletedSubnets { get; private set; }
    public bool TransitionPending { get; private set; }
    /// <summary>
    /// Integrity just before the full restore on subnet advance. EnterCurrentSubnet clears it.
    /// </summary>
    public int? TransitionIntegrityBefore { get; private set; }
    public string? DefeatServerId { get; private set; }
    /// <summary>
    /// Replaces Statistics with a copy whose event counters include the delta.
    /// </summary>
    internal void AddEventCounters(EventCounters delta) =>
        Statistics = Statistics with { Events = Statistics.Events.Add(delta) };
    public bool MainframeControlled => Servers.Any(s => s.Definition.Kind == ServerKind.Mainframe && s.State == ServerState.Hacked);
    /// <summary>
    /// Finishing a subnet requires an active, idle run whose Mainframe is hacked and that has no
    /// pending transition.
    /// </summary>
    private bool CanFinishSubnet => Status == RunStatus.Active && ActiveBattleId is null &&
                                    !HasPendingRewardReview && MainframeControlled && !TransitionPending;

    public bool TryAdvanceSubnet(IReadOnlyList<ServerDefinition> nextDefinitions)
    {
        if (!CanFinishSubnet || CurrentSubnet >= SubnetGenerator.TotalSubnets) return false;
        // Generate on a temporary instance so an invalid definition set cannot
        // partially replace the completed Subnet.
        var next = new GameState(0, 30, 30, 0, CurrentSubnet + 1, RunSeed);
        // The temporary instance starts at Alert 0, so the locks it computes already match the
        // Alert set below.
        if (nextDefinitions is null) return false;
        try { next.GenerateSubnet(nextDefinitions); }
        catch (ArgumentException) { return false; }
        // Refuses the advance if any new server ID matches one in the finished subnet.
        if (next.Servers.Any(s => Servers.Any(old => old.Id == s.Id))) return false;
        CompletedSubnets = CurrentSubnet;
        CurrentSubnet++;
        TransitionIntegrityBefore = Integrity;
        // The restored amount is counted before the heal. At 12 of 30 this records 18, and
        // TransitionIntegrityBefore keeps 12.
        AddEventCounters(new() { PlayerIntegrityRestored = Math.Max(0, MaxIntegrity - Integrity) });
        Alert = 0;
        Integrity = MaxIntegrity; // Full-to-full recovery; pre-transition value is saved.
        Servers = next.Servers;
        NewlyUnlockedServiceId = null;
        // Stock, generation flags and every queued reward, continued ones included, belong to the
        // finished subnet.
        _storeStock.Clear(); _programStock.Clear();
        _storeGenerated = _programsGenerated = false;
        _pendingRewards.Clear();
        TransitionPending = true;
        return true;
    }
    public bool TryCompleteRun()
    {
        // Only valid on the final subnet. It fixes CompletedSubnets at the total and makes Status
        // report Victory.
        if (!CanFinishSubnet || CurrentSubnet != SubnetGenerator.TotalSubnets) return false;
        CompletedSubnets = SubnetGenerator.TotalSubnets;
        _victory = true;
        return true;
    }
    public bool EnterCurrentSubnet()
    {
        // Ends a pending transition in an active run and drops the pre-transition Integrity
        // record.
        if (!TransitionPending || Status != RunStatus.Active) return false;
        TransitionPending = false;
        TransitionIntegrityBefore = null;
        return true;
    }

    public string? NewlyUnlockedServiceId { get; private set; }
    public bool AcknowledgeServiceUnlock(string serverId)
    {
        var server = Servers.FirstOrDefault(s => s.Id == serverId);
        // The notice is cleared only for the flagged server, and only while its service can be
        // used.
        if (NewlyUnlockedServiceId != serverId || server is null ||
            !CanUseService(serverId, server.Definition.Kind)) return false;
        NewlyUnlockedServiceId = null; return true;
    }

    public IReadOnlyList<ServiceOffer> StoreStock => _storeStock.AsReadOnly();
    public IReadOnlyList<ServiceOffer> CodeSmithStock => _programStock.AsReadOnly();
    /// <summary>
    /// Any kind other than Store reports the Code Smith flag.
    /// </summary>
    internal bool ServicesGenerated(ServerKind kind) => kind == ServerKind.Store
        ? _storeGenerated : _programsGenerated;
    public bool CanUseService(string serverId, ServerKind kind) =>
        kind is ServerKind.Store or ServerKind.CodeSmith && Status == RunStatus.Active &&
        !TransitionPending && ActiveBattleId is null && !HasPendingRewardReview &&
            Servers.Any(s => s.Id == serverId && s.Definition.Kind == kind && s.IsServiceUsable);

    private static ServiceResult Failure(string message) => new(false, message);
    private static ServiceResult Success(string message) => new(true, message);

    public ServiceResult PrepareService(string serverId, ServerKind kind, BattleContent content, Random? random = null)
    {
        // Rolls stock at most once per kind per subnet. Later calls just connect.
        if (!CanUseService(serverId, kind)) return Failure("Service is not eligible. Finish Combat and reward review first.");
        random ??= Random.Shared;
        if (kind == ServerKind.Store && !_storeGenerated)
        {
            // Permanent Store offers exclude items already owned. Expendables may repeat owned
            // items.
            var pool = content.Loot.Values.Where(l => l.AvailableForNewAcquisition &&
                                                      l.Duration == LootDuration.Always &&
                                                      l.Benefits?.Program is null && !_ownedLootIds.Contains(l.Id)).ToList();
            var expendables = content.Loot.Values.Where(l=>l.AvailableForNewAcquisition&&l.Duration!=LootDuration.Always&&l.Benefits?.Program is null).ToList();
            // Up to 6 permanent offers take display slots 0 to 5, and up to 3 expendables take 6
            // to 8.
            var offers = SelectLoot(pool,6,random).Select((offer,index)=>offer with{DisplaySlot=index})
                .Concat(SelectLoot(expendables,3,random)
                .Select((offer,index)=>offer with{DisplaySlot=6+index})).ToArray();
            _storeStock.AddRange(offers); _storeGenerated = true;
        }
        if (kind == ServerKind.CodeSmith && !_programsGenerated)
        {
            _programStock.AddRange(CodeSmithStockPolicy.Generate(content.Programs.Values, CurrentSubnet,random));
            _programsGenerated = true;
        }
        return Success("Service connected.");
    }

    private static IEnumerable<ServiceOffer> SelectLoot(List<LootItem> pool, int count, Random random)
    {
        for(int i=0;i<count&&pool.Count>0;i++)
        {
            // Picks a value below the total weight and subtracts weights in pool order until it
            // goes negative. With weights 3 and 1, values 0 to 2 pick the first item and 3 picks
            // the second.
            int value=random.Next(pool.Sum(l=>ServicePricing.LootWeight(l.Rarity))); LootItem chosen=pool[0];
            foreach(var item in pool){chosen=item;value-=ServicePricing.LootWeight(item.Rarity);if(value<0)break;}
            pool.RemoveAll(l=>l.Id==chosen.Id);
            // The display slot of -1 is replaced by the caller.
            yield return new(Guid.NewGuid(),chosen.Id,-1);
        }
    }

    public ServiceResult CanSellLoot(string serverId,string lootId,int expectedQuantity,BattleContent content)
    {
        if(!CanUseService(serverId,ServerKind.Store))return Failure("Store is no longer eligible.");
        if(!content.Loot.TryGetValue(lootId,out var loot)||loot.Benefits?.Program is not null||loot.Price<0||!Enum.IsDefined(loot.Duration))return Failure("This item cannot be sold.");
        int quantity=_ownedLootIds.Count(id=>id==lootId);
        if(quantity==0||quantity!=expectedQuantity)return Failure("Ownership changed. Select the item again.");
        // At least one owned copy must be unequipped. With two owned and two equipped, selling is
        // refused.
        if(quantity<=EquippedLootIds.Count(id=>id==lootId))return Failure("Unequip a copy in Loadout before selling it.");
        // The sale pays half the price, rounded down by integer division, so a price of 25 pays
        // 12. The check keeps Credits within int.
        if(Credits>int.MaxValue-(loot.Price/2))return Failure("Credits would exceed system capacity.");
        return Success("Ready to sell.");
    }

    public ServiceResult SellLoot(string serverId,string lootId,int expectedQuantity,BattleContent content)
    {
        ServiceResult validation=CanSellLoot(serverId,lootId,expectedQuantity,content);
        if(!validation.Success)return validation;
        if(!RemoveLootCopy(lootId))return Failure("Item could not be removed safely.");
        Credits+=content.Loot[lootId].Price/2;
        return Success($"Sold one {content.Loot[lootId].Name} for {content.Loot[lootId].Price/2:N0} Credits.");
    }

    public ServiceResult PurchaseLoot(string serverId, Guid offerId, BattleContent content)
    {
        if (!CanUseService(serverId, ServerKind.Store)) return Failure("Store is no longer eligible.");
        var offer = _storeStock.FirstOrDefault(o => o.OfferId == offerId);
        if (offer is null || !content.Loot.TryGetValue(offer.ContentId, out var loot) || loot.Benefits?.Program is not null ||
            !Enum.IsDefined(loot.Duration)) return Failure("Invalid or stale offer.");
        if (loot.Duration == LootDuration.Always && _ownedLootIds.Contains(loot.Id))
            return Failure("Permanent upgrade already owned.");
        if (loot.Price < 0) return Failure("Invalid purchase price.");
        if (Credits < loot.Price) return Failure("Insufficient Credits.");
        try
        {
            // The counter is built before acquisition. An overflow is caught below and reported as
            // a failure, with no Credits spent.
            var statistics = Statistics with { LootAcquired = checked(Statistics.LootAcquired + 1) };
            if (!TryAcquireLoot(loot)) return Failure("Upgrade would leave invalid maximum Integrity.");
            Statistics = statistics;
        }
        catch (OverflowException) { return Failure("Upgrade exceeds system capacity."); }
        // Credits are deducted only after the Loot is acquired, and the offer is then removed from
        // stock.
        Credits -= loot.Price;
        AddEventCounters(new() { CreditsSpent = loot.Price });
        _storeStock.Remove(offer);
        return Success("Purchased " + loot.Name + ".");
    }

    public ServiceResult PurchaseProgram(string serverId, Guid offerId, BattleContent content, Random? random = null)
    {
        if (!CanUseService(serverId, ServerKind.CodeSmith)) return Failure("Code Smith is no longer eligible.");
        var slot=_programStock.FindIndex(o=>o.OfferId==offerId);
        var resolved=slot<0?null:ResolveProgram(_programStock[slot].ContentId,content);
        if(resolved is not {Definition:GameProgram definition}||definition.IsTemporary||definition.IsPlaytestOnly)
            return Failure("Invalid or stale offer.");
        int cost=ServicePricing.ProgramPrice(definition.Rarity);
        if(Credits<cost)return Failure("Insufficient Credits.");
        // The replacement is chosen from the other offers before anything is spent, so it can
        // avoid repeating stock.
        var replacement=CodeSmithStockPolicy.Replacement(content.Programs.Values,CurrentSubnet,_programStock[slot],
            definition.Rarity,_programStock.Where((_,index)=>index!=slot),random??Random.Shared);
        var statistics=Statistics with{ProgramsAcquired=checked(Statistics.ProgramsAcquired+1)};
        Credits-=cost;
        _ownedProgramIds.Add(definition.Id);
        Statistics=statistics;
        AddEventCounters(new() { CreditsSpent = cost });
        // Without a replacement, the offer is removed and later offers shift down. Otherwise the
        // new offer takes the same position.
        if(replacement is null)
            _programStock.RemoveAt(slot);
        else
            _programStock[slot]=replacement;
        return Success("Purchased " + definition.Name + ". New offer available.");
    }

    public ServiceResult UninstallProgram(string serverId, string programId)
    {
        if (!CanUseService(serverId, ServerKind.CodeSmith)) return Failure("Code Smith is no longer eligible.");
        // Uninstalling is refused at or below MinimumPrograms owned programs.
        if (_ownedProgramIds.Count <= ServicePricing.MinimumPrograms) return Failure("Cannot uninstall below 5 owned Programs.");
        if (!_ownedProgramIds.Contains(programId)) return Failure("Program is no longer owned.");
        if (Credits < ServicePricing.UninstallPrice) return Failure("Insufficient Credits.");
        Credits -= ServicePricing.UninstallPrice;
        AddEventCounters(new() { CreditsSpent = ServicePricing.UninstallPrice });
        // List.Remove takes out only the first matching copy.
        _ownedProgramIds.Remove(programId);
        return Success("Program uninstalled. One copy removed.");
    }

    public ServiceResult UpgradeProgram(string serverId, string programId, int expectedLevel, BattleContent content)
    {
        if(!CanUseService(serverId,ServerKind.CodeSmith))return Failure("Code Smith is no longer eligible.");
        var resolved=ResolveProgram(programId,content);
        if(!_ownedProgramIds.Contains(programId)||resolved is null||resolved.Definition.IsTemporary)return Failure("Program is not owned.");
        // expectedLevel must equal the current level. A stale preview, for example 2 when the
        // Program is already at 3, fails.
        if(resolved.Level!=expectedLevel)return Failure("Upgrade preview is stale.");
        if(!resolved.Definition.HasNextLevel(resolved.Level))return Failure("No authored next level.");
        int price=ServicePricing.PlaytestUpgradePrice(resolved.Definition,resolved.Level);
        // A non-positive price is reported as insufficient Credits, just like a shortfall.
        if(price<=0||Credits<price)return Failure("Insufficient Credits.");
        SetProgramUpgradeLevel(programId,resolved.Level+1,content);
        Credits-=price;AddEventCounters(new(){CreditsSpent=price});
        return Success($"Upgraded {resolved.Definition.Name} to Level {resolved.Level+1} for all copies.");
    }

    public ServiceResult RepairIntegrity(string serverId, string repairId, BattleContent content)
    {
        if (!CanUseService(serverId, ServerKind.CodeSmith)) return Failure("Code Smith is no longer eligible.");
        if (!ServicePricing.RepairIds.Contains(repairId) || !content.Loot.TryGetValue(repairId, out var repair) ||
            repair.Price < 0 || repair.Benefits?.Healing is not > 0) return Failure("Invalid repair service.");
        if (Integrity >= MaxIntegrity) return Failure("Integrity already full.");
        int cost = ServicePricing.RepairPrice(repairId);
        if (Credits < cost) return Failure("Insufficient Credits.");
        // At 25 of 30 Integrity with a Healing of 10, 5 is restored and counted.
        int restored = Math.Min(repair.Benefits.Healing.Value, MaxIntegrity - Integrity);
        Credits -= cost; AddEventCounters(new() { CreditsSpent = cost });
        Integrity += restored; AddEventCounters(new() { PlayerIntegrityRestored = restored });
        return Success($"Repair completed: +{restored} Integrity.");
    }

    private sealed class LootOwnership : IReadOnlyList<string>, IList<string>
    {
        private sealed record Copy(string Id, long AppliedHealth);
        private readonly List<Copy> _copies = [];

        /// <summary>
        /// Produces the per-copy records that RestoreSave feeds back into Acquire.
        /// </summary>
        public LootCopySave[] Snapshot() =>
            _copies.Select(c => new LootCopySave { Id = c.Id, AppliedHealth = c.AppliedHealth }).ToArray();
        public long HealthContribution => _copies.Sum(c => c.AppliedHealth);
        /// <summary>
        /// Sums the applied Health of every copy except the one at the given index.
        /// </summary>
        public long HealthExcluding(int index) => _copies.Where((_, i) => i != index).Sum(c => c.AppliedHealth);
        public void Acquire(string id, long health) => _copies.Add(new Copy(id, health));
        public void Add(string id) => Acquire(id, 0);
        /// <summary>
        /// Removes only the first copy with the ID and returns false if none exists.
        /// </summary>
        public bool Remove(string id)
        {
            int index = IndexOf(id); if (index < 0) return false;
            RemoveAt(index); return true;
        }
        public void RemoveAt(int index) => _copies.RemoveAt(index);
        public int IndexOf(string id) => _copies.FindIndex(c => c.Id == id);
        public bool Contains(string id) => IndexOf(id) >= 0;
        public int Count => _copies.Count;
        public string this[int i] => _copies[i].Id;
        public IEnumerator<string> GetEnumerator() => _copies.Select(c => c.Id).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public bool IsReadOnly => true;
        /// <summary>
        /// Writes the IDs in copy order, starting at the given index.
        /// </summary>
        public void CopyTo(string[] array, int index) { foreach (var id in this) array[index++] = id; }
        string IList<string>.this[int i] { get => this[i]; set => throw new NotSupportedException(); }
        void ICollection<string>.Add(string id) => throw new NotSupportedException();
        bool ICollection<string>.Remove(string id) => throw new NotSupportedException();
        void ICollection<string>.Clear() => throw new NotSupportedException();
        void IList<string>.Insert(int index, string id) => throw new NotSupportedException();
        void IList<string>.RemoveAt(int index) => throw new NotSupportedException();
    }
}
