/*
 * Defines immutable records that describe battle changes for display. A BattleEvent names its kind
 * and can pair before and after values for counts, firewall, a StatusView, resources and programs,
 * along with enemy action details, a copy outcome and a resolved attack amount. Every field but
 * Kind has a default, so each event sets only the values it concerns.
 */
using System;

namespace CyberHacker.Combat;

/// <summary>Deep UI-safe status row; never carries an engine EffectInstance.</summary>
public sealed record StatusView(Guid Id, string Type, int? EnemyId, PlayerOrServer Scope, int? SourceEnemyId = null,
    string? ProgramId = null, int? Turns = null, int? Damage = null, BattleEffectExpiry Expiry = BattleEffectExpiry.PhaseTicks,
    bool PendingPlayerTurn = false);

/// <summary>
/// Pairs a program id with a Payload flag; BattleEvent.DamageSource holds one of these and stays
/// null when an event sets none.
/// </summary>
public sealed record DamageAudioSource(string ProgramId, bool Payload);

/// <summary>Immutable UI handoff row. Never carries handlers or engine reference graphs.</summary>
public sealed record BattleEvent(BattleEventKind Kind,
    int? EnemyId = null, string? ContentId = null, int Before = 0, int After = 0, string? Detail = null,
    int? FirewallBefore = null, int? FirewallAfter = null, StatusView? StatusBefore = null,
    StatusView? StatusAfter = null, BattleEngine.EnemyActionType? ActionType = null,
    string? ActionDescription = null, ResourcesView? ResourcesBefore = null, ResourcesView? ResourcesAfter = null,
    ProgramsView? ProgramsBefore = null, ProgramsView? ProgramsAfter = null,
    ProgramCopyOutcome? CopyOutcome = null,
    int? ResolvedAttackAmount = null, DamageAudioSource? DamageSource = null);
