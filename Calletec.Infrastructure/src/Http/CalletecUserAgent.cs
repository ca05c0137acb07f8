/*
 * Every HttpClient the application makes identifies itself the same way: "Calletec/<version>".
 */
using System.Net.Http.Headers;
using Calletec.Core;

namespace Calletec.Infrastructure.Http;

public static class CalletecUserAgent
{
    /// <summary>The product token sent with every request.</summary>
    public static ProductInfoHeaderValue Value => new("Calletec", ProductInfo.Version);

    /// <summary>
    /// A client over <paramref name="handler"/> (a default handler when null) carrying the
    /// user agent, with <paramref name="timeout"/> when one is given.
    /// </summary>
    public static HttpClient CreateClient(HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        var client = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        client.DefaultRequestHeaders.UserAgent.Add(Value);
        if (timeout is { } limit)
        {
            client.Timeout = limit;
        }

        return client;
    }
}
