/*
 * Turns a hacked server's reward definition into a pending reward record, and offers three Program
 * picks for each Program choice. The constructor adds currency loot to the credit total and
 * expands every other loot item into numbered choices. Generate fills the Program offers once, and
 * CaptureSave and RestoreSave round-trip the record. RestoreSave rebuilds the record from current
 * content and rejects any save whose stored entitlement no longer matches. ProgramRewardGenerator
 * picks three distinct program ids by weighted tier, falling back to lower tiers and then to the
 * nearest tier still present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.Persistence;

namespace CyberHacker.Combat;

public sealed class PendingBattleRewards
{
    /// <summary>
    /// Kept only to pass on to ProgramRewardGenerator when Generate runs; the constructor defaults
    /// are subnet 5, no difficulty and not a mainframe.
    /// </summary>
    private readonly int _subnet;
    private readonly ServerDifficulty? _difficulty;
    private readonly bool _mainframe;

    /// <summary>
    /// Lists are copied into new arrays, so the save shares no collection with the live record.
    /// </summary>
    internal RewardSave CaptureSave() => new()
    {
        BattleId = BattleId,
        ServerId = ServerId,
        Credits = Credits,
        StolenCredits = StolenCredits,
        LootIds = LootIds.ToArray(),
        ChoicesGenerated = ChoicesGenerated,
        Choices = Choices.Select(c => new RewardChoiceSave
        {
            Id = c.Id,
            LootId = c.LootId,
            Kind = c.Kind,
            ProgramIds = c.ProgramIds.ToArray(),
            Decision = c.Decision,
            SelectedProgramId = c.SelectedProgramId,
        }).ToArray(),
    };

    internal static PendingBattleRewards RestoreSave(RewardSave saved, GameState run, BattleContent content)
    {
        var s = saved;
        // Only a server already in the Hacked state can own pending rewards, and SingleOrDefault
        // throws if two servers share the id.
        var server = run.Servers.SingleOrDefault(x => x.Id == s.ServerId && x.State == ServerState.Hacked);
        GameState.RequireSave(server is not null && s.BattleId != Guid.Empty &&
            s.LootIds is not null && s.Choices is not null, "Invalid pending reward reference.");
        // For optional-reward servers, every saved loot item must exist, carry no credits and at
        // most one Program. One item is accepted, and two only on a mainframe below the last
        // subnet, with a non-Program item first and a one-Program chip second. For other servers
        // the loot ids must equal the definition's list in order.
        GameState.RequireSave(server!.Definition.Rewards.GenerateOptional
            ? s.ChoicesGenerated && s.LootIds.All(id => content.Loot.TryGetValue(id,
                out var l) && l.Benefits?.Credits is null && l.Benefits?.Program is null or 1) && (s.LootIds.Length == 1 ||
            (server.Definition.Kind == ServerKind.Mainframe && run.CurrentSubnet < SubnetGenerator.TotalSubnets && s.LootIds.Length == 2 &&
            ((content.Loot[s.LootIds[0]].Benefits?.Program is null && content.Loot[s.LootIds[1]].Benefits?.Program == 1)))
            )
            : s.LootIds.SequenceEqual(server.Definition.Rewards.LootIds), "Reward content changed.");
        // Rebuilding through the constructor recomputes credits and choice order from current
        // content, so the comparisons below catch content that changed after the save.
        var pending = new PendingBattleRewards(s.BattleId, s.ServerId, server.Definition.Rewards.Credits,
            s.LootIds, content, run.CurrentSubnet, server.Definition.Difficulty,
            server.Definition.Kind == ServerKind.Mainframe);
        GameState.RequireSave(pending.Credits == s.Credits && pending.Choices.Count == s.Choices.Length,
            "Invalid reward entitlement.");
        for (var i = 0; i < pending.Choices.Count; i++)
        {
            var choice = pending.Choices[i];
            var savedChoice = s.Choices[i];
            // Choices are matched by position: id, loot id and kind must agree with the rebuilt
            // choice, and the decision must be a defined enum value.
            GameState.RequireSave(savedChoice is not null && savedChoice.Id == choice.Id && savedChoice.LootId == choice.LootId &&
                savedChoice.Kind == choice.Kind && Enum.IsDefined(savedChoice.Decision) &&
                savedChoice.ProgramIds is not null, "Invalid reward choice.");
            var ids = savedChoice!.ProgramIds!;
            // A generated Program choice must hold exactly three distinct ids of existing programs
            // that are neither temporary nor playtest-only. Every other choice, and every choice
            // before generation, must hold none.
            GameState.RequireSave(choice.Kind == OptionalRewardKind.Program && s.ChoicesGenerated
                    ? ids.Length == 3 && ids.Distinct().Count() == 3 && ids.All(id => id is not null &&
                        content.Programs.TryGetValue(id, out var p) && !p.IsTemporary && !p.IsPlaytestOnly)
                    : ids.Length == 0, "Invalid reward Program offers.");
            // Only a taken Program choice names a selected program, and that program must be one
            // of its own offers; any other decision, or a Loot choice, must leave it null.
            GameState.RequireSave(savedChoice.Decision == RewardDecision.Taken && choice.Kind == OptionalRewardKind.Program
                    ? savedChoice.SelectedProgramId is not null && ids.Contains(savedChoice.SelectedProgramId)
                    : savedChoice.SelectedProgramId is null, "Invalid reward decision.");
            // Copied so that later changes to the save array cannot reach the live choice.
            choice.ProgramIds = Array.AsReadOnly(ids.ToArray());
            choice.Decision = savedChoice.Decision;
            choice.SelectedProgramId = savedChoice.SelectedProgramId;
        }
        // The mainframe always uses the cap of its starting payout 5. A difficulty whose value is
        // 2 caps stolen credits at 30.
        GameState.RequireSave(s.StolenCredits >= 0 && s.StolenCredits <=
            (server.Definition.Kind == ServerKind.Mainframe
                ? 5 : (int)server.Definition.Difficulty) * 15, "Invalid stolen reward metadata.");
        pending.StolenCredits = s.StolenCredits;
        pending.ChoicesGenerated = s.ChoicesGenerated;
        return pending;
    }

    public Guid BattleId { get; }
    public string ServerId { get; }
    public int Credits { get; }
    public int StolenCredits { get; internal set; }
    public IReadOnlyList<string> LootIds { get; }
    public IReadOnlyList<RewardChoice> Choices { get; }
    public bool ChoicesGenerated { get; private set; }
    /// <summary>
    /// True when there are no choices at all, for example a reward made only of credits.
    /// </summary>
    public bool IsResolved => Choices.All(c => c.Decision != RewardDecision.Pending);
    public bool Continued { get; internal set; }
    internal BattleContent Content { get; }

    internal PendingBattleRewards(Guid battleId, string serverId, int credits,
        IReadOnlyList<string> lootIds, BattleContent content, int subnet = 5,
        ServerDifficulty? difficulty = null, bool mainframe = false)
    {
        BattleId = battleId;
        ServerId = serverId;
        Content = content;
        _subnet = subnet; _difficulty = difficulty; _mainframe = mainframe;
        LootIds = Array.AsReadOnly(lootIds.ToArray());
        var choices = new List<RewardChoice>();
        // Each loot id is handled by its first benefit present. Credits add to the payout, a
        // Program count n adds n Program choices, and anything else adds one Loot choice. Choice
        // ids are list positions, so a two-Program chip followed by a plain item gives Program ids
        // 0 and 1 and Loot id 2.
        foreach (var id in lootIds)
        {
            var l = content.Loot[id];
            if (l.Benefits?.Credits is { } coins)
            {
                if (coins < 0 || HasOtherBenefits(l, true))
                    throw new InvalidOperationException("Mixed/negative currency reward requires an explicit content policy.");
                // Checked, so an overflowing payout throws OverflowException instead of wrapping.
                credits = checked(credits + coins);
                continue;
            }
            if (l.Benefits?.Program is { } count)
            {
                if (count < 1 || HasOtherBenefits(l, false))
                    throw new InvalidOperationException("Mixed or empty program chip requires an explicit content policy.");
                for (var i = 0; i < count; i++) choices.Add(new RewardChoice(choices.Count, id, OptionalRewardKind.Program));
                continue;
            }
            choices.Add(new RewardChoice(choices.Count, id, OptionalRewardKind.Loot));
        }
        Credits = credits;
        Choices = choices.AsReadOnly();
    }

    /// <summary>
    /// currencyOnly picks whether Program or Credits counts as the other benefit. Any drawback, any
    /// other benefit that is set, or a non-empty unimplemented-field list also counts.
    /// </summary>
    private static bool HasOtherBenefits(LootItem l, bool currencyOnly)
    {
        var b = l.Benefits!;
        return l.Drawbacks is not null || (currencyOnly ? b.Program is not null : b.Credits is not null) || b.Power is not null || b.Health is not null
            || b.Shield is not null || b.Healing is not null || b.DrawCards is not null || b.Damage is not null
            || b.RedrawHand is not null || b.Strengthen is not null || b.IgnoreShields is not null
            || b.Weaken is not null || b.Paralyse is not null || b.Vulnerable is not null
            || b.HandSize is not null || b.HealOnKill is not null || b.BonusDamage is not null
            || b.ShieldOnKill is not null || b.UnimplementedFields?.Count > 0;
    }

    internal void Generate(Random random)
    {
        // Offers are rolled at most once, so a second call keeps the same picks.
        if (ChoicesGenerated) return;
        // All offers are built before any is assigned, so if the generator throws, no choice is
        // left half-filled and ChoicesGenerated stays false.
        var offers = Choices.Where(c => c.Kind == OptionalRewardKind.Program)
            .ToDictionary(c => c.Id, c => ProgramRewardGenerator.Generate(Content.Programs.Values,
                Content.Loot[c.LootId].Rarity, random, _subnet, _difficulty, _mainframe));
        foreach (var c in Choices.Where(c => c.Kind == OptionalRewardKind.Program)) c.ProgramIds = offers[c.Id];
        ChoicesGenerated = true;
    }
}

public static class ProgramRewardGenerator
{
    public static IReadOnlyList<string> Generate(IEnumerable<GameProgram> programs,
        Rarity rarity, Random random, int subnet = 5, ServerDifficulty? difficulty = null,
        bool mainframe = false)
    {
        // With a difficulty, tier weights come from BreachRewardPolicy, which gets the subnet only
        // for a mainframe. Otherwise the chip rarity selects a fixed table; for example, Rare
        // gives 30/55/15 over tiers 0, 1 and 2.
        IReadOnlyList<int> weights = difficulty is { } d
            ? BreachRewardPolicy.ChipWeights(d, mainframe ? subnet : null)
            : rarity switch
            {
                Rarity.Uncommon => [75, 25, 0],
                Rarity.Rare => [30, 55, 15],
                _ => [100, 0, 0]
            };
        // Ordinal ordering by id makes the picks depend only on the random sequence, not on the
        // order of the input.
        var eligible = programs
            .Where(p => p.IsAvailable(subnet))
            .OrderBy(p => p.Id, StringComparer.Ordinal)
            .ToList();
        if (eligible.Select(p => p.Id).Distinct().Count() < 3)
            throw new InvalidOperationException("Program Chip requires three eligible definitions.");
        var chosen = new List<string>();
        for (var i = 0; i < 3; i++)
        {
                // If no program has the desired tier, each lower tier down to 0 is tried, then the
                // remaining tier closest to the desired one, taking the lower tier on a tie. For
                // example, desired 2 with only tiers 0 and 3 left tries 1 and then settles on 0;
                // desired 0 with only tier 2 left takes 2.
                var desired = BreachRewardPolicy.SelectTier(weights, random);
                var exact = eligible.Where(p => (int)p.Rarity == desired).ToArray();
                for (var lower = desired - 1; exact.Length == 0 && lower >= 0; lower--)
                    exact = eligible.Where(p => (int)p.Rarity == lower).ToArray();
                if (exact.Length == 0)
                {
                var nearest = eligible.Select(p => (int)p.Rarity).Distinct()
                    .OrderBy(r => Math.Abs(r - desired)).ThenBy(r => r).First();
                exact = eligible.Where(p => (int)p.Rarity == nearest).ToArray();
                }
            var pick = exact[random.Next(exact.Length)];
            chosen.Add(pick.Id);
            // Removing every definition with the picked id keeps the three offers distinct, which
            // is why three distinct eligible ids are required.
            eligible.RemoveAll(p => p.Id == pick.Id);
        }
        return chosen.AsReadOnly();
    }
}
