/*
 * Keeps per-run statistics in memory and mirrors them to a JSON file on request. The constructor
 * loads and validates an existing file. If the file cannot be read or fails validation, it copies
 * the file aside and starts empty. Observe creates or updates a run's row on each sample it is
 * given, AddActiveSeconds accrues play time, and AbandonActiveRuns closes runs left open. Every
 * change sets a dirty flag, and nothing reaches disk until Flush writes the document through a
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CyberHacker.Persistence
{
    /// <summary>Local aggregate statistics.</summary>
    public sealed class PlayerStatsStore
    {
        /// <summary>
        /// Null means the store lives only in memory, and Flush then reports success without
        /// writing.
        /// </summary>
        private readonly string? _path;
        private PlayerStatsDocument _document = new();
        private bool _dirty;
        /// <summary>
        /// Cleared only when a rejected file could not be backed up, so Flush never overwrites the
        /// only copy of it.
        /// </summary>
        private bool _writable = true;
        public string Diagnostic { get; private set; } = "";
        public PlayerStatsTotals Lifetime => _document.Lifetime;
        public IReadOnlyDictionary<string, PlayerRunStats> Runs => _document.Runs;

        /// <summary>
        /// A seed of 0 maps to the shared legacy key. Any other seed becomes "run-" plus 16 hex
        /// digits of its unsigned value, for example -1 gives "run-ffffffffffffffff", always 20
        /// characters, which is the form Valid accepts.
        /// </summary>
        public static string RunId(long seed) => seed == 0 ? "legacy-unknown" : $"run-{(ulong)seed:x16}";

        public PlayerStatsStore(string? path = null)
        {
            _path = path;
            if (path is null || !System.IO.File.Exists(path)) return;
            try
            {
                var loaded = JsonSerializer.Deserialize<PlayerStatsDocument>(System.IO.File.ReadAllText(path));
                if (loaded is null || loaded.Version is not (1 or 2) || loaded.Runs is null || loaded.Runs.Any(p => !Valid(p.Key, p.Value))) throw new System.IO.InvalidDataException("Invalid or unsupported statistics file.");
                // Lifetime is read inside the try, so a recoverable exception raised while
                // computing it rejects the file like any other validation failure.
                _ = loaded.Lifetime;
                _document = new PlayerStatsDocument { Runs = loaded.Runs };
                // A version 1 file is marked dirty so the next Flush writes it back.
                _dirty = loaded.Version == 1;
            }
            catch (Exception error) when (Recoverable(error))
            {
                Diagnostic = error.Message;
                // The rejected file is copied to a unique ".invalid-" name. The store then starts
                // empty, and a later Flush may replace the original.
                try { System.IO.File.Copy(path, $"{path}.invalid-{Guid.NewGuid():N}"); }
                catch (Exception backupError) when (Recoverable(backupError)) { _writable = false; Diagnostic += " Backup: " + backupError.Message; }
            }
        }

        private static bool Nonnegative(Game.RunStatistics? s) => s is not null && s.ServersBreached >= 0 && s.EnemiesDefeated >= 0 && s.CreditsEarned >= 0 && s.JackOuts >= 0 && s.LootAcquired >= 0 && s.ProgramsAcquired >= 0 && s.Events is not null && s.Events.IsValid;
        /// <summary>
        /// A row is valid only if its key matches its RunId and has the RunId format, its subnet is
        /// within range, its time is finite and non-negative, and its outcome is one of five names.
        /// Every high-water counter must be at least its baseline, and its events must already
        /// dominate the baseline's. A finished outcome also requires that an active state was seen.
        /// </summary>
        private static bool Valid(string key, PlayerRunStats? r) => r is not null && key == r.RunId && (key == "legacy-unknown" || (key.Length == 20 && key.StartsWith("run-", StringComparison.Ordinal) && ulong.TryParse(key[4..], System.Globalization.NumberStyles.HexNumber, null, out _))) && r.HighestSubnet is >= 1 and <= Data.SubnetGenerator.TotalSubnets && double.IsFinite(r.ActiveSeconds) && r.ActiveSeconds >= 0 && r.Outcome is "Active" or "Victory" or "Defeated" or "Abandoned" or "Unknown" && Nonnegative(r.Baseline) && Nonnegative(r.HighWater) && r.HighWater.ServersBreached >= r.Baseline.ServersBreached && r.HighWater.EnemiesDefeated >= r.Baseline.EnemiesDefeated && r.HighWater.CreditsEarned >= r.Baseline.CreditsEarned && r.HighWater.JackOuts >= r.Baseline.JackOuts && r.HighWater.LootAcquired >= r.Baseline.LootAcquired && r.HighWater.ProgramsAcquired >= r.Baseline.ProgramsAcquired && r.HighWater.Events.Maximum(r.Baseline.Events) == r.HighWater.Events && !((r.Outcome is "Victory" or "Defeated") && !r.ActiveObserved);
        private static bool Recoverable(Exception e) => e is System.IO.IOException or UnauthorizedAccessException or JsonException or System.IO.InvalidDataException or OverflowException or NotSupportedException or ArgumentException;

        public void Observe(long seed, Game.RunStatistics counters, RunStatus status, int subnet, bool newRun = false)
        {
            string id = RunId(seed);
            if (newRun) AbandonActiveRuns(id);
            // A run first seen mid-way keeps its current counters, without events, as its baseline
            // and is flagged as having incomplete history. A run started here begins from zero.
            if (!_document.Runs.TryGetValue(id, out PlayerRunStats? row)) row = new PlayerRunStats { RunId = id, Baseline = newRun ? new() : counters with { Events = new() }, HighWater = counters, HighestSubnet = subnet, StartObserved = newRun, ActiveObserved = status == RunStatus.Active, IncompleteHistory = !newRun || counters.IncompleteHistory, IncompleteEventHistory = !counters.EventHistoryFromRunStart };
            var previousHighWater = row.HighWater; var highWater = new Game.RunStatistics { ServersBreached = Math.Max(previousHighWater.ServersBreached, counters.ServersBreached), EnemiesDefeated = Math.Max(previousHighWater.EnemiesDefeated, counters.EnemiesDefeated), CreditsEarned = Math.Max(previousHighWater.CreditsEarned, counters.CreditsEarned), JackOuts = Math.Max(previousHighWater.JackOuts, counters.JackOuts), LootAcquired = Math.Max(previousHighWater.LootAcquired, counters.LootAcquired), ProgramsAcquired = Math.Max(previousHighWater.ProgramsAcquired, counters.ProgramsAcquired), Events = previousHighWater.Events.Maximum(counters.Events), EventHistoryFromRunStart = previousHighWater.EventHistoryFromRunStart || counters.EventHistoryFromRunStart };
            // Final outcomes are sticky. An Unknown or Active row becomes Active while the status
            // is Active. Otherwise it takes the status name only if an active state was ever seen,
            // so Active then Victory gives "Victory", and a later Active sample changes nothing.
            var outcome = row.Outcome is "Unknown" or "Active" ? (status == RunStatus.Active ? "Active" : row.ActiveObserved ? status.ToString() : "Unknown") : row.Outcome;
            var updated = row with { HighWater = highWater, Outcome = outcome, HighestSubnet = Math.Max(row.HighestSubnet, subnet), ActiveObserved = row.ActiveObserved || status == RunStatus.Active };
            // Record equality keeps unchanged samples from marking the store dirty.
            if (!_document.Runs.ContainsKey(id) || updated != row) { _document.Runs[id] = updated; _dirty = true; }
        }
        public void AddActiveSeconds(long seed, double seconds)
        {
            // Only positive, finite amounts are added, and only to rows that are still Active.
            if (!double.IsFinite(seconds) || seconds <= 0 || !_document.Runs.TryGetValue(RunId(seed), out PlayerRunStats? row) || row.Outcome != "Active") return;
            _document.Runs[row.RunId] = row with { ActiveSeconds = row.ActiveSeconds + seconds }; _dirty = true;
        }
        public void AbandonActiveRuns(string? except = null)
        { foreach (string id in _document.Runs.Keys.ToArray()) if (id != except && _document.Runs[id].Outcome == "Active") { _document.Runs[id] = _document.Runs[id] with { Outcome = "Abandoned" }; _dirty = true; } }
        public bool Flush()
        {
            if (!_dirty || _path is null) return true;
            if (!_writable) return false;
            // The JSON is written to a ".tmp" sibling first and then moved over the target, so a
            // failed write leaves the previous file in place.
            try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path))!); string temp = _path + ".tmp"; System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(_document, new JsonSerializerOptions { WriteIndented = true })); System.IO.File.Move(temp, _path, true); _dirty = false; Diagnostic = ""; return true; }
            catch (Exception error) when (Recoverable(error)) { Diagnostic = error.Message; return false; }
        }
    }
}
