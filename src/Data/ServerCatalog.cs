/*
 * Describes map nodes and builds them two ways. ServerCatalog.Load reads a JSON array of node
 * definitions through Godot's file API and rejects malformed nodes or a catalog without exactly
 * one Mainframe. SubnetGenerator.Create turns such templates into one subnet of a five-subnet run.
 * It gives each ordinary template a tier from a fixed table and enemies from a seeded encounter
 * generator, and gives the Mainframe the level's boss and companions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

namespace CyberHacker.Data;

public sealed class ServerDefinition
{
    public string Id { get; init; } = "";
    public string TemplateId { get; init; } = "";
    public string Name { get; init; } = "";
    public ServerKind Kind { get; init; }
    public ServerDifficulty Difficulty { get; init; }
    public string Description { get; init; } = "";
    public float X { get; init; }
    public float Y { get; init; }
    public ServerRewards Rewards { get; init; } = new();
    public IReadOnlyList<string> EnemyIds { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Alert gain is Easy 1, Normal 2, Hard 3 and VeryHard 4; any other value throws when read.
    /// </summary>
    public int AlertIncrease => Difficulty switch
    {
        ServerDifficulty.Easy => 1,
        ServerDifficulty.Normal => 2,
        ServerDifficulty.Hard => 3,
        ServerDifficulty.VeryHard => 4,
        _ => throw new InvalidOperationException("Unknown server difficulty.")
    };

    /// <summary>
    /// Only VeryHard needs a spaced label; other values use the enum name.
    /// </summary>
    public string DifficultyLabel => Difficulty == ServerDifficulty.VeryHard
        ? "Very Hard" : Difficulty.ToString();
}

public sealed class ServerRewards
{
    public int Credits { get; init; }
    public bool GenerateOptional { get; init; }
    public IReadOnlyList<string> LootIds { get; init; } = Array.Empty<string>();
}

public static class SubnetGenerator
{
    public const int TotalSubnets = 5;

    public static IReadOnlyList<ServerDefinition> Create(
        int subnet, IReadOnlyList<RunLevel> levels, IReadOnlyList<ServerDefinition> templates,
        Combat.BattleContent content, long runSeed = 0)
    {
        // Rejects the whole progression unless it has five levels numbered 1 to 5 in order and
        // five distinct bosses that exist and are of boss type. All companions must also exist,
        // and TierBoost and AdditionalEnemies must each be within 0 to 2.
        if (subnet < 1 || subnet > TotalSubnets || levels.Count != TotalSubnets
            || !levels.Select(l => l.Subnet).SequenceEqual(Enumerable.Range(1, TotalSubnets))
            || levels.Select(l => l.BossId).Distinct().Count() != TotalSubnets
            || levels.Any(l => !content.Adversaries.TryGetValue(l.BossId, out var a)
                || a.Type != AdversaryType.Boss
                || l.Companions.Any(id => !content.Adversaries.ContainsKey(id))
                || l.TierBoost is < 0 or > 2 || l.AdditionalEnemies is < 0 or > 2))
            throw new ArgumentException("Invalid five-subnet progression catalog.");
        var level = levels[subnet - 1];
        // Exactly ten ordinary templates are needed because each row of the tier table expands to
        // ten entries.
        if (templates.Count(t => t.Kind != ServerKind.Mainframe) != 10)
            throw new ArgumentException("Progression requires ten ordinary node templates.");
        var encounters = new EncounterGenerator(runSeed, subnet);
        // Each row is one subnet and gives how many ordinary nodes get tiers 1, 2, 3 and 4.
        int[][] allTiers =
        {
            new[]{4,5,1,0}, new[]{2,5,3,0}, new[]{0,4,5,1}, new[]{0,2,6,2}, new[]{0,0,6,4}
        };
        // Expands counts into tiers: for subnet 1, {4,5,1,0} becomes 1,1,1,1,2,2,2,2,2,3.
        var tiers = allTiers[subnet - 1].SelectMany((count, index) =>
            Enumerable.Repeat(index + 1, count)).ToArray();
        // Advanced inside the selector, so ordinary templates take tiers in template order; the
        // final ToArray runs the selector once per template.
        int ordinaryIndex = 0;
        return templates.Select(template =>
        {
            int tier = template.Kind == ServerKind.Mainframe ? 4 : tiers[ordinaryIndex++];
            // The Mainframe fights the boss followed by the companions. Ordinary nodes get a
            // generated encounter sized by tier and the level's extra-enemy count.
            var enemies = template.Kind == ServerKind.Mainframe
                ? new[] { level.BossId }.Concat(level.Companions).ToArray()
                : encounters.Create(
                    (ServerDifficulty)tier, level.AdditionalEnemies, content.Adversaries);
            if (template.Kind != ServerKind.Mainframe && enemies.Any(id =>
                    !content.Adversaries.TryGetValue(id, out var a) || a.Type == AdversaryType.Boss))
                throw new InvalidOperationException("Curated encounter references missing or boss content.");
            // Subnet 1 keeps template ids and later subnets prefix them, so relay in subnet 3
            // becomes s3-relay. Template rewards are kept when they list loot. Otherwise credits
            // come from the reward policy, and optional generation is set for the enum's default
            // kind and the Mainframe.
            return new ServerDefinition
            {
                Id = subnet == 1 ? template.Id : $"s{subnet}-{template.Id}",
                TemplateId = template.Id,
                Name = template.Name,
                Kind = template.Kind,
                Difficulty = template.Kind == ServerKind.Mainframe
                    ? ServerDifficulty.VeryHard : (ServerDifficulty)tier,
                Description = template.Kind == ServerKind.Mainframe
                    ? $"SUBNET {subnet} CONTROL CORE. Alert 10 required." : template.Description,
                X = template.X,
                Y = template.Y,
                Rewards = template.Rewards.LootIds.Count > 0 ? template.Rewards : new ServerRewards
                {
                    Credits = template.Kind == ServerKind.Mainframe
                        ? Combat.BreachRewardPolicy.MainframeCredits(subnet)
                        : Combat.BreachRewardPolicy.Credits((ServerDifficulty)tier),
                    GenerateOptional = template.Kind == default(ServerKind)
                        || template.Kind == ServerKind.Mainframe
                },
                EnemyIds = enemies
            };
        }).ToArray();
    }
}

public static class ServerCatalog
{
    public static IReadOnlyList<ServerDefinition> Load(string path)
    {
        // Throws when the file cannot be opened or deserialization yields null.
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read)
            ?? throw new InvalidOperationException($"Cannot open {path}: {FileAccess.GetOpenError()}");
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Enums must be written by name; integer values are rejected.
        options.Converters.Add(new JsonStringEnumConverter(null, false));
        var servers = JsonSerializer.Deserialize<ServerDefinition[]>(file.GetAsText(), options)
            ?? throw new InvalidOperationException("Server catalog is empty.");
        var ids = new HashSet<string>();
        int mainframes = 0;
        foreach (var server in servers)
        {
            // Each node needs a non-blank id that is unique under case-sensitive comparison and a
            // non-blank name. It also needs defined enums, non-null rewards with non-negative
            // credits, and finite coordinates within 0 to 1.
            if (string.IsNullOrWhiteSpace(server.Id) || !ids.Add(server.Id)
                || string.IsNullOrWhiteSpace(server.Name)
                || !Enum.IsDefined(server.Kind) || !Enum.IsDefined(server.Difficulty)
                || server.Rewards == null || server.Rewards.Credits < 0
                || !float.IsFinite(server.X) || !float.IsFinite(server.Y)
                || server.X is < 0 or > 1 || server.Y is < 0 or > 1)
                throw new InvalidOperationException($"Invalid server definition: {server.Id}");
            if (server.Kind == ServerKind.Mainframe) mainframes++;
        }
        if (mainframes != 1)
            throw new InvalidOperationException("A subnet must contain exactly one Mainframe.");
        return servers;
    }
}
