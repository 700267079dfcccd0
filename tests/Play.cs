using CyberHacker.Game;
using CyberHacker.Host;
using Godot;

// user:// is one static folder of the stand-in: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyberHacker.Tests;

// The game as the host starts it, on a fresh user:// folder.
static class Play
{
    public static SceneTree Start()
    {
        ProjectSettings.UserDataDir = System.IO.Directory.CreateTempSubdirectory().FullName;
        return Main.Start();
    }

    public static GameSession Session(SceneTree tree) => tree.Root.GetNode<GameSession>("/root/GameSession");
}
