using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;

namespace CyberHacker.Persistence;

/// <summary>
/// The run's checkpoint file. Each save keeps the checkpoint before it as a backup, which Load falls
/// back to when the latest one cannot be read.
/// </summary>
public sealed class RunSaveStore
{
    private const int MaxAttempts = 3;
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    private readonly string _path, _backupPath, _temporaryPath;
    private readonly BattleContent _content;
    private readonly IReadOnlyList<ServerDefinition> _serverTemplates;

    /// <summary>
    /// A save holds each server's template id, so it is restored against the template catalog.
    /// The run levels are not needed to restore a save.
    /// </summary>
    public RunSaveStore(string path, BattleContent content, IReadOnlyList<ServerDefinition> serverTemplates,
        IReadOnlyList<RunLevel> runLevels)
    {
        _path = path;
        _backupPath = path + ".bak";
        _temporaryPath = path + ".tmp";
        _content = content;
        _serverTemplates = serverTemplates;
    }

    public static bool Recoverable(Exception e) => e is IOException or UnauthorizedAccessException or JsonException
        or InvalidDataException or OverflowException or NotSupportedException or ArgumentException;

    /// <summary>
    /// Ended runs load too; RunLoadResult.CanContinue tells them apart. A rejected checkpoint is
    /// moved aside under a unique name, so the next save cannot copy it over the backup.
    /// </summary>
    public RunLoadResult Load()
    {
        bool saved = File.Exists(_path);
        if (!saved && !File.Exists(_backupPath)) return new(null, "No saved run.");
        string diagnostic = "";
        if (saved)
        {
            try { return new(Read(_path), ""); }
            catch (Exception error) when (Recoverable(error))
            {
                diagnostic = error.Message;
                try { File.Move(_path, $"{_path}.invalid-{Guid.NewGuid():N}"); }
                catch (Exception aside) when (Recoverable(aside)) { diagnostic += " Set aside: " + aside.Message; }
            }
        }
        try { return new(Read(_backupPath), (diagnostic + " The previous checkpoint was restored.").Trim(), true); }
        catch (Exception error) when (Recoverable(error)) { return new(null, (diagnostic + " Backup: " + error.Message).Trim()); }
    }

    private GameState Read(string path) =>
        GameState.RestoreSave(JsonSerializer.Deserialize<RunSave>(File.ReadAllText(path), Options)!, _content, _serverTemplates);

    /// <summary>
    /// Writes a temp file and moves it over the checkpoint, after copying the old checkpoint to the
    /// backup. A new run drops the backup instead, so a failed load can never bring back the run it
    /// replaced. Write failures are retried, then thrown as RunSaveWriteException.
    /// </summary>
    public void Save(GameState state, bool newRun = false)
    {
        RunSave save = state.CaptureSave();
        for (int attempt = 1; ; attempt++)
        {
            string stage = "directory";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                stage = "temporary";
                using (var stream = new FileStream(_temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, save, Options);
                    stream.Flush(true);
                }
                stage = "backup";
                if (newRun) File.Delete(_backupPath);
                else if (File.Exists(_path)) File.Copy(_path, _backupPath, true);
                stage = "replace";
                File.Move(_temporaryPath, _path, true);
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                if (attempt >= MaxAttempts)
                    throw new RunSaveWriteException($"Run save failed at stage '{stage}' after {attempt} attempts: {error.Message}",
                        _path, _backupPath, _temporaryPath, stage, attempt, error);
                Thread.Sleep(50 * attempt);
            }
        }
    }

    /// <summary>
    /// The backup goes first, so a delete that fails part way cannot leave only the backup behind
    /// for Load to restore.
    /// </summary>
    public void Abandon()
    {
        File.Delete(_backupPath);
        File.Delete(_temporaryPath);
        File.Delete(_path);
    }
}
