/*
 * Stores per-run player statistics and derives lifetime totals from them. Each run keeps a
 * Baseline snapshot and a HighWater snapshot. A run's collected amounts are the counter-by-counter
 * difference between them, never below zero. The document maps run ids to these records and
 * recomputes Lifetime from every stored run each time it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyberHacker.Game;

namespace CyberHacker.Persistence;

public sealed record PlayerRunStats
{
    public string RunId { get; init; } = "";
    public bool StartObserved { get; init; }
    public bool ActiveObserved { get; init; }
    public bool IncompleteHistory { get; init; }
    public string Outcome { get; init; } = "Unknown";
    public int HighestSubnet { get; init; }
    public double ActiveSeconds { get; init; }
    /// <summary>
    /// Defaults to true, so a record that never sets it counts as incomplete and also marks
    /// Lifetime incomplete.
    /// </summary>
    public bool IncompleteEventHistory { get; init; } = true;
    public RunStatistics Baseline { get; init; } = new();
    public RunStatistics HighWater { get; init; } = new();

    /// <summary>
    /// Example: a HighWater ServersBreached of 7 and a Baseline of 3 give 4. A Baseline of 9 gives
    /// 0, not -5.
    /// </summary>
    public RunStatistics Collected => Difference(HighWater, Baseline);

    /// <summary>
    /// Subtracts b from a per counter, clamping each result at zero. The run-start flag is copied
    /// from a alone.
    /// </summary>
    internal static RunStatistics Difference(RunStatistics a, RunStatistics b) => new()
    {
        ServersBreached = Math.Max(0, a.ServersBreached - b.ServersBreached),
        EnemiesDefeated = Math.Max(0, a.EnemiesDefeated - b.EnemiesDefeated),
        CreditsEarned = Math.Max(0, a.CreditsEarned - b.CreditsEarned),
        JackOuts = Math.Max(0, a.JackOuts - b.JackOuts),
        LootAcquired = Math.Max(0, a.LootAcquired - b.LootAcquired),
        ProgramsAcquired = Math.Max(0, a.ProgramsAcquired - b.ProgramsAcquired),
        Events = a.Events.Difference(b.Events),
        EventHistoryFromRunStart = a.EventHistoryFromRunStart,
    };
}

public sealed record PlayerStatsTotals(
    long RunsStarted,
    long RunsWon,
    long RunsLost,
    int HighestSubnet,
    double ActiveSeconds,
    long BattlesWon,
    long Kills,
    long CreditsEarned,
    long JackOuts,
    long LootObtained,
    long ProgramsObtained)
{
    public EventCounters Events { get; init; } = new();
    public bool IncompleteEventHistory { get; init; }
}

public sealed class PlayerStatsDocument
{
    public int Version { get; init; } = 2;
    /// <summary>
    /// Run ids are matched by exact, case-sensitive ordinal comparison.
    /// </summary>
    public Dictionary<string, PlayerRunStats> Runs { get; init; } = new(StringComparer.Ordinal);

    /// <summary>
    /// A run counts as started only when StartObserved is set. Won and lost match Outcome exactly,
    /// so Unknown or any other outcome counts as neither. HighestSubnet is 0 when there are no
    /// runs.
    /// </summary>
    public PlayerStatsTotals Lifetime => new(
        Runs.Values.LongCount(r => r.StartObserved),
        Runs.Values.LongCount(r => r.Outcome == "Victory"),
        Runs.Values.LongCount(r => r.Outcome == "Defeated"),
        Runs.Values.Select(r => r.HighestSubnet).DefaultIfEmpty(0).Max(),
        Runs.Values.Sum(r => r.ActiveSeconds),
        Runs.Values.Sum(r => r.Collected.ServersBreached),
        Runs.Values.Sum(r => r.Collected.EnemiesDefeated),
        Runs.Values.Sum(r => r.Collected.CreditsEarned),
        Runs.Values.Sum(r => r.Collected.JackOuts),
        Runs.Values.Sum(r => r.Collected.LootAcquired),
        Runs.Values.Sum(r => r.Collected.ProgramsAcquired))
    {
        Events = Runs.Values.Aggregate(new EventCounters(), (sum, r) => sum.Add(r.Collected.Events)),
        IncompleteEventHistory = Runs.Values.Any(r => r.IncompleteEventHistory),
    };
}
