/*
 * Looks up a program by id and pairs it with its run level, checking temporary programs before
 * permanent definitions and reading levels from the saved level map.
 */
using System.Collections.Generic;

namespace CyberHacker.Data;

public sealed record EffectiveProgram(GameProgram Definition, int Level);

public sealed class EffectiveProgramResolver(
    IReadOnlyDictionary<string, GameProgram> definitions,
    IReadOnlyDictionary<string, int> levels,
    IReadOnlyDictionary<string, GameProgram> temporary = null)
{
    public EffectiveProgram Resolve(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // A temporary program tied to a defined source id borrows that source's saved level (1 if
        // none) and comes back under its own id, marked temporary.
        if (temporary != null && temporary.TryGetValue(id, out var temporaryProgram))
        {
            var source = temporaryProgram.RunLevelSourceId;
            if (source != null && definitions.TryGetValue(source, out var sourceDefinition))
            {
                var current = levels.TryGetValue(source, out var l) ? l : 1;
                var leveled = sourceDefinition.AtLevel(current) with { Id = id, IsTemporary = true, RunLevelSourceId = source };
                return new EffectiveProgram(leveled, leveled.Level);
            }
            return new EffectiveProgram(temporaryProgram, 1);
        }
        if (!definitions.TryGetValue(id, out var definition)) return null;
        var requested = levels.TryGetValue(id, out var saved) ? saved : 1;
        // A saved level for overclock is ignored here.
        if (id == "overclock") requested = 1;
        // Unless the program is scalable or has an upgrade at the requested level, the base
        // definition and its own Level are returned.
        var program = definition.IsScalable || definition.Upgrades.Exists(u => u.Level == requested)
            ? definition.AtLevel(requested)
            : definition;
        return new EffectiveProgram(program, program.Level);
    }
}
