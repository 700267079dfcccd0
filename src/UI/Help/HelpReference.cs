using System.Collections.Generic;
using System.Linq;
using CyberHacker.Combat;
using CyberHacker.Data;
using CyberHacker.Game;
using CyberHacker.UI.Combat;

namespace CyberHacker.UI.Help;

public static class HelpReference
{
    public static HelpTopic Build(
        HelpTopic topic, BattleContent content, GameState? run)
    {
        var sections = new List<HelpSection>();
        // Temporary programs are left out. When a run exists, its resolved definition replaces the
        // base one, falling back to the base when either lookup gives null. Sorting happens after
        // that swap, so the resolved names set the order.
        foreach (var p in content.Programs.Values.Where(p => !p.IsTemporary)
                 .Select(p => run?.ResolveProgram(p.Id, content)?.Definition ?? p)
                 .OrderBy(p => p.Name))
        {
            // The power label reads ALL whenever AllPowerMultiplier has a value, whatever
            // PowerCost holds.
            sections.Add(new(p.Name,
                [$"{p.Rarity} • Power {(p.AllPowerMultiplier.HasValue ? "ALL" : p.PowerCost.ToString())} • Target: {PlayerText.Target(p.Targets)}",
                    ProgramText.Summary(p, true), p.Description],
                Illustration: Artwork("Programs", p.Id)) { Program = p });
        }

        // The with-expression returns a copy, leaving the passed topic unchanged.
        return topic with { Sections = sections.ToArray() };
    }

    private static string OrNone(string value) => value.Length == 0 ? "None" : value;

    /// <summary>
    /// The artwork key joins category and id, so a program's image is looked up under "Programs/"
    /// plus its id.
    /// </summary>
    private static string Artwork(string category, string id) =>
        "res://Assets/Images/" + CombatArtwork.Mappings[$"{category}/{id}"] + ".png";
}
