/*
 * Small immutable records that carry results, service offers and run totals between game systems;
 * being records, they compare by value and are copied with with-expressions.
 */
using CyberHacker.Data;

namespace CyberHacker.Game;

public sealed record ServiceResult(bool Success, string Message);

public sealed record ServiceOffer(
    Guid OfferId,
    string ContentId,
    int DisplaySlot = -1,
    Rarity? IntendedRarity = null);

public sealed record RunStatistics
{
    public long ServersBreached { get; init; }
    public long EnemiesDefeated { get; init; }
    public long CreditsEarned { get; init; }
    public long JackOuts { get; init; }
    public long LootAcquired { get; init; }
    public long ProgramsAcquired { get; init; }
    public bool IncompleteHistory { get; init; }
    /// <summary>
    /// Starts as an empty counters object, so it is not null unless it is set to null explicitly.
    /// </summary>
    public EventCounters Events { get; init; } = new();
    public bool EventHistoryFromRunStart { get; init; }
}

public sealed record LootDropResult(bool Success, string Message);
