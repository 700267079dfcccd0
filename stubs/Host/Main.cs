// Stands in for the Godot engine: its part of a start (Godot's Main), shared by the host and the tests.
using System.Reflection;
using Godot;

namespace CyberHacker.Host;

public static class Main
{
    public const int Frames = 60;

    // Creates project.godot's autoloads under /root in their listed order; each is ready as it is added.
    // A script res://.../X.cs is the class X, as Godot requires of C# scripts.
    public static SceneTree Start()
    {
        var tree = new SceneTree();
        foreach (var (key, value) in ProjectSettings.Entries.Where(e => e.Key.StartsWith("autoload/")))
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(value.Trim('"', '*'));
            var type = Assembly.GetExecutingAssembly().GetTypes().Single(t => t.Name == name && t.IsSubclassOf(typeof(Node)));
            var node = (Node)Activator.CreateInstance(type)!;
            node.Name = key["autoload/".Length..];
            tree.Root.AddChild(node);
        }
        return tree;
    }

    public static void Process(SceneTree tree, int frames)
    {
        for (int i = 0; i < frames && tree.ExitCode is null; i++) tree.Frame(1.0 / 60);
    }

    // Autoloads, some frames, then the main scene; the engine reports a scene that fails to load and ends.
    public static int Run()
    {
        var tree = Start();
        Process(tree, Frames);
        int exitCode = tree.ExitCode ?? 0;
        if (tree.ExitCode is null)
        {
            string scene = ProjectSettings.GetSetting("application/run/main_scene").AsString();
            if (GD.Load<PackedScene>(scene) is null)
            {
                GD.PushError($"Failed loading scene: {scene}.");
                exitCode = 1;
            }
        }
        tree.Root.Free();
        return exitCode;
    }
}
