// Stands in for the Godot engine (GodotSharp 4.4.1): project.godot, res:// and user://.
namespace Godot;

public static class ProjectSettings
{
    // res:// is the folder holding project.godot, searched upward from the running program.
    internal static readonly string ProjectRoot = FindRoot(AppContext.BaseDirectory);

    // project.godot's values in file order, keyed "section/key" as Godot names them.
    internal static readonly List<KeyValuePair<string, string>> Entries = Read();

    // user:// is GODOT_USER_DIR if set, else Godot's folder for the project; a test may set its own.
    public static string UserDataDir { get; set; } = Environment.GetEnvironmentVariable("GODOT_USER_DIR")
        ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "godot", "app_userdata", (string)Value("application/config/name")!);

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return System.IO.Path.Combine(ProjectRoot, path[6..]);
        if (!path.StartsWith("user://")) return path;
        System.IO.Directory.CreateDirectory(UserDataDir);
        return System.IO.Path.Combine(UserDataDir, path[7..]);
    }

    public static Variant GetSetting(string name, Variant defaultValue = default) =>
        Entries.Any(e => e.Key == name) ? Variant.From(Value(name)) : defaultValue;

    private static object? Value(string name)
    {
        string text = Entries.Last(e => e.Key == name).Value;
        // Decodes only quoted strings, bools and whole numbers; floats, arrays and constructor
        // forms come back as raw text, where Godot parses them into values.
        if (text.StartsWith('"')) return text.Trim('"');
        if (bool.TryParse(text, out bool flag)) return flag;
        if (long.TryParse(text, out long number)) return number;
        return text;
    }

    private static string FindRoot(string folder) =>
        System.IO.File.Exists(System.IO.Path.Combine(folder, "project.godot")) ? folder
        : FindRoot(System.IO.Path.GetDirectoryName(System.IO.Path.TrimEndingDirectorySeparator(folder))
            ?? throw new InvalidOperationException("No project.godot above " + AppContext.BaseDirectory));

    private static List<KeyValuePair<string, string>> Read()
    {
        var entries = new List<KeyValuePair<string, string>>();
        string section = "";
        foreach (string raw in System.IO.File.ReadLines(System.IO.Path.Combine(ProjectRoot, "project.godot")))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            if (line.StartsWith('[')) { section = line.Trim('[', ']') + "/"; continue; }
            int equals = line.IndexOf('=');
            entries.Add(new(section + line[..equals], line[(equals + 1)..]));
        }
        return entries;
    }
}

public class FileAccess : RefCounted
{
    public enum ModeFlags : long { Read = 1 }

    private static Error _openError;
    private readonly string _text;
    private FileAccess(string text) => _text = text;

    public static FileAccess Open(string path, ModeFlags flags)
    {
        string file = ProjectSettings.GlobalizePath(path);
        _openError = System.IO.File.Exists(file) ? Error.Ok : Error.FileNotFound;
        return _openError == Error.Ok ? new FileAccess(System.IO.File.ReadAllText(file)) : null!;
    }

    public static Error GetOpenError() => _openError;
    public static string GetFileAsString(string path) => Open(path, ModeFlags.Read)?.GetAsText() ?? "";
    /// <summary>
    /// skipCr is ignored here; in Godot, true drops carriage returns from the text.
    /// </summary>
    public string GetAsText(bool skipCr = false) => _text;
}
