/*
 * Keeps a set of hostile IDs the player has met, loaded once from an optional JSON file and saved
 * again when an ID is added. If the file fails to read or validate, the set starts empty, writes
 * stay off for this instance, and the error text goes into Diagnostic, so play carries on without
 * the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyberHacker.Persistence;

/// <summary>Small player-account file; corruption never blocks gameplay.</summary>
public sealed class PlayerProfileStore
{
	private sealed class Record
	{
		public int Version { get; set; } = 1;
		public HashSet<string> EncounteredHostileIds { get; set; } = new(StringComparer.Ordinal);
		/// <summary>
		/// Unknown JSON properties are captured here on load and written back on save, so fields
		/// this type does not declare survive a rewrite.
		/// </summary>
		[JsonExtensionData]
		public Dictionary<string, JsonElement>? Extra { get; set; }
	}
	private readonly string? _path;
	private Record _record = new();
	private bool _writable = true;
	public string Diagnostic { get; private set; } = "";
	public IReadOnlyCollection<string> EncounteredHostileIds => _record.EncounteredHostileIds.ToArray();
	public PlayerProfileStore(string? path = null)
	{
		_path = path;
		if (path is null || !File.Exists(path))
			return;
		try
		{
			Record? loaded = JsonSerializer.Deserialize<Record>(File.ReadAllText(path));
			if (loaded is null || loaded.Version != 1 || loaded.EncounteredHostileIds is null ||
					loaded.EncounteredHostileIds.Any(String.IsNullOrWhiteSpace))
				throw new InvalidDataException("Unsupported or invalid player profile.");
			_record = loaded;
		}
		catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
		{ _writable = false; Diagnostic = ex.Message; }
	}
	public void Encounter(string definitionId)
	{
		if (String.IsNullOrWhiteSpace(definitionId))
			throw new ArgumentException("Hostile ID required.");
		// A duplicate ID normally needs no write, but while Diagnostic still holds an earlier save
		// error the same call retries the save.
		if (!_record.EncounteredHostileIds.Add(definitionId) && Diagnostic.Length == 0) return;
		if (_path is null || !_writable) return;
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
			// The full text goes to a side file first and is then moved over the profile with
			// overwrite, so the profile is replaced by the move rather than rewritten in place.
			string temp = _path + ".tmp";
			File.WriteAllText(temp, JsonSerializer.Serialize(_record, new JsonSerializerOptions { WriteIndented = true }));
			File.Move(temp, _path, true);
			Diagnostic = "";
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diagnostic = ex.Message; }
	}
}
