/*
 * Tests the RunPod control client against a fake handler that answers from a queue and records
 * each Authorization header. Reads are retried on transient statuses up to the policy's attempt
 * count, while refusals and creates are sent once. Without a key nothing is sent. The last test
 * checks the delay schedule directly.
 */
using System.Net;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.Tests;

/// <summary>
/// The retry policy as the control client uses it: reads are repeated while RunPod fails
/// transiently, writes are sent once, and refusals keep their category.
/// </summary>
public class RunPodRetryPolicyTests
{
    /// <summary>
    /// Three attempts with zero base delay and cap, so retries do not slow the tests.
    /// </summary>
    private static readonly RunPodRetryPolicy Quick = new(3, TimeSpan.Zero, TimeSpan.Zero);

    private static readonly Func<RunPodApiKey> Key = () => new RunPodApiKey("rpa_TESTKEY0000");

    [Fact]
    public async Task A_read_is_repeated_until_RunPod_answers()
    {
        // Two 503s then a success, so the read succeeds on its third and last allowed attempt.
        var answers = new Answers(
            Status(HttpStatusCode.ServiceUnavailable),
            Status(HttpStatusCode.ServiceUnavailable),
            Json("""{"gpus":[]}"""));
        using var client = new RunPodControlClient(answers.Client(), Key, Quick);

        var gpus = await client.ListGpuTypesAsync();

        Assert.Empty(gpus);
        Assert.Equal(3, answers.Sent.Count);
        // Every attempt carries the bearer header, not only the first.
        Assert.All(answers.Sent, sent => Assert.Equal("Bearer rpa_TESTKEY0000", sent));
    }

    [Fact]
    public async Task A_read_stops_after_the_last_attempt()
    {
        // Five failures are queued but only three are sent, so the two left over show the attempt
        // limit.
        var answers = new Answers(Enumerable.Range(0, 5).Select(_ => Status(HttpStatusCode.BadGateway)).ToArray());
        using var client = new RunPodControlClient(answers.Client(), Key, Quick);

        var failed = await Assert.ThrowsAsync<RunPodException>(() => client.ListGpuTypesAsync());

        Assert.Equal(RunPodFailure.ServiceError, failed.Failure);
        // The last failure stays marked transient; only the attempt count stopped the retries.
        Assert.True(failed.IsTransient);
        Assert.Equal(3, answers.Sent.Count);
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, RunPodFailure.KeyRejected)]
    [InlineData(HttpStatusCode.Forbidden, RunPodFailure.KeyNotPermitted)]
    [InlineData(HttpStatusCode.NotFound, RunPodFailure.NotFound)]
    public async Task A_refusal_is_not_repeated(HttpStatusCode status, RunPodFailure failure)
    {
        // A success is queued after the refusal, so any retry would have succeeded; a single send
        // proves none was made.
        var answers = new Answers(Status(status), Json("""{"gpus":[]}"""));
        using var client = new RunPodControlClient(answers.Client(), Key, Quick);

        var refused = await Assert.ThrowsAsync<RunPodException>(() => client.ListGpuTypesAsync());

        Assert.Equal(failure, refused.Failure);
        Assert.Single(answers.Sent);
    }

    [Fact]
    public async Task A_create_is_sent_once_even_when_RunPod_fails_transiently()
    {
        // A 503 followed by a success: a retry would have created the endpoint, so the single send
        // shows a write fails rather than risk creating it twice.
        var answers = new Answers(Status(HttpStatusCode.ServiceUnavailable), Json("""{"id":"e1"}"""));
        using var client = new RunPodControlClient(answers.Client(), Key, Quick);
        var create = new RunPodCreateEndpoint("calletec-training", RunPodEndpointType.Queue, new RunPodScaling(default));

        await Assert.ThrowsAsync<RunPodException>(() => client.CreateEndpointAsync(create));

        Assert.Single(answers.Sent);
    }

    [Fact]
    public async Task Without_a_key_nothing_is_sent()
    {
        var answers = new Answers(Json("""{"gpus":[]}"""));
        // The key is read through a delegate on each call, and a None key stops the client before
        // any request.
        using var client = new RunPodControlClient(answers.Client(), () => RunPodApiKey.None, Quick);

        var refused = await Assert.ThrowsAsync<RunPodException>(() => client.ListGpuTypesAsync());

        Assert.Equal(RunPodFailure.NoKey, refused.Failure);
        Assert.Empty(answers.Sent);
    }

    [Fact]
    public void Waits_double_and_honour_RunPods_retry_after_up_to_the_cap()
    {
        // Four attempts, a one-second base and a five-second cap.
        var policy = new RunPodRetryPolicy(4, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5));

        Assert.Equal(TimeSpan.FromSeconds(1), policy.DelayBefore(1));
        // The delay doubles per attempt: attempt 1 waits 1 s and attempt 3 waits 1 × 2 × 2 = 4 s.
        Assert.Equal(TimeSpan.FromSeconds(4), policy.DelayBefore(3));
        Assert.Equal(TimeSpan.FromSeconds(3), policy.DelayBefore(1, retryAfter: TimeSpan.FromSeconds(3)));
        // A retry-after is used as given, but one minute is capped to the five-second limit.
        Assert.Equal(TimeSpan.FromSeconds(5), policy.DelayBefore(1, retryAfter: TimeSpan.FromMinutes(1)));
    }

    private static HttpResponseMessage Status(HttpStatusCode status) => new(status);

    private static HttpResponseMessage Json(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };

    /// <summary>Answers requests in order, noting each one's authorization header.</summary>
    private sealed class Answers(params HttpResponseMessage[] responses) : HttpMessageHandler
    {
        /// <summary>
        /// Responses are dequeued in order, so a request beyond the queued ones throws from
        /// Dequeue.
        /// </summary>
        private readonly Queue<HttpResponseMessage> _responses = new(responses);

        public List<string> Sent { get; } = [];

        /// <summary>
        /// The base address ends in v2/, so the client's relative paths resolve under it.
        /// </summary>
        public HttpClient Client() => new(this) { BaseAddress = new Uri("http://runpod.test/v2/") };

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Records an empty string when no header was sent, keeping one entry per request.
            Sent.Add(request.Headers.Authorization?.ToString() ?? string.Empty);
            return Task.FromResult(_responses.Dequeue());
        }
    }
}
