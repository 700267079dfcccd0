/*
 * Keeps play-session and run statistics in memory under one lock, flags them for writing to disk,
 * and uploads them from a background worker task. Public calls change the shared state and the
 * pending-session queue, mark a write as pending, and wake the worker through a one-permit
 * semaphore. Each pending session has a revision that goes up when its content changes.
 * UploadAsync sends a snapshot's session and then its runs, and records that snapshot's revision
 * as acknowledged. A generation counter goes up on every enable toggle, so an upload still in
 * flight sees that the state was reset and drops its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CyberHacker.Statistics;

/// <summary>
/// A value record, so `with` copies and `!=` compare field by field; QueueReports relies on this to
/// tell whether a session really changed.
/// </summary>
public sealed record SessionReport(Guid InstallationId, Guid SessionId, string GameVersion, string Platform,
    DateTimeOffset SessionStartedUtc, int ActiveMinutes, bool IsClosed)
{
    public string GameId => "cyberspace-hacker";
}

public sealed partial class StatisticsClient
{
    /// <summary>
    /// These bound the pending queue. Trim removes the oldest entries to stay within them, and
    /// Valid rejects loaded state that exceeds them.
    /// </summary>
    private const int MaxSessions = 32, MaxRuns = 128;
    private readonly object _gate = new();
    /// <summary>
    /// The maximum count of 1 folds repeated Wake calls into one outstanding signal.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly string _path, _version, _platform;
    private readonly HttpClient _http;
    private readonly Task _worker;
    private StatisticsState _state = new();
    private Guid _sessionId = Guid.Empty;
    /// <summary>
    /// _sessionSeconds is the current session's active time. _heartbeat queues reports every 300 s
    /// and _checkpoint marks a write every 30 s.
    /// </summary>
    private double _sessionSeconds, _heartbeat, _checkpoint;
    private bool _enabled, _loaded, _writePending, _stopping, _uploadsBlocked, _sessionRejected;
    /// <summary>
    /// Goes up on each real enable toggle, so uploads started under an earlier generation discard
    /// their results.
    /// </summary>
    private int _generation;
    private long _writeRevision;
    private CancellationTokenSource? _request;
    private RunObservation? _observation;
    private TaskCompletionSource<bool>? _flush;

    public StatisticsClient(string path, string version, string platform, bool enabled, HttpClient? http = null)
    {
        _path = path; _version = version; _platform = platform; _enabled = enabled;
        // The 10-second timeout is set on a client passed in by the caller as well as on one
        // created here.
        _http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        _http.Timeout = TimeSpan.FromSeconds(10);
        _worker = Task.Run(WorkAsync);
    }

    public void SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            if (_enabled == enabled) return;
            _request?.Cancel();
            // A toggle in either direction cancels the request in flight and discards all
            // collected state, including the installation id.
            _enabled = enabled; ++_generation; _uploadsBlocked = false; _sessionRejected = false; _state = new StatisticsState(); _sessionId = Guid.Empty; _observation = null; _sessionSeconds = _heartbeat = _checkpoint = 0;
            // If loading has not finished yet, no session is started here.
            if (enabled && _loaded) StartSession();
            MarkWrite();
        }
        Wake();
    }

    public void Observe(long seed, int subnet, string status, bool newRun = false)
    {
        lock (_gate)
        {
            if (!_enabled || _stopping) return;
            var observation = new RunObservation(seed, subnet, status, newRun);
            // Before loading, only the latest observation is kept, and each new call overwrites
            // the previous one.
            if (!_loaded) { _observation = observation; return; }
            ApplyObservation(observation);
        }
        Wake();
    }

    public void Abandon()
    {
        lock (_gate)
        {
            // Only a run that is still active can be abandoned.
            if (!_enabled || !_loaded || _state.Run?.Status != "active") return;
            FinishRun("abandoned", "player_quit"); QueueReports();
        }
        Wake();
    }

    public void Tick(double seconds, bool active)
    {
        lock (_gate)
        {
            if (!_enabled || !_loaded || _stopping || !active) return;
            if (Current() == null)
            {
                // After DropSession has refused a new session, ticks stay idle until SetEnabled
                // resets the flag.
                if (_sessionRejected) return;
                StartSession(); QueueReports();
            }
            // Caps each tick at a quarter second, so a 2-second hitch adds only 0.25 s of active
            // time.
            seconds = Math.Clamp(seconds, 0, .25);
            _sessionSeconds += seconds;
            var current = Current();
            if (current != null) current.CapturedActiveSeconds = _sessionSeconds;
            if (_state.Run?.Status == "active") _state.Run.ActiveSeconds += seconds;
            // For example, 1200 ticks of 0.25 s reach 300, which queues a heartbeat report and
            // resets the counter.
            if ((_heartbeat += seconds) >= 300) { _heartbeat = 0; QueueReports(); }
            if ((_checkpoint += seconds) >= 30) { _checkpoint = 0; MarkWrite(); }
        }
    }

    /// <summary>
    /// Wake runs even when the guard skips queuing.
    /// </summary>
    public void Snapshot() { lock (_gate) if (_enabled && _loaded && !_stopping) QueueReports(); Wake(); }

    public Task CloseAsync()
    {
        lock (_gate)
        {
            if (_enabled && _loaded && _sessionId != Guid.Empty)
            {
                QueueReports();
                var current = Current();
                // Closing bumps the revision, so the closed flag goes into the next upload. The
                // entry can only be removed after that revision is acknowledged.
                if (current != null && !current.Session.IsClosed) { current.Session = current.Session with { IsClosed = true }; ++current.Revision; }
                _request?.Cancel();
            }
            // Repeated calls return the same task. RunContinuationsAsynchronously keeps awaiting
            // code from running inline on the thread that completes it.
            MarkWrite(); _flush ??= new(TaskCreationOptions.RunContinuationsAsynchronously); Wake(); return _flush.Task;
        }
    }

    public void Stop() { lock (_gate) { _stopping = true; _request?.Cancel(); } Wake(); }

    private void StartSession()
    {
        // The installation id is created lazily, once per state.
        if (_state.InstallationId == Guid.Empty) _state.InstallationId = Guid.NewGuid();
        _sessionId = Guid.NewGuid(); _sessionSeconds = _heartbeat = _checkpoint = 0;
        _state.Pending.Add(new() { Session = new(_state.InstallationId, _sessionId, _version, _platform, StatisticsJson.Now(), 0, false), Revision = 1 });
        Trim(); MarkWrite();
    }

    private PendingSession? Current() => _state.Pending.FirstOrDefault(x => x.Session.SessionId == _sessionId);

    private void ApplyObservation(RunObservation observation)
    {
        TrackedRun? run = _state.Run;
        // A NewRun observation with a different seed ends the previous run, if it is still active,
        // as abandoned with reason "restart".
        if (run != null && run.Seed != observation.Seed && observation.NewRun && run.Status == "active")
        {
            FinishRun("abandoned", "restart"); QueueReports();
        }
        if (run == null || run.Seed != observation.Seed)
        {
            // A non-active observation for an unknown seed is ignored, so no run starts from a
            // finished status.
            if (observation.Status != "active") return;
            _state.Run = run = new TrackedRun { Seed = observation.Seed, Id = Guid.NewGuid(), Version = _version, Started = StatisticsJson.Now(), Progress = observation.Subnet };
            QueueReports();
        }
        bool changed = observation.Subnet > run.Progress;
        // Progress never goes down, so a stale lower subnet is ignored.
        run.Progress = Math.Max(run.Progress, observation.Subnet);
        if (run.Status == "active" && observation.Status is "won" or "lost")
        {
            FinishRun(observation.Status, observation.Status == "won" ? "completed" : "defeat"); changed = true;
        }
        // Also queues when the current session has no report for this run yet, for example after a
        // new session started in the middle of the run, unless the run was rejected.
        if (changed || !run.Rejected && Current()?.Runs.Any(x => x.RunId == run.Id) != true) QueueReports();
    }

    private void FinishRun(string status, string reason)
    {
        var run = _state.Run!; run.Status = status; run.EndReason = reason; run.Finished = StatisticsJson.Now();
    }

    private void QueueReports()
    {
        var entry = Current(); if (entry == null) return;
        // ActiveMinutes never decreases.
        var session = entry.Session with { ActiveMinutes = Math.Max(entry.Session.ActiveMinutes, StatisticsJson.Minutes(_sessionSeconds)) };
        bool sessionChanged = session != entry.Session; entry.Session = session;
        if (_state.Run is { Rejected: false } run)
        {
            var report = new RunReport(_state.InstallationId, _sessionId, run.Id, run.Version, run.Started, run.Status,
                run.Progress, null, StatisticsJson.Minutes(run.ActiveSeconds), run.Finished, run.EndReason);
            int index = entry.Runs.FindIndex(x => x.RunId == run.Id);
            // The report is added or replaced, and the revision goes up only when the report
            // actually differs.
            if (index < 0) { entry.Runs.Add(report); sessionChanged = true; } else if (entry.Runs[index] != report) { entry.Runs[index] = report; sessionChanged = true; }
        }
        if (sessionChanged) ++entry.Revision;
        Trim(); MarkWrite();
    }

    /// <summary>
    /// Whole sessions are dropped oldest first. Then the oldest run is removed from the earliest
    /// session that still has runs, until the total fits.
    /// </summary>
    private void Trim()
    {
        while (_state.Pending.Count > MaxSessions) _state.Pending.RemoveAt(0);
        while (_state.Pending.Sum(x => x.Runs.Count) > MaxRuns) _state.Pending.First(x => x.Runs.Count > 0).Runs.RemoveAt(0);
    }

    private void MarkWrite() { _writePending = true; ++_writeRevision; }
    private void Wake() { try { _wake.Release(); } catch (SemaphoreFullException) { } }

    /// <summary>
    /// Checks loaded state: version 1, matching installation and session ids, size limits, finite
    /// non-negative seconds, run progress between 1 and TotalSubnets, and one of four known
    /// statuses.
    /// </summary>
    private static bool Valid(StatisticsState state) =>
        state is { Version: 1 } && state.InstallationId != Guid.Empty && state.Pending != null && state.Pending.Count <= MaxSessions &&
        state.Pending.All(x => x is { Session: not null } && x.Session.InstallationId == state.InstallationId && x.Session.SessionId != Guid.Empty &&
            double.IsFinite(x.CapturedActiveSeconds) && x.CapturedActiveSeconds >= 0 && x.Runs != null && x.Runs.All(r => r is not null && r.InstallationId == state.InstallationId && r.SessionId == x.Session.SessionId)) &&
        state.Pending.Sum(x => x.Runs.Count) <= MaxRuns &&
        (state.Run is null || (state.Run.Id != Guid.Empty && double.IsFinite(state.Run.ActiveSeconds) && state.Run.ActiveSeconds >= 0 && state.Run.Progress is >= 1 and <= Data.SubnetGenerator.TotalSubnets && state.Run.Status is "active" or "won" or "lost" or "abandoned"));

    /// <summary>
    /// The session is sent first, and its runs only if the session succeeds. A retry or pause on a
    /// run stops the loop and leaves the failed result for the final step.
    /// </summary>
    private async Task UploadAsync(Upload upload)
    {
        var result = await SendAsync("session", upload.Session, upload.Generation).ConfigureAwait(false);
        bool changed = result.Changed;
        if (result.Success)
        {
            lock (_gate)
            {
                // Discards the result if a toggle reset the state while the request was running.
                if (_generation != upload.Generation || !_enabled) return;
                var entry = _state.Pending.FirstOrDefault(x => x.Session.SessionId == upload.SessionId);
                if (entry == null) return;
                entry.Registered = true;
                if (result.Changed) entry.LastAccepted = StatisticsJson.Now();
                else if (entry.LastAccepted == default) entry.LastAccepted = entry.Session.SessionStartedUtc;
                MarkWrite();
            }
            foreach (var run in upload.Runs)
            {
                result = await SendAsync("run", run, upload.Generation).ConfigureAwait(false);
                changed |= result.Changed;
                // A permanent rejection removes this run from every pending session and flags the
                // tracked run. Without the flag, QueueReports would add the run again.
                if (!result.Success && !result.Retry && !result.Pause)
                {
                    lock (_gate)
                    {
                        if (_generation != upload.Generation || !_enabled) return;
                        foreach (var item in _state.Pending) if (item.Runs.RemoveAll(x => x.RunId == run.RunId) > 0) ++item.Revision;
                        if (_state.Run?.Id == run.RunId) _state.Run.Rejected = true;
                        MarkWrite();
                    }
                    // Treated as success, so the remaining runs are still sent.
                    result = new(true, false, null, TimeSpan.Zero, false, false, false);
                }
                else if (!result.Success) break;
            }
        }
        lock (_gate)
        {
            if (_generation != upload.Generation || !_enabled) return;
            var entry = _state.Pending.FirstOrDefault(x => x.Session.SessionId == upload.SessionId);
            if (entry == null) return;
            if (changed) entry.LastAccepted = StatisticsJson.Now();
            if (result.Success)
            {
                entry.AcknowledgedRevision = Math.Max(entry.AcknowledgedRevision, upload.Revision); entry.Failures = 0; entry.NextAttempt = default;
                // The entry is removed only if nothing changed since the snapshot and the session
                // is closed. Otherwise newer revisions still need to be sent.
                if (entry.Revision == upload.Revision && entry.Session.IsClosed) _state.Pending.Remove(entry);
            }
            else if (result.Pause) _uploadsBlocked = true;
            else if (result.Retry)
            {
                entry.Failures = Math.Min(entry.Failures + 1, 10);
                // Backoff is 5·2^(failures−1) seconds plus 0–3 s of jitter, capped at 300 s. For
                // example, 1 failure gives 5 s, 3 failures give 20 s, and 7 failures give 320 s,
                // capped to 300 s.
                var wait = TimeSpan.FromSeconds(Math.Min(300, 5 * Math.Pow(2, entry.Failures - 1)) + Random.Shared.NextDouble() * 3);
                // A longer RetryAfter from the server replaces the computed wait.
                if (result.RetryAfter > wait) wait = result.RetryAfter; entry.NextAttempt = StatisticsJson.Now() + wait;
                if (result.GlobalBackoff) _state.NextUploadUtc = entry.NextAttempt;
            }
            else DropSession(entry, result.Code is "session_expired" or "session_too_old");
            MarkWrite();
        }
    }

    private void DropSession(PendingSession entry, bool allowNewSession)
    {
        _state.Pending.Remove(entry);
        if (entry.Session.SessionId == _sessionId)
        {
            _sessionId = Guid.Empty; _sessionRejected = !allowNewSession;
            // A finished run is marked rejected so it is not reported again under a new session.
            // An active run goes on and is attached to the next session.
            if (_state.Run is { Status: not "active" } run) run.Rejected = true;
        }
    }
}
