/*
 * Turns game data into text shown to the player. It holds fixed tooltip sentences about Loot
 * damage, Firewall reset and RAM draw, picks a display name for a server, and maps loot durations
 * and Program or Loot target values to labels. Everything is static and stateless, and any enum
 * value without a case of its own falls back to an "Unknown" label.
 */
using CyberHacker.Data;
using CyberHacker.Game;

namespace CyberHacker.UI;

public static class PlayerText
{
	public const string FixedLootDamage = "Fixed Loot damage ignores Strengthened, Weakened,\nVulnerable and Program hit bonuses.\nFirewall and Bypass still apply.";
	public const string FirewallReset = "Firewall resets to your starting Firewall at each player-turn start. It has no maximum.";
	public const string RamDraw = "Programs loaded each player turn. Additional draws can expand RAM beyond this count.";

	/// <summary>
	/// A Mainframe always shows "MAINFRAME". Any other server shows its IdentityName, unless that
	/// is null, empty or whitespace, in which case the definition's Name is shown.
	/// </summary>
	public static string ServerIdentity(Server server) => server.Definition.Kind == ServerKind.Mainframe ? "MAINFRAME" : (string.IsNullOrWhiteSpace(server.IdentityName) ? server.Definition.Name : server.IdentityName);

	public static string Duration(LootDuration duration) => duration switch
	{
		LootDuration.Always => "Installed / Permanent",
		LootDuration.Once => "Single use",
		LootDuration.OneBattle => "One battle",
		_ => "Unknown duration"
	};

	public static string Target(ProgramTargets target) => target switch
	{
		ProgramTargets.Single => "One enemy",
		ProgramTargets.SingleRandom => "Random enemy",
		ProgramTargets.All => "All enemies",
		ProgramTargets.Self => "Your system",
		ProgramTargets.None => "No target",
		ProgramTargets.RamProgram => "Another Program in RAM",
		ProgramTargets.TrashProgram => "Another Program in Trash",
		_ => "Unknown target"
	};

	public static string Target(LootTargets target) => target switch
	{
		LootTargets.Player => "Your system",
		LootTargets.SingleEnemy => "One enemy",
		LootTargets.AllEnemies => "All enemies",
		_ => "Unknown target"
	};
}
