/*
 * Gives each server a fractional map position and scales it by the control's current size on every
 * lookup. Mainframe, Store and CodeSmith keep fixed spots. Other servers fill combat slots in
 * ordinal Id order, so the order of the input list does not change the layout.
 */
using System.Collections.Generic;
using System.Linq;
using CyberHacker.Data;
using Godot;

namespace CyberHacker.Subnet;

public partial class NetworkMap : Control
{
    private readonly Dictionary<string, Vector2> _positions = [];
    /// <summary>
    /// There are eight slots, so Configure can place at most eight servers outside the three fixed
    /// kinds.
    /// </summary>
    private static readonly Vector2[] CombatSlots = [new(0.14f,0.14f),new(0.23f,0.39f),new(0.87f,0.18f),new(0.77f,0.43f),new(0.11f,0.64f),new(0.90f,0.68f),new(0.24f,0.88f),new(0.70f,0.82f)];

    public void Configure(IReadOnlyList<ServerDefinition> servers)
    {
        _positions.Clear();
        var slot = 0;
        foreach (var server in servers.OrderBy(s => s.Id, System.StringComparer.Ordinal))
            _positions[server.Id] = server.Kind switch
            {
                ServerKind.Mainframe => new Vector2(.48f,.17f),
                ServerKind.Store      => new Vector2(.52f,.51f),
                ServerKind.CodeSmith  => new Vector2(.49f,.86f),
                _                       => CombatSlots[slot++]
            };
    }

    public Vector2 GetPosition(ServerDefinition server) => _positions[server.Id] * Size;
}
