/*
 * Where the Hostinger public API answers: https://developers.hostinger.com, or the host
 * CALLETEC_HOSTINGER_API_URL names (a stand-in on this machine). Every call carries the account's
 * API token as a bearer token, read when the call is made.
 */
using System.Net.Http.Headers;

namespace Calletec.Infrastructure.Hostinger;

internal static class HostingerApi
{
    public const string UrlVariable = "CALLETEC_HOSTINGER_API_URL";

    public static Uri BaseAddress =>
        new((System.Environment.GetEnvironmentVariable(UrlVariable) is { Length: > 0 } host ? host.TrimEnd('/') : "https://developers.hostinger.com") + "/");

    public static HttpClient CreateClient(TimeSpan? timeout) =>
        new() { BaseAddress = BaseAddress, Timeout = timeout ?? TimeSpan.FromSeconds(30) };

    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient http, Func<HostingerApiKey> token, HttpMethod method, string path, HttpContent? body, CancellationToken cancellationToken)
    {
        var key = token();
        if (!key.HasValue)
            throw new HostingerException("No Hostinger account is connected on this computer.");
        using var request = new HttpRequestMessage(method, path) { Content = body };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key.Reveal());
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            response.Dispose();
            throw new HostingerException(
                $"Hostinger refused the request ({status}) for {path}.");
        }

        return response;
    }
}
