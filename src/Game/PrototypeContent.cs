/*
 * Loads the game's static data from Godot resource files into battle content, run levels and a
 * starting inventory. Each loader opens a file through Read, parses it into a JsonDocument that is
 * disposed on return, and deserializes part of it with one shared option set. SeedNewRun checks
 * the starter ids against the loaded content before adding any of them.
 */
using System.Text.Json;
using CyberHacker.Combat;
using CyberHacker.Data;
using Godot;

namespace CyberHacker.Game;

public static class PrototypeContent
{
    private static readonly JsonSerializerOptions Options = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // Case-insensitive matching lets a JSON key such as "health" fill Health; the converter
        // reads enums by name, and passing false rejects numeric enum values.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(null, false));
        return options;
    }

    private static JsonDocument Read(string path)
    {
        // A failed open yields null, which becomes an exception carrying Godot's open error
        // instead of a null dereference on the next line.
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read)
            ?? throw new InvalidOperationException($"Cannot open {path}: {FileAccess.GetOpenError()}");
        return JsonDocument.Parse(file.GetAsText());
    }

    public static BattleContent Load()
    {
        using var programs = Read("res://Data/Programs/programs.json");
        using var enemies = Read("res://Data/Enemies/adversaries.json");
        using var loot = Read("res://Data/Loot/lootitems.json");
        // Programs and loot sit under named root properties, while adversaries are the root array
        // itself.
        return new(
            JsonSerializer.Deserialize<GameProgram[]>(programs.RootElement.GetProperty("programs"), Options)!,
            JsonSerializer.Deserialize<Adversary[]>(enemies.RootElement, Options)!,
            JsonSerializer.Deserialize<LootItem[]>(loot.RootElement.GetProperty("lootItems"), Options)!);
    }

    public static RunLevel[] LoadRunLevels()
    {
        using var document = Read("res://Data/Progression/run_levels.json");
        return JsonSerializer.Deserialize<RunLevel[]>(document.RootElement, Options)
            ?? throw new InvalidOperationException("Missing run progression.");
    }

    public static void SeedNewRun(GameState run, BattleContent content)
    {
        using var document = Read("res://Data/prototype_run.json");
        // Uses the default serializer options, which are enough for plain string arrays;
        // GetProperty throws if either key is missing.
        string[] programIds = JsonSerializer.Deserialize<string[]>(document.RootElement.GetProperty("programIds"))!;
        string[] lootIds = JsonSerializer.Deserialize<string[]>(document.RootElement.GetProperty("lootIds"))!;

        // Validate the full initial inventory before any mutation, so a
        // malformed resource cannot leave a run partially populated.
        foreach (string id in programIds)
        {
            if (!content.Programs.ContainsKey(id)) throw new InvalidOperationException("Unknown starter program: " + id);
        }

        foreach (string id in lootIds)
        {
            if (!content.Loot.ContainsKey(id)) throw new InvalidOperationException("Unknown starter loot: " + id);
        }

        foreach (string id in programIds) run.AddOwnedProgram(id);
        foreach (string id in lootIds) run.AddOwnedLoot(id);
        run.InitializeLootLoadout(content);
    }
}
