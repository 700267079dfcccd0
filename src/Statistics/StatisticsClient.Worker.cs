using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyberHacker.Statistics;

public sealed partial class StatisticsClient
{
    /// <summary>
    /// Tick marks the state for writing and queues reports without waking the worker, so the worker
    /// also looks at least this often.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(5);

    /// <summary>The server's answer body; both members are optional.</summary>
    private sealed record Answer(string? Code, bool Changed);

    private async Task WorkAsync()
    {
        int generation;
        lock (_gate) generation = _generation;
        StatisticsState? loaded = null;
        try
        {
            if (File.Exists(_path))
                loaded = JsonSerializer.Deserialize<StatisticsState>(await File.ReadAllTextAsync(_path).ConfigureAwait(false), StatisticsJson.Options);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) { }
        lock (_gate)
        {
            // A missing or invalid file starts fresh. So does a toggle during the load, which has
            // already replaced the state.
            if (loaded != null && _generation == generation && Valid(loaded))
            {
                if (_enabled)
                {
                    _state = loaded;
                    // Sessions of earlier launches that never closed are closed with the active
                    // time captured before they stopped.
                    foreach (var entry in _state.Pending.Where(x => !x.Session.IsClosed))
                    {
                        entry.Session = entry.Session with { IsClosed = true, ActiveMinutes = Math.Max(entry.Session.ActiveMinutes, StatisticsJson.Minutes(entry.CapturedActiveSeconds)) };
                        ++entry.Revision;
                    }
                }
                // With statistics off, the saved data is dropped from the file.
                MarkWrite();
            }
            _loaded = true;
            if (_enabled && !_stopping) StartSession();
            if (_observation is { } observation) { _observation = null; ApplyObservation(observation); }
        }
        while (true)
        {
            string? json = null;
            long revision = 0;
            TaskCompletionSource<bool>? flush;
            lock (_gate)
            {
                if (_writePending) { json = JsonSerializer.Serialize(_state, StatisticsJson.Options); revision = _writeRevision; }
                flush = _flush; _flush = null;
            }
            if (json != null && Write(json))
                lock (_gate) if (_writeRevision == revision) _writePending = false;
            // A close completes once the state it marked is written (or the write has failed);
            // reports still unsent go out on a later launch.
            flush?.TrySetResult(true);
            Upload? upload = null;
            lock (_gate)
            {
                var now = StatisticsJson.Now();
                if (_enabled && !_uploadsBlocked && !_stopping && now >= _state.NextUploadUtc
                    && _state.Pending.FirstOrDefault(x => x.Revision > x.AcknowledgedRevision && x.NextAttempt <= now) is { } entry)
                {
                    upload = new(entry.Session.SessionId, entry.Revision, entry.Session, entry.Runs.ToArray(), _generation);
                    _request = new CancellationTokenSource();
                }
                else if (_stopping) return;
            }
            if (upload != null)
            {
                try { await UploadAsync(upload).ConfigureAwait(false); }
                finally
                {
                    CancellationTokenSource? request;
                    lock (_gate) { request = _request; _request = null; }
                    request?.Dispose();
                }
                continue;
            }
            await _wake.WaitAsync(Poll).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writing a temp file, flushing it to disk and moving it over the state leaves either the old
    /// or the new file after a crash. A failed write is tried again on the next pass.
    /// </summary>
    private bool Write(string json)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            using (var stream = new FileStream(_path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.UTF8.GetBytes(json));
                stream.Flush(true);
            }
            File.Move(_path + ".tmp", _path, true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Posts one report to the endpoint beside the launch report's. 2xx is accepted; 408, 429, 5xx,
    /// a network failure or a cancelled request is retried, after Retry-After when the server gives
    /// one, and 429 or 503 hold back every upload. 410 Gone pauses uploads; any other answer
    /// rejects the report with the body's code, such as "session_expired".
    /// </summary>
    private async Task<UploadResult> SendAsync(string kind, object payload, int generation)
    {
        CancellationToken token;
        lock (_gate)
        {
            // A voided generation's result is ignored by UploadAsync; Retry keeps it from counting as
            // a rejection.
            if (_generation != generation || !_enabled || _request == null) return new(false, true, null, TimeSpan.Zero, false);
            token = _request.Token;
        }
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(payload, payload.GetType(), StatisticsJson.Options), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync($"https://stats.example/api/v1/stats/{kind}", content, token).ConfigureAwait(false);
            Answer? answer = null;
            try { answer = JsonSerializer.Deserialize<Answer>(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false), StatisticsJson.Options); }
            catch (JsonException) { }
            int status = (int)response.StatusCode;
            if (status is >= 200 and < 300) return new(true, false, answer?.Code, TimeSpan.Zero, answer?.Changed == true);
            if (status is 408 or 429 or >= 500)
            {
                var retryAfter = response.Headers.RetryAfter is { } header
                    ? header.Delta ?? (header.Date is { } date ? date - DateTimeOffset.UtcNow : TimeSpan.Zero)
                    : TimeSpan.Zero;
                return new(false, true, answer?.Code, retryAfter, false, false, response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable);
            }
            return new(false, false, answer?.Code, TimeSpan.Zero, false, response.StatusCode == HttpStatusCode.Gone);
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException)
        {
            return new(false, true, null, TimeSpan.Zero, false);
        }
    }
}
