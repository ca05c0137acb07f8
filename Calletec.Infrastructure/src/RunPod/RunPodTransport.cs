/*
 * The one way a RunPod client talks HTTP. Each request reads the key when it is sent and carries
 * it as a bearer token; a call with no key is refused before anything is sent. A refusal is read
 * into a RunPodException: the status gives the failure category, RunPod's error body gives the
 * detail, a Retry-After header gives the wait, and the message is stamped with the call. Reads
 * (GetAsync) go through the retry policy; SendOnceAsync never repeats, since a second create or
 * submit would be a second billed thing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Calletec.Infrastructure.RunPod;

/// <summary>Sends RunPod requests with the key attached and reads refusals into <see cref="RunPodException"/>.</summary>
public sealed class RunPodTransport
{
    private readonly HttpClient _client;
    private readonly Func<RunPodApiKey> _key;
    private readonly RunPodRetryPolicy _retry;

    public RunPodTransport(HttpClient client, Func<RunPodApiKey> key, RunPodRetryPolicy? retry = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(key);
        _client = client;
        _key = key;
        _retry = retry ?? RunPodRetryPolicy.Default;
    }

    /// <summary>A read, repeated under the retry policy while it fails transiently.</summary>
    public async Task<string> GetAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await SendAsync(HttpMethod.Get, path, null, synchronous: false, cancellationToken).ConfigureAwait(false);
            }
            catch (RunPodException failure) when (_retry.ShouldRetry(failure, attempt))
            {
                await Task.Delay(_retry.DelayBefore(attempt, failure.RetryAfter), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>One request, never repeated. <paramref name="synchronous"/> marks a call held open while a job runs.</summary>
    public Task<string> SendOnceAsync(
        HttpMethod method, string path, string? body, bool synchronous, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(method);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return SendAsync(method, path, body, synchronous, cancellationToken);
    }

    private async Task<string> SendAsync(
        HttpMethod method, string path, string? json, bool synchronous, CancellationToken cancellationToken)
    {
        var key = _key();
        var url = _client.BaseAddress is { } root ? new Uri(root, path) : new Uri(path, UriKind.RelativeOrAbsolute);
        var call = new RunPodCall(method.Method, url.IsAbsoluteUri ? url.AbsoluteUri : url.OriginalString);
        if (!key.HasValue)
        {
            throw new RunPodException(RunPodFailure.NoKey, new RunPodFault(RunPodFailure.NoKey, Call: call)
                .Stamp("No RunPod API key is stored, so nothing was sent to RunPod."), call: call);
        }

        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key.Reveal());
        if (json is not null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        }

        HttpResponseMessage response;
        try
        {
            response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException unreachable)
        {
            throw Refusal(RunPodFailure.Unreachable, null, unreachable.Message, null, call, unreachable);
        }
        catch (TaskCanceledException timedOut) when (!cancellationToken.IsCancellationRequested)
        {
            // The client's own timeout, not the caller's cancellation.
            throw Refusal(synchronous ? RunPodFailure.WorkerTimeout : RunPodFailure.Unreachable,
                null, "The request timed out.", null, call, timedOut);
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return body;
            }

            var status = (int)response.StatusCode;
            throw Refusal(FailureFor(response.StatusCode, synchronous), status, DetailOf(body), RetryAfterOf(response), call, null);
        }
    }

    /// <summary>The failure category an HTTP status stands for.</summary>
    internal static RunPodFailure FailureFor(HttpStatusCode status, bool synchronous) => (int)status switch
    {
        401 => RunPodFailure.KeyRejected,
        403 => RunPodFailure.KeyNotPermitted,
        404 => RunPodFailure.NotFound,
        408 or 504 when synchronous => RunPodFailure.WorkerTimeout,
        409 => RunPodFailure.Conflict,
        410 => RunPodFailure.AffinityWorkerGone,
        413 => RunPodFailure.PayloadTooLarge,
        429 => RunPodFailure.RateLimited,
        400 or 422 => RunPodFailure.BadRequest,
        >= 500 => RunPodFailure.ServiceError,
        _ => RunPodFailure.Unexpected,
    };

    private static RunPodException Refusal(
        RunPodFailure failure, int? status, string? detail, TimeSpan? retryAfter, RunPodCall call, Exception? inner)
    {
        var fault = new RunPodFault(failure, status, detail, call);
        var sentence = detail is { Length: > 0 }
            ? $"RunPod refused the call: {detail.TrimEnd('.')}."
            : new RunPodException(failure, string.Empty).Describe();
        return new RunPodException(failure, fault.Stamp(sentence), status, detail, retryAfter, call, inner);
    }

    /// <summary>RunPod's error body's detail or title, else the body itself when short, else null.</summary>
    private static string? DetailOf(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var name in new[] { "detail", "error", "message", "title" })
                {
                    if (document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                        return value.GetString();
                }
            }
        }
        catch (JsonException)
        {
        }

        var trimmed = body.Trim();
        return trimmed.Length <= 300 ? trimmed : trimmed[..300];
    }

    private static TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
            return delta;
        if (retryAfter?.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }

        return null;
    }
}
