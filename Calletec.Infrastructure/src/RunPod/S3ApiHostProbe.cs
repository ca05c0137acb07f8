/*
 * Asks whether a data centre's S3 API host answers: any HTTP answer means it is served, a host
 * name that does not resolve means it is not, and anything else (a timeout, a refused connection)
 * leaves it unanswered. Answers are kept for the life of the probe.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Calletec.Infrastructure.RunPod;

public sealed class S3ApiHostProbe : IS3ApiPresence
{
    private readonly HttpClient _http;
    private readonly ConcurrentDictionary<string, S3ApiHostVerdict> _answers = new(StringComparer.OrdinalIgnoreCase);

    public S3ApiHostProbe()
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
    {
    }

    public S3ApiHostProbe(HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
    }

    public async Task<S3ApiHostVerdict> ProbeAsync(string dataCentre, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataCentre);
        if (_answers.TryGetValue(dataCentre, out var known))
            return known;

        S3ApiHostVerdict verdict;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, RunPodS3Api.EndpointFor(dataCentre));
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            verdict = S3ApiHostVerdict.Served;
        }
        catch (HttpRequestException ex) when (ex.InnerException is SocketException { SocketErrorCode: SocketError.HostNotFound })
        {
            verdict = S3ApiHostVerdict.NotServed;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return S3ApiHostVerdict.Unanswered;
        }

        _answers[dataCentre] = verdict;
        return verdict;
    }
}
