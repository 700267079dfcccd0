/*
 * Builds seeded, repeatable enemy rosters for a server encounter and checks composition rules on
 * them. EncounterGenerator draws from hardcoded pools, or from the encounter pools on adversary
 * definitions when those are given and the subnet is 5 or lower. Each draw is a weighted pick
 * driven by EncounterRandom and a per-generator usage count that makes repeated enemies less
 * likely. EncounterRoles sorts enemies into combinable role flags and decides whether an id may
 * join a roster. Because the random state and usage counts persist, successive Create calls on one
 * generator give different but reproducible rosters for a given seed and subnet.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyberHacker.Data;

public static class EncounterRoles
{
    /// <summary>
    /// A listed pair may not share a roster on its subnet, in either order.
    /// </summary>
    private static readonly (int Subnet, string First, string Second)[] Incompatibilities =
    [(3, "soc", "securitybot")];

    private static readonly HashSet<string> Countermeasures = [
        "ratelimiter", "securitylogger", "networksegmentation", "encryptionalgorithm",
        "intrusiondetectionsystem", "behavioralai", "threatintel", "redteam", "zerotrust"];

    private static readonly HashSet<string> GroupSupport = ["zerotrust", "incidentresponse", "loadbalancer"];

    /// <summary>
    /// Roles are OR-ed flags, so one enemy can be, say, both healer and spawner; a null action list
    /// adds no action-based role.
    /// </summary>
    public static EncounterRole Classify(Adversary enemy) =>
        (Countermeasures.Contains(enemy.Id) ? EncounterRole.Countermeasure : EncounterRole.None) |
        (enemy.Actions?.Any(a => a.ActionType == AdversaryActionType.Heal) == true ? EncounterRole.Healer : EncounterRole.None) |
        (enemy.Taunt == true || enemy.Actions?.Any(a => a.Effect?.EffectType == ActionEffectType.Taunt) == true
            ? EncounterRole.Taunt
            : EncounterRole.None) |
        (enemy.Actions?.Any(a => a.Effect?.EffectType == ActionEffectType.Spawn) == true ||
         enemy.SpecialAbility?.SpawnEnemyId != null
            ? EncounterRole.Spawner
            : EncounterRole.None);

    public static bool CanAdd(
        IReadOnlyList<string> roster, string id, IReadOnlyDictionary<string, Adversary> definitions,
        int subnet, ServerDifficulty difficulty = ServerDifficulty.Normal)
    {
        // Rosters hold at most three ids, each once, and an unknown candidate is rejected; every
        // id already in the roster must be in definitions, since the role count below indexes it
        // directly.
        if (roster.Count >= 3 || roster.Contains(id) || !definitions.TryGetValue(id, out var candidate)) return false;
        if (Incompatibilities.Any(pair => pair.Subnet == subnet &&
            ((id == pair.First && roster.Contains(pair.Second)) || (id == pair.Second && roster.Contains(pair.First))))) return false;
        var candidateRole = Classify(candidate);
        // On subnet 5 at most one group-support enemy may appear.
        if (subnet == 5 && GroupSupport.Contains(id) && roster.Any(GroupSupport.Contains)) return false;
        EncounterRole[] roles = [EncounterRole.Healer, EncounterRole.Taunt,
            EncounterRole.Spawner, EncounterRole.Countermeasure];
        foreach (var role in roles)
        {
            // Countermeasure cap is 1 on subnet 4 (2 on VeryHard), 2 on subnet 5 and 3 elsewhere;
            // every other role is capped at 1. Example: on subnet 4 at Normal, a roster holding
            // ratelimiter rejects threatintel.
            var maximum = role == EncounterRole.Countermeasure
                ? subnet switch { 4 => difficulty == ServerDifficulty.VeryHard ? 2 : 1, 5 => 2, _ => 3 }
                : 1;
            if (candidateRole.HasFlag(role) && roster.Count(previous => Classify(definitions[previous]).HasFlag(role)) >= maximum)
                return false;
        }
        return true;
    }

    public static bool HasScheduledDamage(Adversary enemy) =>
        enemy.Actions?.Any(a => a.ActionType == AdversaryActionType.Attack && a.Damage > 0) == true;

    /// <summary>
    /// True when every strengthen-others enemy has another roster member with a damaging attack to
    /// boost; an empty roster, or one without such an enemy, passes.
    /// </summary>
    public static bool HasUsefulStrengthenSupport(
        IReadOnlyList<string> roster, IReadOnlyDictionary<string, Adversary> definitions) =>
        roster.All(id =>
        {
            var supports = definitions[id].Actions?.Any(a => a.Effect?.EffectType == ActionEffectType.StrengthenOthers) == true;
            return !supports || roster.Any(other => other != id && HasScheduledDamage(definitions[other]));
        });
}

public sealed class EncounterRandom
{
    private ulong _state;
    public EncounterRandom(long runSeed, int subnet) => _state = DeriveSeed(runSeed, subnet, "encounters");

    /// <summary>
    /// Hashes the purpose bytes, a zero separator, then runSeed's eight and subnet's four bytes,
    /// lowest byte first, so each purpose, seed and subnet gets its own stream.
    /// </summary>
    public static ulong DeriveSeed(long runSeed, int subnet, string purpose)
    {
        const ulong prime = 1099511628211UL;
        ulong hash = 14695981039346656037UL;
        void Add(byte value) =>
            hash = (hash ^ value) * prime;
        foreach (var value in System.Text.Encoding.UTF8.GetBytes(purpose)) Add(value);
        Add(0);
        for (var index = 0; index < sizeof(long); index++) Add((byte)((ulong)runSeed >> (index * 8)));
        for (var index = 0; index < sizeof(int); index++) Add((byte)((uint)subnet >> (index * 8)));
        return hash;
    }

    /// <summary>
    /// Returns a uniform value from 0 to maximum-1; the state advances on every draw, rejected ones
    /// included.
    /// </summary>
    public int Next(int maximum)
    {
        if (maximum <= 0) throw new ArgumentOutOfRangeException(nameof(maximum));
        // SplitMix64.
        ulong range = (ulong)maximum;
        // threshold is 2^64 mod range; discarding outputs below it leaves a multiple of range
        // values, so the modulo is unbiased. For range 3 it is 1, so only output 0 is redrawn.
        ulong threshold = (0UL - range) % range;
        while (true)
        {
            _state += 0x9e3779b97f4a7c15UL;
            var value = _state;
            value = (value ^ (value >> 30)) * 0xbf58476d1ce4e5b9UL;
            value = (value ^ (value >> 27)) * 0x94d049bb133111ebUL;
            value ^= value >> 31;
            if (value >= threshold) return (int)(value % range);
        }
    }
}

public sealed class EncounterGenerator
{
    /// <summary>
    /// Primary pools indexed by difficulty minus one.
    /// </summary>
    private static readonly string[][] Primaries =
    [
        ["blackice", "loginprompt", "captchasystem"],
        ["antivirus", "ips", "honeypot"],
        ["securitybot", "intrusiondetectionsystem", "encryptionalgorithm", "soc",
            "behavioralai", "networksegmentation", "incidentresponse", "threatintel"],
        ["redteam", "zerotrust"]
    ];
    private static readonly string[] EasyCompanions = ["watchdog", "portscanner", "blackice", "loginprompt"];
    private static readonly string[] Companions = ["watchdog", "portscanner", "blackice", "loginprompt", "captchasystem",
        "ice", "ratelimiter", "antivirus", "ips", "honeypot", "firewall", "loadbalancer", "acl", "securitylogger"];
    /// <summary>
    /// Support enemies; the hardcoded path allows at most one per roster.
    /// </summary>
    private static readonly HashSet<string> Support = new(StringComparer.Ordinal)
    {
        "ice", "ratelimiter", "antivirus", "firewall", "loadbalancer", "acl", "securitylogger",
        "networksegmentation", "incidentresponse"
    };
    private readonly EncounterRandom _random;
    private readonly int _subnet;
    /// <summary>
    /// Times each id has been picked by this generator, lowering its later weight.
    /// </summary>
    private readonly Dictionary<string, int> _usage = new(StringComparer.Ordinal);

    public EncounterGenerator(long runSeed, int subnet) { _random = new(runSeed, subnet); _subnet = subnet; }

    public string[] Create(
        ServerDifficulty difficulty, int additionalEnemies,
        IReadOnlyDictionary<string, Adversary> definitions = null)
    {
        // Difficulty must be 1 to 4 and additionalEnemies 0 to 2; either failure names the
        // difficulty parameter.
        if ((int)difficulty is < 1 or > 4 || additionalEnemies is < 0 or > 2)
            throw new ArgumentOutOfRangeException(nameof(difficulty));
        if (_subnet <= 5 && definitions != null) return CreateAuthored(difficulty, definitions);
        // Difficulty 3 on subnets 1 and 2 uses a smaller primary pool than Primaries holds for it.
        var primaryPool = (int)difficulty == 3 && _subnet <= 2
            ? new[] { "intrusiondetectionsystem", "encryptionalgorithm", "threatintel" }
            : Primaries[(int)difficulty - 1];
        List<string> result = [Pick(primaryPool)];
        // Roster size is 1 at difficulty 1, 2 at difficulty 2 (1 on subnet 1), 2 at difficulty 3
        // and 3 at difficulty 4.
        var count = (int)difficulty switch { 1 => 1, 2 => _subnet == 1 ? 1 : 2, 3 => 2, _ => 3 };
        while (result.Count < count)
        {
            // Companions exclude ids already chosen, a second support enemy and, when definitions
            // are given, ids CanAdd rejects at Normal difficulty; an empty pool ends the roster
            // short.
            var pool = ((int)difficulty == 1 || _subnet <= 2 ? EasyCompanions : Companions)
                .Where(id => !result.Contains(id) &&
                    (!result.Any(Support.Contains) || !Support.Contains(id)) &&
                    (definitions == null || EncounterRoles.CanAdd(result, id, definitions, _subnet)))
                .ToArray();
            if (pool.Length == 0) break;
            result.Add(Pick(pool));
        }
        // Subnet 1 difficulty 2 has one slot, so a lone antivirus primary gets a portscanner
        // beyond it.
        if (_subnet == 1 && (int)difficulty == 2 && result.Count == 1 && result[0] == "antivirus")
            result.Add("portscanner");
        return result.ToArray();
    }

    private string Pick(string[] candidates)
    {
        // Weight falls with use: 120 unused, 60 after one pick, 40 after two. Example: A unused
        // and B picked once give Next(180); tickets 0-119 pick A, 120-179 pick B.
        int Weight(string id) => Math.Max(1, 120 / (1 + _usage.GetValueOrDefault(id)));
        if (candidates.Length == 0) throw new InvalidOperationException("Empty curated encounter pool.");
        var ticket = _random.Next(candidates.Sum(Weight));
        foreach (var id in candidates)
        {
            ticket -= Weight(id);
            if (ticket < 0) { _usage[id] = _usage.GetValueOrDefault(id) + 1; return id; }
        }
        throw new InvalidOperationException("Invalid encounter selection.");
    }

    private string[] CreateAuthored(ServerDifficulty difficulty, IReadOnlyDictionary<string, Adversary> definitions)
    {
        // Sorting by id fixes pool order whatever the dictionary order, keeping seeded draws
        // repeatable; an enemy with several matching entries appears once per entry.
        var pool = definitions.Values.OrderBy(enemy => enemy.Id, StringComparer.Ordinal)
            .SelectMany(enemy => enemy.EncounterPools.Where(entry =>
                entry.Subnet == _subnet && (int)difficulty >= (int)entry.MinimumDifficulty &&
                (int)difficulty <= (int)entry.MaximumDifficulty && entry.Weight > 0).Select(entry => (enemy.Id, entry)))
            .ToArray();
        List<string> result = [];
        var count = (int)difficulty switch { 1 => 1, 2 => 2, 3 => 2, _ => 3 };
        while (result.Count < count)
        {
            // The first slot needs a primary entry; outside subnet 5 a candidate stays only if
            // some completion of the roster meets the strengthen-support rule.
            var candidates = pool.Where(candidate =>
                (result.Count > 0 || candidate.entry.Primary) &&
                EncounterRoles.CanAdd(result, candidate.Id, definitions, _subnet, difficulty) &&
                (_subnet == 5 || CanCompleteUsefulRoster(
                    result.Append(candidate.Id).ToArray(), count,
                    pool.Select(p => p.Id).ToArray(), definitions, difficulty)))
                .ToArray();
            // No candidate for the first slot throws; a later dead end returns a shorter roster.
            if (candidates.Length == 0) { if (result.Count > 0) break; throw new InvalidOperationException("Empty authored encounter pool."); }
            // Entry weight scales the base, e.g. weight 2 picked once gives 120*2/2 = 120, never
            // below 1.
            int Weight((string Id, EncounterPoolEntry Entry) candidate) =>
                Math.Max(1, 120 * candidate.Entry.Weight / (1 + _usage.GetValueOrDefault(candidate.Id)));
            var ticket = _random.Next(candidates.Sum(Weight));
            foreach (var candidate in candidates)
            {
                ticket -= Weight(candidate);
                if (ticket < 0) { result.Add(candidate.Id); _usage[candidate.Id] = _usage.GetValueOrDefault(candidate.Id) + 1; break; }
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Depth-first search that succeeds once the roster meets the strengthen-support rule, fails
    /// when full, and otherwise tries each distinct pool id CanAdd allows; depth is bounded by
    /// count.
    /// </summary>
    private bool CanCompleteUsefulRoster(
        string[] roster, int count, string[] pool, IReadOnlyDictionary<string, Adversary> definitions,
        ServerDifficulty difficulty)
    {
        if (EncounterRoles.HasUsefulStrengthenSupport(roster, definitions)) return true;
        if (roster.Length >= count) return false;
        return pool.Distinct().Any(id =>
            EncounterRoles.CanAdd(roster, id, definitions, _subnet, difficulty) &&
            CanCompleteUsefulRoster([.. roster, id], count, pool, definitions, difficulty));
    }
}
