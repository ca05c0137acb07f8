namespace Calletec.Infrastructure.RunPod.Model;

using System.Text.Json;
using System.Text.Json.Serialization;

// Status of one job from GET /status/{jobId} or GET /stream/{jobId}. Timing fields are present only
// once reached (from creation to dispatch to start). When terminal, the handler's reply is carried in
// Output, whose shape conforms to the handler — the infrastructure layer never interprets it.
public sealed record RunPodJobStatus(
    string Id,
    [property: JsonPropertyName("status")] RunPodJobState State,
    int? DelayTime,
    int? ExecutionTime,
    JsonElement? Output,
    string? Error)
{
    // COMPLETED, FAILED, CANCELLED, or TIMED_OUT.
    public bool IsTerminal => State is RunPodJobState.Completed or RunPodJobState.Failed or RunPodJobState.Cancelled or RunPodJobState.TimedOut;

    // Time spent queued (creation to start), as a TimeSpan; null until the job starts.
    public TimeSpan? Queued => DelayTime is { } milliseconds ? TimeSpan.FromMilliseconds(milliseconds) : null;

    // Time spent running (start to terminal), as a TimeSpan; null until the job starts.
    public TimeSpan? Ran => ExecutionTime is { } milliseconds ? TimeSpan.FromMilliseconds(milliseconds) : null;
}
