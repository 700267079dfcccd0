/*
 * Immutable record pairing a RAM instance id with a destination; program id and trash selection
 * may be null.
 */
#nullable enable

using CyberHacker.Data;

namespace CyberHacker.Combat;

public sealed record ProgramExecutionCopy(
    int RamInstanceId,
    string? ProgramId,
    ProgramExecutionDestination Destination,
    ProgramCopySelection? TrashCopy);
