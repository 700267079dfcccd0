using CyberHacker.Game;
using CyberHacker.Host;
using Godot;

namespace CyberHacker.Tests;

public class StartTests
{
    [Fact]
    public void AutoloadsComeUpFromProjectGodot()
    {
        var tree = Play.Start();
        // Processing Main.Frames frames lets the autoloads come up before the session node,
        // settings file and bus are checked.
        Main.Process(tree, Main.Frames);

        Assert.NotNull(tree.Root.GetNodeOrNull<GameSession>("/root/GameSession"));
        Assert.True(System.IO.File.Exists(ProjectSettings.GlobalizePath("user://settings.json")));
        Assert.True(AudioServer.GetBusIndex("SFX") >= 0);
    }
}
