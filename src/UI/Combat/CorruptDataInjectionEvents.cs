/*
 * Turns one ProgramsChanged battle event into per-pile counts of newly created temporary corrupt
 * programs, tagged with the enemy that caused them.
 */
using System;using System.Collections.Generic;using System.Linq;using CyberHacker.Combat;using CyberHacker.Data;
namespace CyberHacker.UI.Combat;
public sealed record CorruptInjectionBatch(int EnemyId, CorruptInjectionDestination Destination, int Quantity, GameProgram Program);
public static class CorruptInjectionEvents
{
    public static IReadOnlyList<CorruptInjectionBatch> Read(IReadOnlyList<BattleEvent> events, int index)
    {
        var result = new List<CorruptInjectionBatch>(); if (events[index] is not { Kind:BattleEventKind.ProgramsChanged,ProgramsBefore:{ } before,ProgramsAfter:{ } after }) return result;
        // Searches backward for the cause. An enemy action gives its id and an overcommit program
        // gives 0. If no cause is found, the result is empty.
        int? enemy = null; for (int n = index-1;n>=0;n--)
        {
            var e=events[n]; if (e.Kind==BattleEventKind.EnemyAction) { enemy=e.EnemyId; break; } if (e.Kind==BattleEventKind.ProgramExecuted && e.ContentId=="overcommit") { enemy=0; break; }
            // Stop the backward search at the last command that handled this notification.
            if (e.Kind is BattleEventKind.ProgramExecuted or BattleEventKind.LootUsed) break;
        } if (!enemy.HasValue) return result;
        // Arrivals are corrupt temporary programs whose ids were absent before. With none, every
        // delta is 0 and arrivals[0] is never read.
        var arrivals = after.Temporary.Where(p => p.IsTemporary && p.Effect==ProgramEffect.Corrupt && !before.Temporary.Any(old => old.Id == p.Id)).ToArray();
        foreach (var destination in new[]{CorruptInjectionDestination.Deck,CorruptInjectionDestination.Trash,CorruptInjectionDestination.Ram})
        {
            var old = destination switch{ CorruptInjectionDestination.Trash=>before.Trash, CorruptInjectionDestination.Deck=>before.Deck, _=>before.Ram };
            var current = destination switch{ CorruptInjectionDestination.Trash=>after.Trash, CorruptInjectionDestination.Deck=>after.Deck, _=>after.Ram };
            // Only increases in copies per id count. Two new copies of one arrival in the deck
            // give a Deck batch of 2.
            int delta = arrivals.Sum(p => Math.Max(0, current.Count(id=>id==p.Id) - old.Count(id=>id==p.Id)));
            if (delta > 0) result.Add(new(enemy.Value, destination, delta, arrivals[0]));
        } return result;
    }
}
