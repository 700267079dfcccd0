using System;
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;

namespace CyberHacker.Combat;

/// <summary>
/// Credits and the optional reward of a node whose rewards are generated. Weight rows index the
/// rarity tiers Common, Uncommon and Rare; they are the rows a Program Chip of that rarity uses.
/// </summary>
public static class BreachRewardPolicy
{
    private static readonly int[][] Rows = [[100, 0, 0], [75, 25, 0], [30, 55, 15]];

    /// <summary>
    /// Easy 40, Normal 60, Hard 90, Very Hard 130. An unknown difficulty throws.
    /// </summary>
    public static int Credits(ServerDifficulty tier) => tier switch
    {
        ServerDifficulty.Easy => 40,
        ServerDifficulty.Normal => 60,
        ServerDifficulty.Hard => 90,
        ServerDifficulty.VeryHard => 130,
        _ => throw new ArgumentOutOfRangeException(nameof(tier))
    };

    /// <summary>
    /// Mainframes pay more than any ordinary node: 200 in subnet 1 and 50 more in each later one.
    /// </summary>
    public static int MainframeCredits(int subnet) => 150 + 50 * subnet;

    /// <summary>
    /// Easy uses the Common row, Normal the Uncommon row, Hard and Very Hard the Rare row. A
    /// mainframe, the only caller passing its subnet, uses the Uncommon row in subnet 1 and the Rare
    /// row after it.
    /// </summary>
    public static IReadOnlyList<int> ChipWeights(ServerDifficulty difficulty, int? subnet) =>
        Rows[subnet is { } s ? Math.Clamp(s, 1, 2) : Math.Clamp((int)difficulty - 1, 0, 2)];

    /// <summary>
    /// Weighted pick of an index. Weights 75, 25 and 0 give 0 three times as often as 1, and never
    /// 2.
    /// </summary>
    public static int SelectTier(IReadOnlyList<int> weights, Random random)
    {
        int value = random.Next(weights.Sum());
        for (int i = 0; i < weights.Count; i++)
            if ((value -= weights[i]) < 0) return i;
        return 0;
    }

    /// <summary>
    /// Returns one loot id. An ordinary node gives a Loot item or a one-Program chip at even odds; a
    /// mainframe gives a Loot item, and its caller adds the chip. Credit items, items closed to new
    /// acquisition and owned permanent items are never given. The tier is drawn from ChipWeights; an
    /// empty tier gives way to the nearest present one, ties going to the lower.
    /// </summary>
    public static string Generate(ServerDefinition server, int subnet, BattleContent content,
        IReadOnlyList<string> ownedLootIds, Random random, bool mainframe)
    {
        bool chip = !mainframe && random.Next(2) == 1;
        var pool = content.Loot.Values
            .Where(l => l.AvailableForNewAcquisition && l.Benefits?.Credits is null &&
                        (chip ? l.Benefits?.Program == 1 : l.Benefits?.Program is null) &&
                        !(l.Duration == LootDuration.Always && ownedLootIds.Contains(l.Id)))
            .OrderBy(l => l.Id, StringComparer.Ordinal)
            .ToList();
        if (pool.Count == 0)
            throw new InvalidOperationException("Breach reward requires an eligible Loot definition.");
        int desired = SelectTier(ChipWeights(server.Difficulty, mainframe ? subnet : null), random);
        return NearestRarity(pool, l => l.Rarity, desired, random).Id;
    }

    /// <summary>
    /// A random item of the desired rarity tier, or of the nearest tier present, ties going to the
    /// lower. The Code Smith picks its offers the same way.
    /// </summary>
    public static T NearestRarity<T>(IReadOnlyList<T> pool, Func<T, Rarity> rarity, int desired, Random random)
    {
        int tier = pool.Select(i => (int)rarity(i)).Distinct()
            .OrderBy(r => Math.Abs(r - desired)).ThenBy(r => r).First();
        var exact = pool.Where(i => (int)rarity(i) == tier).ToArray();
        return exact[random.Next(exact.Length)];
    }
}
