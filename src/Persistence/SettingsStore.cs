using System;
using System.IO;
using System.Text.Json;

namespace CyberHacker.Persistence;

/// <summary>Player settings file; a missing or unreadable file gives the defaults.</summary>
public sealed class SettingsStore
{
	public bool Fullscreen { get; set; }
	/// <summary>
	/// 0 to 100. The default 50 is the -6 dB the SFX bus starts at.
	/// </summary>
	public int Volume { get; set; } = 50;
	public bool Muted { get; set; }
	/// <summary>
	/// Null until the player has answered the statistics prompt.
	/// </summary>
	public bool? ShareGameplayStatistics { get; set; }

	public static SettingsStore Load(string path)
	{
		try
		{
			SettingsStore? loaded = JsonSerializer.Deserialize<SettingsStore>(File.ReadAllText(path));
			return loaded ?? new();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
		{ return new(); }
	}

	/// <summary>
	/// Writing a temp file and moving it over the settings means an interrupted write cannot leave
	/// them half-written. Failures throw IOException or UnauthorizedAccessException.
	/// </summary>
	public void Save(string path)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
		string temp = path + ".tmp";
		File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
		File.Move(temp, path, true);
	}
}
