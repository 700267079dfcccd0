/*
 * Supplies server display names and roles from string pools in an embedded JSON resource that is
 * loaded once, on first use of Default. Parse rejects unknown JSON members and invalid pools.
 * AssignMissing names unnamed servers deterministically from the seed, subnet and server id.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyberHacker.Combat;
using CyberHacker.Game;

namespace CyberHacker.Data;

public sealed class ServerIdentityCatalog
{
    public static ServerIdentityCatalog Default => Loaded.Value;
    static readonly Lazy<ServerIdentityCatalog> Loaded = new(() =>
    {
        using var stream = typeof(ServerIdentityCatalog).Assembly
            .GetManifestResourceStream("CyberHacker.ServerIdentities")
            ?? throw new InvalidDataException("Missing server identity content.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    });

    public Dictionary<string, string[]> Identities { get; init; } = new();
    public Dictionary<string, string[]> Roles { get; init; } = new();

    public ServerIdentityCatalog() { }
    public static ServerIdentityCatalog Parse(string json)
    {
        var c = JsonSerializer.Deserialize<ServerIdentityCatalog>(json,
            new JsonSerializerOptions {PropertyNameCaseInsensitive=true,
            UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow})
            ?? throw new InvalidDataException("Missing identity catalog.");
        Validate(c.Identities, new[]{"Corporate","Research","Industrial","Darknet","Store","CodeSmith"});
        Validate(c.Roles, new[]{"Generic","Corporate","Research","Industrial","Darknet"});
        return c;
    }
    static void Validate(Dictionary<string,string[]> pools, string[] keys)
    {
        // The count check plus the presence check require exactly these keys. Entries must be
        // non-blank, free of surrounding whitespace, at most 64 characters and unique ignoring
        // case.
        if (pools==null || pools.Count != keys.Length || keys.Any(k=>!pools.ContainsKey(k))
            || pools.Values.Any(p=>p==null || p.Length==0
            || p.Any(v=>string.IsNullOrWhiteSpace(v) || v.Trim()!=v || v.Length>64)
            || p.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=p.Length))
            throw new InvalidDataException("Invalid server identity pool.");
    }
    /// <summary>
    /// Store and CodeSmith have their own pools; other kinds use their environment name, and
    /// Unspecified falls back to Corporate.
    /// </summary>
    public string Pool(Server server) => server.Definition.Kind switch{ServerKind.Store=>"Store",
        ServerKind.CodeSmith=>"CodeSmith",_=>server.Environment==ServerEnvironment.Unspecified?"Corporate":server.Environment.ToString()};
    public void AssignMissing(IReadOnlyList<Server> servers, long seed, int subnet)
    {
        // Names already held are reserved, ignoring case, so new picks avoid them.
        var assigned = servers.Where(s=>!string.IsNullOrEmpty(s.IdentityName)).Select(s=>s.IdentityName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Ordinal id order fixes which server claims a contested name first.
        foreach (var server in servers.OrderBy(s=>s.Id, StringComparer.Ordinal))
        {
            if (!string.IsNullOrEmpty(server.IdentityName)) continue;
            if (server.Definition.Kind == ServerKind.Mainframe)
            {
                // The Mainframe name is not added to the reserved set.
                server.IdentityName="MAINFRAME";
                server.DisplayRole=$"Subnet {subnet:00} Control Core";
                continue;
            }
            var names=Identities[Pool(server)];
            // The start index is derived, so with 8 names and a derived value of 21 it is 5.
            int n=(int)(EncounterRandom.DeriveSeed(seed,subnet,"server-identity/name/"+server.Id)%(ulong)names.Length);
            // Probes forward with wraparound for the first unreserved name; if all are taken, n
            // keeps its start and a duplicate results.
            for (int i=0;i<names.Length;i++) if (!assigned.Contains(names[(n+i)%names.Length])){n=(n+i)%names.Length;break;}
            server.IdentityName=names[n]; assigned.Add(server.IdentityName);
            var kind=server.Definition.Kind;
            if (kind==ServerKind.Store||kind==ServerKind.CodeSmith)
                server.DisplayRole=server.Definition.Kind==ServerKind.Store?"Store":"Code Smith";
            else
            {
                // Environment roles come first and generic roles are appended. Roles are not
                // reserved, so servers can share one.
                var roles=server.Environment==ServerEnvironment.Unspecified ? Roles["Generic"] :
                    Roles[server.Environment.ToString()].Concat(Roles["Generic"]).ToArray();
                server.DisplayRole=roles[(int)(EncounterRandom.DeriveSeed(seed,subnet,"server-identity/role/"+server.Id)%(ulong)roles.Length)];
            }
        }
    }
}
