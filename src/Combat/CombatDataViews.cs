/*
 * Record snapshots of combat resources and program zones, with deck, RAM and trash held as string
 * lists.
 */
using CyberHacker.Data;

namespace CyberHacker.Combat;

public sealed record ResourcesView(int Power, int MaxPower, int HandSize, int SelfDamagePerTurn);

public sealed record ProgramsView(
    IReadOnlyList<string> Deck,
    IReadOnlyList<string> Ram,
    IReadOnlyList<string> Trash,
    IReadOnlyList<GameProgram> Temporary)
{
    /// <summary>
    /// Empty unless an object initializer sets it.
    /// </summary>
    public IReadOnlyList<RamProgram> Slots { get; init; } = Array.Empty<RamProgram>();
}
