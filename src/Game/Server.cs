/*
 * Pairs a fixed ServerDefinition with the state that a run changes: its environment, its progress
 * state and its display names. Only State carries JsonInclude. A server can be attacked while it
 * is Available, and it offers services only once it is Hacked and its kind is Store or CodeSmith.
 */
using System.Text.Json.Serialization;
using CyberHacker.Data;

namespace CyberHacker.Game;

public sealed class Server
{
    public Server(ServerDefinition definition, ServerEnvironment environment = ServerEnvironment.Unspecified)
    {
        Definition = definition;
        Environment = environment;
    }

    public ServerDefinition Definition { get; }
    public ServerEnvironment Environment { get; internal set; }
    public string Id => Definition.Id;
    [JsonInclude] public ServerState State { get; internal set; }
    public bool IsAttackable => State == ServerState.Available;
    public bool IsServiceUsable => State == ServerState.Hacked
        && Definition.Kind is ServerKind.Store or ServerKind.CodeSmith;
    public string IdentityName { get; internal set; } = "";
    public string DisplayRole { get; internal set; } = "";
}
