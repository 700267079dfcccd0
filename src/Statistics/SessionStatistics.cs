/*
 * Plain data types for session statistics. StatisticsState holds the installation's pending
 * session uploads and at most one tracked run, and the records carry one upload and its outcome.
 * The types hold no logic; fresh instances get defaults such as an empty pending list, the status
 * "active" and Version 1.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace CyberHacker.Statistics;

internal sealed class StatisticsState {
	public int Version { get; set; } = 1;
	public Guid InstallationId { get; set; }
	public DateTimeOffset NextUploadUtc { get; set; }
	public List<PendingSession> Pending { get; set; } = new();
	public TrackedRun? Run { get; set; }
}

internal sealed class TrackedRun {
	public Guid Id { get; set; }
	public long Seed { get; set; }
	public string Version { get; set; } = "";
	public DateTimeOffset Started { get; set; }
	public string Status { get; set; } = "active";
	public double ActiveSeconds { get; set; }
	public int Progress { get; set; }
	public int? Score { get; set; }
	public DateTimeOffset? Finished { get; set; }
	public string? EndReason { get; set; }
	public bool Rejected { get; set; }
}

	internal sealed class PendingSession {
	/// <summary>
	/// Starts as a null-forgiven placeholder, so a real report must be assigned before Session is
	/// read.
	/// </summary>
	public SessionReport Session { get; set; } = null!;
	public double CapturedActiveSeconds { get; set; }
	public List<RunReport> Runs { get; set; } = new();
	public long Revision { get; set; }
	public long AcknowledgedRevision { get; set; }
	public bool Registered { get; set; }
	public DateTimeOffset LastAccepted { get; set; }
	public DateTimeOffset NextAttempt { get; set; }
	public int Failures { get; set; }
}

internal readonly record struct RunObservation(long Seed, int Subnet, string Status, bool NewRun);

internal sealed record Upload(Guid SessionId, long Revision, SessionReport Session,
		RunReport[] Runs, int Generation);

	/// <summary>
	/// Pause and GlobalBackoff default to false, so callers set them only when a result needs them.
	/// </summary>
	internal sealed record UploadResult(bool Success, bool Retry, string? Code, TimeSpan RetryAfter,
			bool Changed, bool Pause = false, bool GlobalBackoff = false);
