/*
 * Asks the Calletec Cloud control plane to email the owner of a run: one POST to
 * /v1/account/notify with the address and the event, under the signed-in bearer. The answer's
 * status becomes an outcome; nothing is thrown for a refusal or an unreachable plane.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Calletec.Infrastructure.Cloud;

/// <summary>Email notices through the Calletec Cloud account the app is signed in to.</summary>
public sealed class CalletecCloudNotifier : ICalletecCloudNotifier
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly CalletecSecureCloudOptions _options;

    public CalletecCloudNotifier(CalletecSecureCloudOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    public async Task<CalletecCloudNotifyOutcome> NotifyAsync(
        string email,
        CalletecCloudNotifyEvent notifyEvent,
        CancellationToken cancellationToken = default)
    {
        if (_options.BaseUrl is not { } root)
            return CalletecCloudNotifyOutcome.Unconfigured;
        if (string.IsNullOrWhiteSpace(_options.BearerToken))
            return CalletecCloudNotifyOutcome.SignedOut;

        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("email", email?.Trim() ?? string.Empty);
            writer.WriteString("event", notifyEvent.ToString());
            writer.WriteEndObject();
        }

        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(root, "/v1/account/notify"))
        {
            Content = new StringContent(Encoding.UTF8.GetString(buffer.ToArray()), Encoding.UTF8, "application/json"),
        };
        var bearer = _options.BearerToken;
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        try
        {
            using var response = await Http.SendAsync(message, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                CalletecCloudSession.ReportRefusedBearer(_options, bearer);
            return OutcomeOf(response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return CalletecCloudNotifyOutcome.Failed;
        }
    }

    /// <summary>What an answer of the plane means for one notice.</summary>
    private static CalletecCloudNotifyOutcome OutcomeOf(HttpStatusCode status) => status switch
    {
        >= HttpStatusCode.OK and < HttpStatusCode.Ambiguous => CalletecCloudNotifyOutcome.Sent,
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => CalletecCloudNotifyOutcome.SignedOut,
        HttpStatusCode.Conflict => CalletecCloudNotifyOutcome.AddressMismatch,
        HttpStatusCode.TooManyRequests => CalletecCloudNotifyOutcome.Limited,
        HttpStatusCode.NotFound or HttpStatusCode.UnprocessableEntity => CalletecCloudNotifyOutcome.NotAvailable,
        _ => CalletecCloudNotifyOutcome.Failed,
    };
}
