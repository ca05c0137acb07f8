/*
 * Hostinger's data centres as the catalogue lists them, read from the VPS API. Each is named
 * HOSTINGER_<location> (the prefix the S3 presence answers for Hostinger's object storage), and
 * none offers RunPod network volumes.
 */
using System.Globalization;
using System.Text.Json;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Each feed owns one HttpClient with the 30-second default timeout. Its base address is read from
/// the environment once, at construction.
/// </summary>
public sealed class HostingerDataCenterCatalogueFeed : IDataCenterCatalogueFeed
{
    private readonly IHostingerCredentialStore _credentials;
    private readonly TimeProvider _clock;
    private readonly HttpClient _http = HostingerApi.CreateClient(null);

    public HostingerDataCenterCatalogueFeed(IHostingerCredentialStore credentials, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        _credentials = credentials;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Without a token it returns AccountNotConnected before sending any request.
    /// </summary>
    public async Task<DataCenterCatalogueResult> ReadAsync(CancellationToken cancellationToken = default)
    {
        if (!_credentials.GetApiToken().HasValue)
            return DataCenterCatalogueResult.AccountNotConnected();
        try
        {
            // A non-success status becomes a HostingerException inside SendAsync and is reported
            // below as Failed with its message.
            using var response = await HostingerApi.SendAsync(_http, _credentials.GetApiToken, HttpMethod.Get, "api/vps/v1/data-centers", null, cancellationToken)
                .ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(
                await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), cancellationToken: cancellationToken).ConfigureAwait(false);
            // A root that is not an array gives an empty list that still reads as Ready, so an
            // unexpected shape shows no data centres rather than a failure.
            var centres = document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray().Select(Centre).ToList()
                : [];
            return DataCenterCatalogueResult.Ready(new DataCenterCatalogueReading(_clock.GetUtcNow(), centres));
        }
        catch (Exception ex) when (ex is HostingerException or HttpRequestException or JsonException)
        {
            // Only Hostinger, HTTP and JSON errors become Failed; cancellation and any other
            // exception propagate to the caller.
            return new DataCenterCatalogueResult(DataCenterCatalogueStatus.Failed, null, ex.Message);
        }
    }

    private static RunPodDataCenter Centre(JsonElement centre)
    {
        // A property that is missing or not a string reads as empty.
        string Text(string name) => centre.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;
        // A location of "fr" gives HOSTINGER_FR. Without a location, the id's raw JSON text is
        // used, so an id of 7 gives HOSTINGER_7; with neither, the result is just HOSTINGER_. A
        // missing name falls back to the city.
        var location = Text("location") is { Length: > 0 } code
            ? code
            : centre.TryGetProperty("id", out var id) ? id.ToString() : string.Empty;
        return new RunPodDataCenter(
            "HOSTINGER_" + location.ToUpperInvariant(),
            Text("name") is { Length: > 0 } name ? name : Text("city"),
            Text("continent"),
            GlobalNetwork: false,
            NetworkVolumeTypes: []);
    }
}
