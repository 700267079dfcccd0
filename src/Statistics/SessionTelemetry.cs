/*
 * Defines the per-run report record and shared helpers for statistics timestamps, minute counts
 * and JSON settings.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Text.Json;

namespace CyberHacker.Statistics;

public sealed record RunReport(Guid InstallationId, Guid SessionId, Guid RunId,
	string GameVersion, DateTimeOffset RunStartedUtc, string Status, int ProgressValue,
	int? Score, int PlaytimeMinutes, DateTimeOffset? RunFinishedUtc, string EndReason)
{ public string GameId => "cyberspace-hacker"; }

internal static class StatisticsJson {
	/// <summary>
	/// Drops sub-second ticks, so 10:15:42.730 becomes 10:15:42, and the result always has a zero
	/// offset.
	/// </summary>
	internal static DateTimeOffset Now() { DateTimeOffset date = DateTimeOffset.UtcNow; return new(date.Ticks - date.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero); }
	/// <summary>
	/// Floors to whole minutes and caps at Int32.MaxValue, so 119.9 seconds gives 1.
	/// </summary>
	internal static int Minutes(double seconds) => (int)Math.Min(Int32.MaxValue, Math.Floor(seconds / 60));
	internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
