/*
 * Immutable record of whether a program can be attempted, its base cost, and an optional reason.
 */
#nullable enable

namespace CyberHacker.Combat;

public sealed record ProgramAvailability(
    bool CanAttempt,
    bool RandomCost,
    int BaseCost,
    string? Reason = null);
