/*
 * Immutable records describing a pending pick among revealed deck programs, and the deck and trash
 * state kept alongside it.
 */
using CyberHacker.Data;
using System;
using System.Collections.Generic;

namespace CyberHacker.Combat;

public sealed record DeckRevealOption(int Index, EffectiveProgram Program, bool Eligible, string Reason);
public sealed record PendingDeckReveal(Guid RequestId, int SourceInstanceId, string SourceId, int Turn, int? TargetId, IReadOnlyList<DeckRevealOption> Options);

/// <summary>
/// Holds the deck and trash as they were, next to the remaining deck and the consumed trash ids.
/// </summary>
internal sealed record DeckRevealPlan(PendingDeckReveal Selection, string[] OriginalDeck, TrashProgramCopy[] OriginalTrash, string[] RemainingDeck, Guid[] ConsumedTrash);
