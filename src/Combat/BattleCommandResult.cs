/*
 * Reports a battle command's outcome: acceptance, an optional error, produced events and optional
 * execution details.
 */
namespace CyberHacker.Combat;

public sealed record BattleCommandResult(
    bool Accepted,
    string? Error,
    IReadOnlyList<BattleEvent> Events)
{
    public ProgramExecutionCopy? ExecutionCopy { get; init; }
    public int? EffectiveProgramLevel { get; init; }
}
