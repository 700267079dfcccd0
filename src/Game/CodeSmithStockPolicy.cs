using CyberHacker.Data;

namespace CyberHacker.Game;

/// <summary>
/// The Code Smith's six Program offers. Each display slot has an intended rarity; its offer is a
/// Program of that rarity, or of the nearest rarity present, ties going to the lower, and never
/// one already on display. Owned Programs may be offered again.
/// </summary>
public static class CodeSmithStockPolicy
{
    private static readonly Rarity[][] Rows =
    [
        [Rarity.Common, Rarity.Common, Rarity.Common, Rarity.Uncommon, Rarity.Uncommon, Rarity.Rare],
        [Rarity.Common, Rarity.Common, Rarity.Uncommon, Rarity.Uncommon, Rarity.Uncommon, Rarity.Rare],
        [Rarity.Common, Rarity.Common, Rarity.Uncommon, Rarity.Uncommon, Rarity.Rare, Rarity.Rare],
        [Rarity.Common, Rarity.Uncommon, Rarity.Uncommon, Rarity.Uncommon, Rarity.Rare, Rarity.Rare],
        [Rarity.Common, Rarity.Uncommon, Rarity.Uncommon, Rarity.Rare, Rarity.Rare, Rarity.Rare],
    ];

    /// <summary>
    /// Intended rarity of display slots 0-5. Each later subnet trades one lower slot for a higher
    /// one.
    /// </summary>
    public static IReadOnlyList<Rarity> Slots(int subnet) => Array.AsReadOnly(Rows[Math.Clamp(subnet, 1, Rows.Length) - 1]);

    /// <summary>
    /// A slot stays empty only when no eligible Program is left for it.
    /// </summary>
    public static IEnumerable<ServiceOffer> Generate(IEnumerable<GameProgram> programs, int subnet, Random random)
    {
        var eligible = Eligible(programs, subnet);
        var slots = Slots(subnet);
        var offers = new List<ServiceOffer>();
        for (int slot = 0; slot < slots.Count; slot++)
            if (Pick(eligible, slots[slot], offers.Select(o => o.ContentId), random) is { } program)
                offers.Add(new ServiceOffer(Guid.NewGuid(), program.Id, slot, slots[slot]));
        return offers;
    }

    /// <summary>
    /// A new offer for the bought slot only, keeping its display slot and intended rarity. It is
    /// neither the bought Program nor one of the other offers. Null when none is left. Nothing is
    /// changed here.
    /// </summary>
    public static ServiceOffer? Replacement(IEnumerable<GameProgram> programs, int subnet, ServiceOffer bought,
        Rarity boughtRarity, IEnumerable<ServiceOffer> otherOffers, Random random)
    {
        var program = Pick(Eligible(programs, subnet), bought.IntendedRarity ?? boughtRarity,
            otherOffers.Select(o => o.ContentId).Append(bought.ContentId), random);
        return program is null ? null : bought with { OfferId = Guid.NewGuid(), ContentId = program.Id };
    }

    /// <summary>
    /// Sorting by ordinal id makes the picks depend only on the random sequence.
    /// </summary>
    private static List<GameProgram> Eligible(IEnumerable<GameProgram> programs, int subnet) =>
        programs.Where(p => p.IsAvailable(subnet)).OrderBy(p => p.Id, StringComparer.Ordinal).ToList();

    private static GameProgram? Pick(List<GameProgram> eligible, Rarity rarity, IEnumerable<string> excluded, Random random)
    {
        var pool = eligible.Where(p => !excluded.Contains(p.Id)).ToList();
        return pool.Count == 0 ? null : Combat.BreachRewardPolicy.NearestRarity(pool, p => p.Rarity, (int)rarity, random);
    }
}
