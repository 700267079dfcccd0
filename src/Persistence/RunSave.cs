/*
 * Immutable records describing everything needed to resume a run, meant for System.Text.Json.
 * RunSave wraps one RunSnapshot with a version, save time and run status. The snapshot holds the
 * seed, progress, resources, inventory, servers, shop state and pending rewards.
 */
using System;
using System.Collections.Generic;
using CyberHacker.Data;
using CyberHacker.Game;

namespace CyberHacker.Persistence
{
    /// <summary>Complete Godot-free resume snapshot independent of definition-library identity.</summary>
    public sealed record RunSave
    {
        public required int Version { get; init; }
        public required DateTimeOffset SavedAt { get; init; }
        public required RunStatus RunStatus { get; init; }
        public required RunSnapshot RunState { get; init; }
    }

    public sealed record RunSnapshot
    {
        public required long RunSeed { get; init; }
        public required int CompletedSubnets { get; init; }
        public required bool TransitionPending { get; init; }
        /// <summary>
        /// Like the other nullable members, this may be absent from the saved data and then comes
        /// back as null.
        /// </summary>
        public int? TransitionIntegrityBefore { get; init; }
        public string? DefeatServerId { get; init; }
        public required RunStatistics Statistics { get; init; }
        public required int Integrity { get; init; }
        public required long BaseMaxIntegrity { get; init; }
        public required int Credits { get; init; }
        public required int Alert { get; init; }
        public required int CurrentSubnet { get; init; }
        public required string[] Programs { get; init; }
        /// <summary>
        /// The initializer supplies an empty dictionary only for code-built snapshots. Because of
        /// this attribute, deserializing JSON that lacks the property fails instead of silently
        /// producing an empty map.
        /// </summary>
        [System.Text.Json.Serialization.JsonRequired]
        public Dictionary<string, int> ProgramUpgradeLevels { get; init; } = new();
        public required LootCopySave[] Loot { get; init; }
        public string[]? LootLoadout { get; init; }
        public string[]? DiscoveredLootIds { get; init; }
        public required ServerSave[] Servers { get; init; }
        public required bool StoreGenerated { get; init; }
        public required string[] StoreOffers { get; init; }
        /// <summary>
        /// Nullable, unlike the required StoreOffers it sits beside, so a snapshot may omit it.
        /// </summary>
        public int[]? StoreOfferSlots { get; init; }
        public required bool CodeSmithGenerated { get; init; }
        public required string[] CodeSmithOffers { get; init; }
        /// <summary>
        /// Kept separate from CodeSmithOffers and may be null when not present.
        /// </summary>
        public Rarity[]? CodeSmithSlotRarities { get; init; }
        public int[]? CodeSmithOfferSlots { get; init; }
        public string? NewlyUnlockedServiceId { get; init; }
        public RewardSave? PendingRewards { get; init; }
    }
}
