using System.Collections.Generic;

namespace CyberHacker.Combat;

/// <summary>
/// One decision of a reward review: a loot item, or one Program pick of a chip. Program offers
/// stay empty until the rewards are generated, and every choice starts Pending.
/// </summary>
public sealed class RewardChoice(int id, string lootId, OptionalRewardKind kind)
{
    public int Id { get; } = id;
    public string LootId { get; } = lootId;
    public OptionalRewardKind Kind { get; } = kind;
    public IReadOnlyList<string> ProgramIds { get; internal set; } = [];
    public RewardDecision Decision { get; internal set; } = RewardDecision.Pending;
    public string? SelectedProgramId { get; internal set; }
}
