/*
 * Defines an immutable record holding a level number plus optional integer stats, each null unless
 * the caller supplies it.
 */
namespace CyberHacker.Data;

public sealed record ProgramUpgrade(
    int Level,
    int? Damage = null,
    int? ShieldAmount = null,
    int? PayloadDamage = null,
    int? KillPowerRefund = null,
    int? RevealCount = null,
    int? DamagePerTurn = null,
    int? Duration = null,
    int? FirewallBreakPowerRefund = null,
    int? AllPowerMultiplier = null,
    int? ExecutionCount = null);
