/*
 * Sends at most one launch report per reporter, "first_start" the first time and "daily_start" on
 * the first report of a later UTC day. A small JSON marker file records what has been used. A lock
 * file guards the marker while it is read and rewritten. The marker is saved before the POST, so a
 * failed request still uses up that day. All errors are swallowed, and any problem with the file
 * means nothing is sent.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyberHacker.Statistics;

public sealed record LaunchReport(string Game, string Version, string Platform, string Type);
internal sealed class LaunchMarker
{
	/// <summary>
	/// The two are valid only together: consumed exactly when a day is set.
	/// </summary>
	public required bool FirstStartConsumed { get; init; }
	public required DateOnly? LastConsumedUtcDay { get; init; }
}
public sealed class LaunchReporter
{
	private readonly string _path, _version, _platform;
	private readonly HttpClient? _http;
	private readonly Func<DateTimeOffset> _utcNow;
	/// <summary>
	/// Becomes 1 on the first allowed call and never resets.
	/// </summary>
	private int _attempted;
	private readonly CancellationTokenSource _cancel = new();

	public LaunchReporter(
		string path,
		string version,
		string platform,
		HttpClient? http = null,
		Func<DateTimeOffset>? utcNow = null)
	{
		_path = path;
		_version = version;
		_platform = platform;
		_http = http;
		_utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
	}
	public Task TryReportAsync(bool allowed)
	{
		if (!allowed || Interlocked.Exchange(ref _attempted, 1) != 0) return Task.CompletedTask;
		return Task.Run(() => ReportOnceAsync(_cancel.Token));
	}
	public void Cancel()
	{
		// Before any attempt this does nothing, so a later TryReportAsync can still run.
		if (Volatile.Read(ref _attempted) != 0) _cancel.Cancel();
	}
	private async Task ReportOnceAsync(CancellationToken token)
	{
		try
		{
			var utcNow = _utcNow();
			var day = DateOnly.FromDateTime(utcNow.UtcDateTime);
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			string type;
			// FileShare.None makes a second opener fail, and the catch turns that into no report.
			using (new FileStream(_path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
			{
				var state = new LaunchMarker { FirstStartConsumed = false, LastConsumedUtcDay = null };
				if (File.Exists(_path))
				{
					if (new FileInfo(_path).Length > 4096)
						return;
					state = JsonSerializer.Deserialize<LaunchMarker>(await File.ReadAllTextAsync(_path, token).ConfigureAwait(false), StatisticsJson.Options);
					if (state == null || state.FirstStartConsumed != state.LastConsumedUtcDay.HasValue)
						return;
				}
				// A stored day equal to today, or later if the clock went back, sends nothing.
				if (state.LastConsumedUtcDay is { } old && old >= day)
					return;
				type = state.FirstStartConsumed ? "daily_start" : "first_start";
				var consumed = new LaunchMarker { FirstStartConsumed = true, LastConsumedUtcDay = day };
				// Writing to a temporary file, flushing it to disk, then replacing the marker
				// means the marker is never half-written.
				using (var stream = new FileStream(_path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous))
				{
					await JsonSerializer.SerializeAsync(stream, consumed, StatisticsJson.Options, token).ConfigureAwait(false);
					await stream.FlushAsync(token).ConfigureAwait(false);
					stream.Flush(true);
				}
				File.Move(_path + ".tmp", _path, true);
			}
			// Checked only after the marker is saved, so cancelling now still uses up the day.
			token.ThrowIfCancellationRequested();
			// The using disposes the client even when it was injected.
			using var http = _http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
			http.Timeout = TimeSpan.FromSeconds(5); http.MaxResponseContentBufferSize = 8192;
			var report = new LaunchReport("cyberspace-hacker", _version, _platform, type);
			using var content = new StringContent(JsonSerializer.Serialize(report, StatisticsJson.Options), Encoding.UTF8, "application/json");
			// The response is not inspected.
			using var response = await http.PostAsync("https://stats.example/api/v1/stats/launch", content, token).ConfigureAwait(false);
		}
		catch (Exception)
		{
		}
	}
}
