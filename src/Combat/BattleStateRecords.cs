using CyberHacker.Data;

namespace CyberHacker.Combat;

/// <summary>
/// A selected, played, or cloned program whose response remains unresolved.
/// </summary>
public sealed record PendingProgramSelection(
    Guid RequestId,
    ProgramCopySelection Source,
    string ProgramId,
    ProgramCopyZone Zone,
    ProgramEffect Effect
);

/// <summary>
/// A remote execution sequence paused until the player picks a target.
/// </summary>
public sealed record PendingRemoteExecution(
    Guid RequestId,
    string SourceId,
    int Remaining,
    int Turn,
    IReadOnlyList<string> DeckSnapshot
);

/// <summary>
/// A timed modification to a combatant's references, stats, or turn actions.
/// </summary>
public sealed class BattleEffect
{
    /// <summary>
    /// Assigned once per construction and get-only, so an object initializer cannot set it. Each
    /// new effect gets its own Id.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public BattleEffectType EffectType { get; init; }
    /// <summary>
    /// Defaults to one turn when not set. It is the only mutable member, so countdowns change it in
    /// place.
    /// </summary>
    public int TurnsRemaining { get; set; } = 1;
    public string? SourceProgramId { get; init; }
    public BattleEffectExpiry Expiry { get; init; }

    /// <summary>The adversary instance this effect applies to; null for players.</summary>
    public int? AdversaryInstanceId { get; init; }
}

/// <summary>
/// Damage-over-time attached to a combatant, lasting until its duration runs out.
/// </summary>
public sealed class DamageOverTimeEffect
{
    public Guid Id { get; } = Guid.NewGuid();
    public int Damage { get; init; }
    /// <summary>
    /// Unlike BattleEffect, there is no default here, so an unset duration starts at zero.
    /// </summary>
    public int TurnsRemaining { get; set; }
    /// <summary>
    /// Empty rather than null when no source is given, unlike BattleEffect.SourceProgramId.
    /// </summary>
    public string SourceProgramId { get; init; } = "";
    /// <summary>
    /// PatientZeroStatusId below is generated separately from Id whether or not this flag is set.
    /// </summary>
    public bool IsPatientZero { get; init; }

    /// <summary>
    /// A second identifier for the same effect, used for the Patient Zero status.
    /// </summary>
    public Guid PatientZeroStatusId { get; } = Guid.NewGuid();
}

/// <summary>A program's damage for one target, and whether it is shared.</summary>
public sealed record ProgramDamagePreview(
    int Damage,
    bool Shared
);

/// <summary>
/// Identifies a copyable program in RAM or in the trash.
/// </summary>
public sealed record ProgramCopySelection(
    Guid Scope,
    ProgramCopyZone Zone,
    int? RamInstanceId,
    Guid? TrashHandle
);

/// <summary>A player-visible display row paired with its exact selection.</summary>
public sealed record ProgramCopyOption(
    ProgramCopySelection Selection,
    EffectiveProgram Program
);

/// <summary>A successful copy paired with its destination, when one exists.</summary>
public sealed record ProgramCopyOutcome(
    string ProgramId,
    ProgramCopySelection Source,
    ProgramMoveDestination? Destination = null,
    int? NewRamInstanceId = null,
    bool Retained = false
);

/// <summary>
/// A lingering effect on a player or a server.
/// </summary>
public sealed class GlobalEffect
{
    public Guid Id { get; } = Guid.NewGuid();
    public GlobalEffectType EffectType { get; init; }
    public PlayerOrServer AppliesTo { get; init; }

    /// <summary>
    /// Internal, so code outside this assembly cannot read it. It is null when not set.
    /// </summary>
    internal Guid? OwnerId { get; init; }

    public int? SourceInstanceId { get; init; }
}
