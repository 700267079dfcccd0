/*
 * Maps a server's kind, state, environment and difficulty to the resource paths, labels, accent
 * colors and segment counts the subnet view draws. Every member is static and reads only its
 * arguments.
 */
using Godot;
using CyberHacker.Game;
using CyberHacker.Data;
using CyberHacker.UI.Combat;

namespace CyberHacker.Subnet;

public static class ServerPresentation
{
    public const string LockedOverlay = "res://Assets/Images/Subnet/Overlays/locked.png";
    public const string ControlledOverlay = "res://Assets/Images/Subnet/Overlays/controlled.png";

    /// <summary>
    /// Stores and CodeSmiths have fixed backgrounds, and every other kind reuses the combat
    /// background for its environment. The relative path from BackgroundPath becomes a full
    /// resource path by prefixing the images root and appending .png.
    /// </summary>
    public static string InspectionArtwork(Server server)
    {
        return server.Definition.Kind switch
        {
            ServerKind.Store => "res://Assets/Images/Store/background.png",
            ServerKind.CodeSmith => "res://Assets/Images/codesmith/background.png",
            _ => CombatArtwork.BackgroundPath(server.Environment).Insert(0, "res://Assets/Images/") + ".png"
        };
    }

    public static string NodeArtwork(Server server)
    {
        // The mainframe shows its active image once it can be attacked or is already hacked, and
        // its locked image otherwise. Other kinds go by environment, with Corporate and any
        // unlisted environment both falling back to the corporate image.
        var asset = server.Definition.Kind switch
        {
            ServerKind.Store => "store",
            ServerKind.CodeSmith => "codesmith",
            ServerKind.Mainframe => server.IsAttackable || server.State == ServerState.Hacked ? "mainframe_active" : "mainframe_locked",
            _ => server.Environment switch
            {
                ServerEnvironment.Research => "research",
                ServerEnvironment.Industrial => "industrial",
                ServerEnvironment.Darknet => "darknet",
                _ => "corporate"
            }
        };
        return $"res://Assets/Images/Subnet/Nodes/{asset}.png";
    }

    /// <summary>
    /// Easy through VeryHard give 1 to 4 segments, and any other difficulty value gives 0.
    /// </summary>
    public static int SecuritySegments(ServerDifficulty difficulty) => difficulty switch
    {
        ServerDifficulty.Easy => 1,
        ServerDifficulty.Normal => 2,
        ServerDifficulty.Hard => 3,
        ServerDifficulty.VeryHard => 4,
        _ => 0
    };

    public static string EnvironmentLabel(ServerEnvironment environment) => environment switch
    {
        ServerEnvironment.Corporate => "CORPORATE NODE",
        ServerEnvironment.Industrial => "INDUSTRIAL NODE",
        ServerEnvironment.Research => "RESEARCH NODE",
        ServerEnvironment.Darknet => "DARKNET NODE",
        _ => "NETWORK NODE"
    };

    public static Color EnvironmentAccent(ServerEnvironment environment) => environment switch
    {
        ServerEnvironment.Corporate => new Color("7da6bc"),
        ServerEnvironment.Industrial => new Color("b59a71"),
        ServerEnvironment.Research => new Color("a798c4"),
        ServerEnvironment.Darknet => new Color("998695"),
        _ => new Color("75858b")
    };
}
