/*
 * Immutable success flag with an optional error and an outcome that defaults to null.
 */
#nullable enable

namespace CyberHacker.Combat;

public sealed record ProgramCopyResult(
    bool Success,
    string? Error,
    ProgramCopyOutcome? Outcome = null);
