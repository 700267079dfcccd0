/*
 * Immutable record of an adversary's planned action and effect, both nullable; the other fields
 * default when omitted.
 */
#nullable enable

using CyberHacker.Data;

namespace CyberHacker.Combat;

public sealed record EnemyIntent(
    AdversaryActionType? Action,
    ActionEffectType? Effect,
    bool UntilNextAttack = false,
    int? Amount = null,
    string? SpawnName = null,
    string? Note = null,
    bool SuppressedByParalysis = false);
