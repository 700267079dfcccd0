// Stands in for the statistics server (https://stats.example/api/v1/stats/{session|run|launch}), which can't be had:
// it takes the reports StatisticsClient and LaunchReporter post and answers in the form they read (StatisticsClient
// .SendAsync: a status and an optional {"code","changed"} body). Handed to them as the handler of the HttpClient their
// constructors take, so nothing reaches the network.
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace CyberHacker.Stubs;

public sealed class StatisticsServer : HttpMessageHandler
{
    public enum Outcome { Accepted, Retry, Pause, SessionExpired }

    private readonly List<(string Kind, JsonElement Report)> _reports = new();
    private readonly Dictionary<string, string> _held = new();

    // Answers to give, one a request, before the plain Accepted.
    public Queue<Outcome> Next { get; } = new();

    // The delay a Retry answer asks for.
    public TimeSpan RetryAfter { get; set; } = TimeSpan.FromHours(1);

    // Every report posted, in order, whatever the answer: kind ("session", "run", "launch") and body.
    public (string Kind, JsonElement Report)[] Reports() { lock (_reports) return _reports.ToArray(); }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        string kind = request.RequestUri!.Segments[^1], body = await request.Content!.ReadAsStringAsync(token);
        var report = JsonDocument.Parse(body).RootElement.Clone();
        lock (_reports)
        {
            _reports.Add((kind, report));
            var outcome = Next.Count > 0 ? Next.Dequeue() : Outcome.Accepted;
            switch (outcome)
            {
                case Outcome.Retry:
                    var retry = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                    retry.Headers.RetryAfter = new RetryConditionHeaderValue(RetryAfter);
                    return retry;
                case Outcome.Pause: return new(HttpStatusCode.Gone);
                case Outcome.SessionExpired: return Answer(HttpStatusCode.Conflict, "session_expired", false);
            }
            if (kind == "launch") return new(HttpStatusCode.Accepted);
            // A session or run is held by its id; "changed" tells whether this report differs from the one held.
            string id = report.GetProperty(kind == "run" ? "runId" : "sessionId").GetString()!;
            bool changed = !_held.TryGetValue(id, out var held) || held != body;
            _held[id] = body;
            return Answer(HttpStatusCode.OK, "accepted", changed);
        }
    }

    private static HttpResponseMessage Answer(HttpStatusCode status, string code, bool changed) => new(status)
    {
        Content = new StringContent(JsonSerializer.Serialize(new { code, changed }), Encoding.UTF8, "application/json")
    };
}
