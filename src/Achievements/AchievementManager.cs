/*
 * Keeps the set of unlocked achievement ids for a fixed catalog of 15 definitions, saves it to an
 * optional JSON file and passes each unlock to a reporter. The constructor checks the catalog and
 * loads any earlier unlocks. Observe matches each Ready definition's rule string against the
 * supplied facts, then calls Flush and Sync. Flush writes to a temporary file and then moves it
 * over the target. Sync reports unlocks only once any pending write has succeeded. The methods
 * share the _unlocked, _reported, _dirty and _writable fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;

namespace CyberHacker.Achievements
{
    public sealed class AchievementManager
    {
        private readonly string? _path;
        private readonly AchievementDefinition[] _catalog;
        private readonly HashSet<string> _unlocked = new(StringComparer.Ordinal);
        /// <summary>
        /// Ids the current reporter has accepted; always a subset of _unlocked, and emptied when
        /// the reporter is replaced.
        /// </summary>
        private readonly HashSet<string> _reported = new(StringComparer.Ordinal);
        private IAchievementReporter _reporter;
        /// <summary>
        /// True while _unlocked holds ids that have not yet been written successfully; a failed
        /// write leaves it set, so the next Flush or Sync retries.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Cleared only when an invalid file could not be copied aside; Flush then refuses to
        /// write, so that file is never overwritten.
        /// </summary>
        private bool _writable = true;
        public string Diagnostic { get; private set; } = "";
        public IReadOnlyList<AchievementDefinition> Catalog => Array.AsReadOnly(_catalog);
        /// <summary>
        /// Returns a sorted copy, so later unlocks do not appear in a collection the caller already
        /// holds.
        /// </summary>
        public IReadOnlyCollection<string> Unlocked => Array.AsReadOnly(_unlocked.OrderBy(id => id, StringComparer.Ordinal).ToArray());

        public AchievementManager(IEnumerable<AchievementDefinition> catalog, string? path = null,
            IAchievementReporter? reporter = null)
        {
            _catalog = catalog.ToArray(); _path = path;
            _reporter = reporter ?? new OfflineAchievementReporter();
            // The catalog must have exactly 15 entries with distinct ids, each starting with
            // "ACH_"; a violation throws out of the constructor uncaught.
            if (_catalog.Length != 15 || _catalog.Select(d => d.Id).Distinct().Count() != _catalog.Length ||
                _catalog.Any(d => !d.Id.StartsWith("ACH_", StringComparison.Ordinal)))
                throw new ArgumentException("Invalid achievement catalog.");
            // With no path, or no file there yet, the manager starts empty and writable.
            if (path == null || !File.Exists(path)) return;
            try {
                var loaded = JsonSerializer.Deserialize<Document>(File.ReadAllText(path));
                // One bad entry rejects the whole file: a version other than 1, a null list, a
                // duplicate id, or an id that is not a Ready catalog entry.
                if (loaded == null || loaded.Version != 1 || loaded.Unlocked == null ||
                    loaded.Unlocked.Distinct().Count() != loaded.Unlocked.Length ||
                    loaded.Unlocked.Any(id => !_catalog.Any(d => d.Id == id && d.Ready)))
                    throw new InvalidDataException("Invalid achievements file.");
                // Reached only after validation passes, so a rejected file contributes no ids at
                // all.
                _unlocked.UnionWith(loaded.Unlocked);
            } catch (Exception error) when (Recoverable(error)) {
                Diagnostic = error.Message;
                // The unreadable file is kept under a unique ".invalid-" name before any later
                // Flush can replace it.
                try { File.Copy(path, path + ".invalid-" + Guid.NewGuid().ToString("N")); }
                catch (Exception backupError) when (Recoverable(backupError)) {
                    _writable = false;
                    Diagnostic += " Backup: " + backupError.Message;
                }
            }
        }
        public static AchievementDefinition[] ReadCatalog(string json) =>
            JsonSerializer.Deserialize<AchievementDefinition[]>(json) ?? throw new InvalidDataException("Missing catalog.");
        private static bool Recoverable(Exception e) => e is IOException or UnauthorizedAccessException or JsonException
            or InvalidDataException or NotSupportedException or ArgumentException;
        /// <summary>
        /// Unlocks are only ever added, never removed. With KnownKills 100, both "kills1" and
        /// "kills100" unlock in one call. Battle rules are false when battle is null, because
        /// null?.Victory == true is false.
        /// </summary>
        public void Observe(AchievementFacts f, AchievementBattleFacts? battle = null)
        {
            foreach (var def in _catalog.Where(d => d.Ready)) {
                bool met = def.Rule switch {
                    "kills1" => f.KnownKills >= 1,
                    "kills100" => f.KnownKills >= 100,
                    "credits10000" => f.KnownCredits >= 10000,
                    "subnet1" => f.TrustedRun && (f.CompletedSubnets >= 1 || (f.Subnet == 1 && f.MainframeControlled)),
                    "subnet3" => f.TrustedRun && !f.TransitionPending && f.Subnet >= 3,
                    "subnet5" => f.TrustedRun && !f.TransitionPending && f.Subnet >= 5,
                    "victory" => f.TrustedRun && f.RunVictory,
                    "programs15" => f.TrustedRun && f.DistinctPrograms >= 15,
                    "slots6" => f.TrustedRun && f.EquippedSlots == 6,
                    "cleanBattle" => battle?.Victory == true && battle.PlayerDamage == 0,
                    "lastByte" => battle?.Victory == true && battle.Integrity == 1,
                    "healedMainframe" => battle?.Victory == true && battle.Mainframe && battle.PlayerHealing > 0,
                    _ => false
                };
                // HashSet.Add returns false for an id that is already unlocked, so repeated
                // observations do not mark the state as changed.
                if (met && _unlocked.Add(def.Id)) _dirty = true;
            }
            Flush(); Sync();
        }
        public bool Flush()
        {
            // With no path there is nothing to save, so this counts as success and Sync can go on
            // reporting.
            if (!_dirty || _path == null) return true;
            if (!_writable) return false;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                var temporary = _path + ".tmp";
                // The data is written to a separate file and forced to disk, then moved over the
                // target with overwrite, so an interrupted write leaves the previous file
                // unchanged.
                using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    // Version keeps its default of 1, which is what the constructor accepts;
                    // sorted ids keep the output the same for the same set.
                    JsonSerializer.Serialize(stream, new Document { Unlocked = _unlocked.OrderBy(id => id, StringComparer.Ordinal).ToArray() });
                    stream.Flush(true);
                }
                // Diagnostic is cleared only after a successful write.
                File.Move(temporary, _path, true); _dirty = false; Diagnostic = ""; return true;
            } catch (Exception e) when (Recoverable(e)) { Diagnostic = e.Message; return false; }
        }
        public void SetReporter(IAchievementReporter reporter)
        {
            // Emptying _reported makes the new reporter receive every unlocked id on this Sync.
            _reporter = reporter; _reported.Clear(); Sync();
        }
        public void Sync()
        {
            // Nothing is reported while unsaved unlocks cannot be written, so a reporter never
            // learns of an id that is not yet stored.
            if (_dirty && !Flush()) return;
            foreach (var id in _unlocked.Where(id => !_reported.Contains(id)).ToArray()) {
                try {
                    // An id whose TryReport returns false or throws stays unreported and is tried
                    // again on the next Sync; a throw is recorded in Diagnostic and the loop goes
                    // on.
                    if (_reporter.TryReport(id)) _reported.Add(id);
                } catch (Exception e) { Diagnostic = "Achievement reporter: " + e.Message; }
            }
        }
        /// <summary>
        /// The serialized file shape: a version number and the unlocked ids.
        /// </summary>
        public sealed class Document
        {
            public int Version { get; set; } = 1; public string[] Unlocked { get; set; } = Array.Empty<string>();
        }
    }
}
