using Godot;

namespace CyberHacker;

/// <summary>The installed beta build.</summary>
public static class BetaBuild
{
	/// <summary>
	/// The installed version (application/config/version) as the beta shows it, e.g. "BETA 0.1.0",
	/// the same form the release notes give an offered version.
	/// </summary>
	public static string Version => "BETA " + ProjectSettings.GetSetting("application/config/version").AsString();

	public static void LogStartup() => GD.Print($"Cyberspace Hacker {Version}");
}
