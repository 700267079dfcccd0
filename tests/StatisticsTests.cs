/*
 * Drives StatisticsClient and LaunchReporter against a StatisticsServer that answers through the
 * HttpClient, then checks the reports it received and the state file the client writes at _path.
 * Uploads run in the background, so tests poll with WaitUntil before reading either. The server's
 * Next queue sets the answer to the next report, which lets tests cover retry, pause and expired
 * sessions. The last tests check release parsing and version comparison, and the beta expiry
 * boundary.
 */
using System.Net.Http;
using System.Text.Json;
using CyberHacker.Statistics;
using CyberHacker.Stubs;
using CyberHacker.Updates;
using Outcome = CyberHacker.Stubs.StatisticsServer.Outcome;

namespace CyberHacker.Tests;

// Statistics upload and launch report (on the stand-in server), beta update contract, beta expiry.
public class StatisticsTests
{
    /// <summary>
    /// Each test gets its own server and a fresh temporary folder, so the state file starts absent.
    /// </summary>
    private readonly StatisticsServer _server = new();
    private readonly string _path = System.IO.Path.Combine(System.IO.Directory.CreateTempSubdirectory().FullName, "game-statistics.json");

    // As GameStatistics._Ready makes it, with the stand-in server behind the HttpClient.
    private StatisticsClient Client(bool consent) => new(_path, "beta 0.1.0", "linux", consent, new HttpClient(_server));

    /// <summary>
    /// Returns null while the file cannot be read, such as before the first write, so polls keep
    /// waiting.
    /// </summary>
    private StatisticsState? Saved()
    {
        try { return JsonSerializer.Deserialize<StatisticsState>(System.IO.File.ReadAllText(_path), StatisticsJson.Options); }
        catch (System.IO.IOException) { return null; }
    }

    /// <summary>
    /// Polls up to 200 times, 25 ms apart, about five seconds, then asserts once more so a timeout
    /// fails the test.
    /// </summary>
    private static void WaitUntil(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) System.Threading.Thread.Sleep(25);
        Assert.True(done());
    }

    private JsonElement[] Sent(string kind) => _server.Reports().Where(r => r.Kind == kind).Select(r => r.Report).ToArray();

    [Fact]
    public async Task WithConsentASessionAndARunAreReportedAndTheStateFileRecordsThem()
    {
        var client = Client(true);
        // newRun starts run 42 at progress 1, and its report is awaited before the run is marked
        // won.
        client.Observe(42, 1, "active", newRun: true);
        WaitUntil(() => Sent("run").Length > 0);
        client.Observe(42, 2, "won");
        await client.CloseAsync();

        // Done when nothing is pending and the file records the run as won.
        WaitUntil(() => Saved() is { Pending.Count: 0, Run.Status: "won" });
        var saved = Saved()!;
        var session = Sent("session").Last();
        var run = Sent("run").Last();
        client.Stop();
        Assert.True(session.GetProperty("isClosed").GetBoolean());
        Assert.Equal(saved.InstallationId, session.GetProperty("installationId").GetGuid());
        Assert.Equal(saved.Run!.Id, run.GetProperty("runId").GetGuid());
        // A won run is reported with progress 2 and end reason "completed".
        Assert.Equal(("won", 2, "completed"), (run.GetProperty("status").GetString(), run.GetProperty("progressValue").GetInt32(), run.GetProperty("endReason").GetString()));
    }

    // The file keeps what a launch left unclosed; the next launch closes and sends it under the same installation.
    [Fact]
    public void TheNextLaunchClosesAndSendsTheSessionTheFileKept()
    {
        var client = Client(true);
        client.Observe(9, 3, "active", newRun: true);
        // The wait ends when the single pending entry has a revision above 1 and the server has
        // acknowledged that revision.
        WaitUntil(() => Saved() is { Pending: [{ Revision: > 1 } entry] } && entry.AcknowledgedRevision == entry.Revision);
        client.Stop();
        var first = Sent("session")[^1];
        int before = Sent("session").Length;

        // A second client on the same path acts as the next launch; it sends two more session
        // reports, closing the kept session and opening a new one.
        client = Client(true);
        WaitUntil(() => Sent("session").Length == before + 2 && Saved() is { Pending.Count: 1 });
        client.Stop();
        var sent = Sent("session");
        Assert.Contains(sent, s => s.GetProperty("sessionId").GetGuid() == first.GetProperty("sessionId").GetGuid() && s.GetProperty("isClosed").GetBoolean());
        Assert.All(sent, s => Assert.Equal(first.GetProperty("installationId").GetGuid(), s.GetProperty("installationId").GetGuid()));
        // The run seed survives into the next launch's file.
        Assert.Equal(9, Saved()!.Run!.Seed);
    }

    [Theory, InlineData(false), InlineData(true)]
    public async Task ConsentWithdrawnSendsNothingAndDropsTheInstallationId(bool atNextLaunch)
    {
        var client = Client(true);
        client.Observe(7, 1, "active", newRun: true);
        WaitUntil(() => Saved() is { Pending: [{ Revision: > 1 } entry] } && entry.AcknowledgedRevision == entry.Revision);
        int sent = _server.Reports().Length;
        // Consent is withdrawn either by relaunching without it or by SetEnabled(false) on the
        // running client.
        if (atNextLaunch) { client.Stop(); client = Client(false); }
        else client.SetEnabled(false);

        client.Observe(7, 2, "active");
        client.Tick(.25, true);
        client.Snapshot();
        await client.CloseAsync();
        client.Stop();
        // Withdrawal resets the installation id to Guid.Empty, and no report is sent after it.
        Assert.Equal(Guid.Empty, Saved()!.InstallationId);
        Assert.Equal(sent, _server.Reports().Length);
    }

    [Fact]
    public async Task ARetryAnswerIsHonoured()
    {
        // The server answers the first report with Retry.
        _server.Next.Enqueue(Outcome.Retry);
        var client = Client(true);
        WaitUntil(() => Saved() is { Pending: [{ Failures: 1 }] });
        client.Snapshot();
        await Task.Delay(300);
        client.Stop();

        var saved = Saved()!;
        var hour = DateTimeOffset.UtcNow.AddMinutes(59);
        // The retry is scheduled more than 59 minutes ahead, so Snapshot sends nothing more.
        Assert.True(saved.Pending[0].NextAttempt > hour && saved.NextUploadUtc > hour);
        Assert.Single(_server.Reports());
    }

    // A pause holds back every upload; an expired session gives way to a new one on the next active frame.
    [Theory, InlineData(Outcome.Pause, 1), InlineData(Outcome.SessionExpired, 2)]
    public async Task ARefusedSessionIsDroppedOrPausesUploads(Outcome answer, int sessions)
    {
        _server.Next.Enqueue(answer);
        var client = Client(true);
        WaitUntil(() => _server.Reports().Length == 1);
        await Task.Delay(100);
        client.Tick(.25, true);
        client.Snapshot();
        WaitUntil(() => Sent("session").Length >= sessions);
        await Task.Delay(300);
        client.Stop();

        var sent = Sent("session");
        Assert.Equal(sessions, sent.Length);
        // Every session report has a distinct session id: one report on Pause, two on
        // SessionExpired.
        Assert.Equal(sessions, sent.Select(s => s.GetProperty("sessionId").GetGuid()).Distinct().Count());
        // A paused session is kept to be sent later; an expired one gives way to the new one.
        Assert.Equal(sent[^1].GetProperty("sessionId").GetGuid(), Saved()!.Pending.Single().Session.SessionId);
    }

    [Fact]
    public async Task OneLaunchReportADay()
    {
        // Launches come first, 23 hours later on the same UTC day, a day later, and back at the
        // first time; only the first and the next-day launch report.
        var day = new DateTimeOffset(2026, 5, 1, 0, 30, 0, TimeSpan.Zero);
        foreach (var now in new[] { day, day.AddHours(23), day.AddDays(1), day })
            await new LaunchReporter(_path, "beta 0.1.0", "linux", new HttpClient(_server, false), () => now).TryReportAsync(true);

        Assert.Equal(new[] { "first_start", "daily_start" }, Sent("launch").Select(r => r.GetProperty("type").GetString()));
    }

    // BetaUpdateService.Fetch offers a release when it parses and its version is newer than the installed one.
    [Theory]
    [InlineData("{'version':'0.1.10','downloadUrl':'https://updates.example/b.zip','publishedAt':'2026-05-01T10:00:00Z','releaseNotes':'Fixes'}", true)]
    [InlineData("{'version':'0.1.9.0','downloadUrl':'https://updates.example/b.zip'}", false)]
    [InlineData("{'version':'0.2.0','downloadUrl':'http://updates.example/b.zip'}", false)]
    [InlineData("{'version':'0.2.0','downloadUrl':'https://updates.example.evil.test/b.zip'}", false)]
    [InlineData("{'version':'0.2.x','downloadUrl':'https://updates.example/b.zip'}", false)]
    [InlineData("{'version':'0.2.0'}", false)]
    [InlineData("{'version':'0.2.0','downloadUrl':'https://updates.example/b.zip','publishedAt':'soon'}", false)]
    [InlineData("[]", false)]
    public void ANewerTrustedWellFormedBetaIsOffered(string json, bool offered)
    {
        // Single quotes become double quotes so the inline data parses as JSON.
        using var document = JsonDocument.Parse(json.Replace('\'', '"'));
        var release = BetaReleaseContract.Parse(document.RootElement);
        Assert.Equal(offered, release != null && BetaReleaseContract.Compare(release.Version, "0.1.9") > 0);
    }

    [Theory]
    [InlineData("2026-11-29T23:59:59", false)]
    [InlineData("2026-11-30T00:00:00", true)]
    public void TheBetaExpiresOnNovember30_2026(string today, bool expired) =>
        Assert.Equal(expired, BetaLifetime.IsExpired(DateTime.Parse(today, System.Globalization.CultureInfo.InvariantCulture)));
}
