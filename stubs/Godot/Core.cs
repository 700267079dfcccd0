// Stands in for the Godot engine (GodotSharp 4.4.1): objects, values, logging and the engine's queries.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Godot;

public class GodotObject : IDisposable
{
    public virtual void _Notification(int what) { }
    public void Dispose() { }
}

public class RefCounted : GodotObject { }
public class Resource : RefCounted { }
public class PackedScene : Resource { }

public enum Error : long { Ok = 0, FileNotFound = 7 }

public sealed class StringName
{
    private readonly string _name;
    private StringName(string name) => _name = name;
    public static implicit operator StringName(string from) => new(from);
    public override string ToString() => _name;
}

public sealed class NodePath
{
    private readonly string _path;
    private NodePath(string path) => _path = path;
    public static implicit operator NodePath(string from) => new(from);
    public override string ToString() => _path;
}

public readonly struct Variant
{
    private readonly object? _value;
    private Variant(object? value) => _value = value;
    internal static Variant From(object? value) => new(value);
    public static implicit operator Variant(bool from) => new(from);
    /// <summary>
    /// Only a stored bool true gives true; Godot also converts numbers, so 1 is true there but
    /// false here.
    /// </summary>
    public bool AsBool() => _value is true;
    /// <summary>
    /// A bool prints as "True" here, where Godot gives "true".
    /// </summary>
    public string AsString() => _value?.ToString() ?? "";
}

public static class GD
{
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

    // The stand-in reads no resource formats: a file that is there loads as an empty resource of the asked type.
    public static T Load<T>(string path) where T : class
    {
        if (System.IO.File.Exists(ProjectSettings.GlobalizePath(path))) return (T)Activator.CreateInstance(typeof(T))!;
        PushError($"Resource file not found: {path} (expected type: {typeof(T).Name})");
        return null!;
    }
}

public static class Mathf
{
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float DbToLinear(float db) => (float)Math.Exp(db * 0.11512925464970228420089957273422);
    public static float LinearToDb(float linear) => (float)(Math.Log(linear) * 8.6858896380650365530225783783321);
}

public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Counts from this class's first use, while Godot counts from engine start.
    /// </summary>
    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
}

public static class Engine
{
    public static bool IsEditorHint() => false;
}

public static class OS
{
    // Godot passes the arguments after "--" to the game as user arguments.
    private static string[] Args => Environment.GetCommandLineArgs()[1..];
    public static string[] GetCmdlineArgs() => Args.TakeWhile(a => a != "--").ToArray();
    public static string[] GetCmdlineUserArgs() => Args.SkipWhile(a => a != "--").Skip(1).ToArray();
    public static string GetName() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
}

// This runs without a display, as Godot does with --headless.
public static class DisplayServer
{
    public static string GetName() => "headless";
    /// <summary>
    /// Always a zero rect here, where Godot gives the screen's usable area.
    /// </summary>
    public static Rect2I ScreenGetUsableRect(int screen = -1) => default;
}
