/*
 * Immutable records hold the snapshot of a saved run: its servers, loot copies and pending
 * rewards. Required init-only members force every snapshot to set them when it is built.
 * RunLoadResult pairs a loaded state with diagnostic text. RunSaveWriteException reports the
 * target, backup and temporary paths and the stage of a failed write.
 */
using System;
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;

namespace CyberHacker.Persistence;

public sealed record LootCopySave
{
    public required string Id { get; init; }

    public required long AppliedHealth { get; init; }
}

public sealed record ServerSave
{
    public string? IdentityName { get; init; }

    public string? DisplayRole { get; init; }

    public required bool GenerateOptionalReward { get; init; }

    public required string TemplateId { get; init; }

    public required ServerDifficulty Difficulty { get; init; }

    public required string[] EnemyIds { get; init; }

    public required int RewardCredits { get; init; }

    public required string[] RewardLootIds { get; init; }

    public required string Id { get; init; }

    public required bool Hacked { get; init; }

    public required ServerEnvironment Environment { get; init; }
}

public sealed record RewardSave
{
    public required Guid BattleId { get; init; }

    public required string ServerId { get; init; }

    public required int Credits { get; init; }

    /// <summary>
    /// Not marked required, so a snapshot that omits it gets 0.
    /// </summary>
    public int StolenCredits { get; init; }

    public required string[] LootIds { get; init; }

    public required bool ChoicesGenerated { get; init; }

    public required RewardChoiceSave[] Choices { get; init; }
}

public sealed record RewardChoiceSave
{
    public required int Id { get; init; }

    public required string LootId { get; init; }

    public required OptionalRewardKind Kind { get; init; }

    public required string[] ProgramIds { get; init; }

    public required RewardDecision Decision { get; init; }

    public string? SelectedProgramId { get; init; }
}

public sealed record RunLoadResult(
    GameState? State,
    string? Diagnostic,
    bool Recovered = false)
{
    /// <summary>
    /// State?.Status is null when State is null, and null never equals Active, so a failed load
    /// gives false; a loaded run gives true only while its status is Active.
    /// </summary>
    public bool CanContinue => State?.Status == RunStatus.Active;
}

/// <summary>
/// Because it derives from IOException, handlers that catch IOException also catch failed save
/// writes.
/// </summary>
public sealed class RunSaveWriteException : System.IO.IOException
{
    public string TargetPath { get; }

    public string BackupPath { get; }

    public string TemporaryPath { get; }

    public string Stage { get; }

    public int Attempts { get; }

    public RunSaveWriteException(string message, string targetPath, string backupPath, string temporaryPath,
        string stage, int attempts, Exception? innerException)
        : base(message, innerException)
    {
        TargetPath = targetPath;
        BackupPath = backupPath;
        TemporaryPath = temporaryPath;
        Stage = stage;
        Attempts = attempts;
    }
}
