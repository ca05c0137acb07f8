/*
 * The Calletec Cloud control plane over HTTP: every job call, the tier and island catalogues,
 * the credit allowance and checkout, the shared model cache, artifact uploads and result
 * downloads. Each request carries the configured bearer; a 401 on it is reported to the session
 * so the app shows itself signed out. A start is sent with an idempotency key kept as a pending
 * start until the plane answers, so a start retried after a lost answer is not a second job.
 * Uploads to presigned URLs go through their own client, which never carries the bearer.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Cloud;

public sealed class CalletecSecureCloudControlPlaneClient : ICalletecSecureCloudControlPlaneClient, ICalletecCloudHomeRegionReader
{
    /// <summary>The start contract this client speaks.</summary>
    public const int ContractVersion = 1;

    private readonly HttpClient _http;
    private readonly CalletecSecureCloudOptions _options;
    private readonly IAppDataPaths? _paths;
    private readonly TimeProvider _clock;
    private readonly ICalletecCloudStartKeys? _startKeys;
    private readonly HttpClient _upload;

    public CalletecSecureCloudControlPlaneClient(
        HttpClient http,
        CalletecSecureCloudOptions options,
        IAppDataPaths? paths = null,
        TimeProvider? clock = null,
        ICalletecCloudStartKeys? startKeys = null,
        HttpClient? upload = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(options);
        _http = http;
        _options = options;
        _paths = paths;
        _clock = clock ?? TimeProvider.System;
        _startKeys = startKeys;
        _upload = upload ?? UploadHttpClient(new HttpClientHandler());
    }

    /// <summary>The client presigned uploads go through: no base address, no bearer, a long timeout.</summary>
    public static HttpClient UploadHttpClient(HttpMessageHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        return new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
    }

    public bool IsConfigured => _options.BaseUrl is not null && !string.IsNullOrWhiteSpace(_options.BearerToken);

    public async Task<CalletecSecureCloudJob> StartAsync(CalletecSecureCloudStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var body = BodyOf(request);
        var text = JsonSerializer.Serialize(body, CalletecCloudJsonContext.Default.StartJobBody);
        var start = StartOf(text);
        var key = _startKeys?.PendingStart(start)?.Key ?? Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
        _startKeys?.RecordPendingStart(new CalletecCloudPendingStart(start, key, _clock.GetUtcNow()));
        using var message = Request(HttpMethod.Post, "/v1/jobs", text);
        message.Headers.TryAddWithoutValidation("Idempotency-Key", key);
        var job = await JobAsync(message, cancellationToken).ConfigureAwait(false);
        _startKeys?.ClearPendingStart(start);
        return job;
    }

    public Task<CalletecSecureCloudJob> GetStatusAsync(string jobId, CancellationToken cancellationToken = default) =>
        JobAsync(Request(HttpMethod.Get, JobPath(jobId)), cancellationToken, unknownIsNull: true);

    public Task<CalletecSecureCloudJob> CompleteAsync(string jobId, CancellationToken cancellationToken = default) =>
        JobAsync(Request(HttpMethod.Post, JobPath(jobId) + "/complete"), cancellationToken, unknownIsNull: true);

    public Task<CalletecSecureCloudJob> CancelAsync(string jobId, CancellationToken cancellationToken = default) =>
        JobAsync(Request(HttpMethod.Post, JobPath(jobId) + "/cancel"), cancellationToken, unknownIsNull: true);

    public Task<CalletecSecureCloudJob> InputsReadyAsync(string jobId, CancellationToken cancellationToken = default) =>
        JobAsync(Request(HttpMethod.Post, JobPath(jobId) + "/inputs-ready"), cancellationToken);

    public async Task<IReadOnlyList<CalletecCloudTier>> GetTierCatalogAsync(CancellationToken cancellationToken = default)
    {
        var text = await TextAsync(Request(HttpMethod.Get, "/v1/catalog/tiers"), cancellationToken).ConfigureAwait(false);
        return CalletecCloudLocalCatalogReader.ReadTiers(text);
    }

    public async Task<CalletecCloudIslandCapabilities> GetIslandCatalogAsync(string islandId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(islandId);
        var text = await TextAsync(Request(HttpMethod.Get, "/v1/catalog/islands/" + Uri.EscapeDataString(islandId)), cancellationToken)
            .ConfigureAwait(false);
        return CalletecCloudLocalCatalogReader.ReadSingleIsland(text);
    }

    public async Task<CalletecCloudAllowanceSnapshot> GetAllowanceAsync(CancellationToken cancellationToken = default)
    {
        using var document = await DocumentAsync(Request(HttpMethod.Get, "/v1/account/allowance"), cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        return new CalletecCloudAllowanceSnapshot(
            Decimal(root, "availableCredits") ?? 0m,
            Decimal(root, "reservedCredits") ?? 0m,
            Decimal(root, "listPriceUsd"));
    }

    public async Task<Uri> StartCreditCheckoutAsync(CancellationToken cancellationToken = default)
    {
        using var document = await DocumentAsync(Request(HttpMethod.Post, "/v1/account/credit-checkout"), cancellationToken).ConfigureAwait(false);
        return document.RootElement.TryGetProperty("url", out var url) && Uri.TryCreate(url.GetString(), UriKind.Absolute, out var uri)
            ? uri
            : throw new InvalidOperationException("Calletec Cloud answered the checkout without a link.");
    }

    public async Task<CalletecCloudSharedModelCacheResolution?> GetSharedModelCacheResolutionAsync(CancellationToken cancellationToken = default)
    {
        using var message = Request(HttpMethod.Get, "/v1/cloud/shared-model-cache");
        using var response = await SendAsync(message, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        using var document = await ReadDocumentAsync(response, cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        return new CalletecCloudSharedModelCacheResolution
        {
            Scope = String(root, "scope") ?? string.Empty,
            Configured = Bool(root, "configured"),
            RequiresDesktopBaseModelDownload = Bool(root, "requiresDesktopBaseModelDownload"),
            MountPath = String(root, "mountPath") ?? string.Empty,
            JobWipeDeletesCache = Bool(root, "jobWipeDeletesCache"),
            Profile = String(root, "profile") ?? string.Empty,
            Artifacts = root.TryGetProperty("artifacts", out var list) && list.ValueKind == JsonValueKind.Array
                ? [.. list.EnumerateArray().Select(item => item.GetString()).OfType<string>()]
                : [],
        };
    }

    public async Task<IReadOnlyList<string>> UploadArtifactsAsync(
        string jobId, IReadOnlyList<SecureCloudArtifactUploadEntry> files, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("files");
            foreach (var file in files)
            {
                writer.WriteStartObject();
                writer.WriteString("path", file.Path);
                writer.WriteString("sha256", file.Sha256);
                writer.WriteNumber("length", file.Length);
                if (file.Content is { } content)
                    writer.WriteBase64String("content", content.Span);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        var body = Encoding.UTF8.GetString(buffer.ToArray());
        using var document = await DocumentAsync(Request(HttpMethod.Post, JobPath(jobId) + "/artifacts", body.ToString()), cancellationToken)
            .ConfigureAwait(false);
        return document.RootElement.TryGetProperty("uploadUrls", out var urls) && urls.ValueKind == JsonValueKind.Array
            ? [.. urls.EnumerateArray().Select(url => url.GetString()).OfType<string>()]
            : [];
    }

    public async Task PutPresignedAsync(Uri url, Stream content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(content);
        using var message = new HttpRequestMessage(HttpMethod.Put, url) { Content = new StreamContent(content) };
        using var response = await _upload.SendAsync(message, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public async Task<string> DownloadResultAsync(string resultHandle, string destinationDirectory, string jobId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resultHandle);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        using var message = Request(HttpMethod.Get, JobPath(jobId) + "/result?handle=" + Uri.EscapeDataString(resultHandle));
        using var response = await SendAsync(message, cancellationToken).ConfigureAwait(false);
        await EnsureAnsweredAsync(response, cancellationToken).ConfigureAwait(false);
        Directory.CreateDirectory(destinationDirectory);
        var name = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
            ?? resultHandle;
        var path = Path.Combine(destinationDirectory, Path.GetFileName(name));
        var partial = path + ".part";
        await using (var target = File.Create(partial))
        {
            await response.Content.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }

        File.Move(partial, path, overwrite: true);
        return path;
    }

    public async Task<decimal?> QuoteAsync(CalletecSecureCloudStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var text = JsonSerializer.Serialize(BodyOf(request), CalletecCloudJsonContext.Default.StartJobBody);
        using var document = await DocumentAsync(Request(HttpMethod.Post, "/v1/cloud/quote", text), cancellationToken).ConfigureAwait(false);
        return Decimal(document.RootElement, "credits");
    }

    public async Task<CloudHomeRegion?> TryReadHomeRegionAsync(CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return null;
        try
        {
            using var document = await DocumentAsync(Request(HttpMethod.Get, "/v1/cloud/home-region"), cancellationToken).ConfigureAwait(false);
            return String(document.RootElement, "region") switch
            {
                "europe" => CloudHomeRegion.Europe,
                "north-america" => CloudHomeRegion.NorthAmerica,
                _ => null,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException
            or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    private StartJobBody BodyOf(CalletecSecureCloudStartRequest request) => new()
    {
        Kind = request.Kind,
        Tier = request.Tier,
        Input = request.Input,
        Placement = CalletecCloudPlacements.WireName(request.Placement),
        Lane = request.Lane,
        ContractVersion = ContractVersion,
        RenderChoice = request.RenderChoice,
    };

    private static string StartOf(string body) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)));

    private static string JobPath(string jobId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        return "/v1/jobs/" + Uri.EscapeDataString(jobId);
    }

    private HttpRequestMessage Request(HttpMethod method, string path, string? json = null)
    {
        var root = _options.BaseUrl ?? throw new InvalidOperationException(CalletecCloudSessionCopy.ServiceAddressMissing);
        var message = new HttpRequestMessage(method, new Uri(root, path));
        if (!string.IsNullOrWhiteSpace(_options.BearerToken))
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.BearerToken);
        if (json is not null)
            message.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return message;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, CancellationToken cancellationToken)
    {
        var response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized
            && message.Headers.Authorization is { Scheme: "Bearer", Parameter: { Length: > 0 } presented })
        {
            CalletecCloudSession.ReportRefusedBearer(_options, presented);
        }

        return response;
    }

    private static async Task EnsureAnsweredAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;
        var said = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        throw new HttpRequestException(
            string.Format(CultureInfo.InvariantCulture, "Calletec Cloud answered {0}{1}", (int)response.StatusCode,
                string.IsNullOrWhiteSpace(said) ? "." : ": " + said.Trim()),
            null,
            response.StatusCode);
    }

    private async Task<string> TextAsync(HttpRequestMessage message, CancellationToken cancellationToken)
    {
        using (message)
        {
            using var response = await SendAsync(message, cancellationToken).ConfigureAwait(false);
            await EnsureAnsweredAsync(response, cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<JsonDocument> DocumentAsync(HttpRequestMessage message, CancellationToken cancellationToken) =>
        JsonDocument.Parse(await TextAsync(message, cancellationToken).ConfigureAwait(false));

    private static async Task<JsonDocument> ReadDocumentAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await EnsureAnsweredAsync(response, cancellationToken).ConfigureAwait(false);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>One job call; with <paramref name="unknownIsNull"/>, a job the service has no record
    /// of (404) is answered null, as the job readers expect.</summary>
    private async Task<CalletecSecureCloudJob> JobAsync(HttpRequestMessage message, CancellationToken cancellationToken, bool unknownIsNull = false)
    {
        string text;
        using (message)
        {
            using var response = await SendAsync(message, cancellationToken).ConfigureAwait(false);
            if (unknownIsNull && response.StatusCode == HttpStatusCode.NotFound)
                return null!;
            await EnsureAnsweredAsync(response, cancellationToken).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        var dto = JsonSerializer.Deserialize(text, CalletecCloudJsonContext.Default.JobDto)
            ?? throw new JsonException("Calletec Cloud answered a job call with no job.");
        return new CalletecSecureCloudJob
        {
            Id = dto.Id ?? throw new JsonException("Calletec Cloud answered a job without an id."),
            State = dto.State ?? "unknown",
            Kind = dto.Kind ?? string.Empty,
            ReservedCredits = dto.ReservedCredits,
            TerminalReason = dto.TerminalReason,
            ResultHandle = dto.ResultHandle,
            LikenessUploadUrl = dto.LikenessUploadUrl,
            PhotographsUploadUrl = dto.PhotographsUploadUrl,
            GpuUtilPercent = dto.GpuUtilPercent,
            ProgressAtMs = dto.ProgressAtMs,
            AwaitingDelivery = dto.AwaitingDelivery,
            HeldUntilMs = dto.HeldUntilMs,
        };
    }

    private static string? String(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static bool Bool(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static decimal? Decimal(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDecimal()
            : null;

    /// <summary>The start call's body.</summary>
    internal sealed class StartJobBody
    {
        public string? Kind { get; init; }

        public string? Tier { get; init; }

        public JsonElement? Input { get; init; }

        public string? Placement { get; init; }

        public string? Lane { get; init; }

        public int ContractVersion { get; init; }

        public string? RenderChoice { get; init; }
    }

    /// <summary>A job as the control plane answers it.</summary>
    internal sealed class CalletecSecureCloudJobDto
    {
        public string? Id { get; init; }

        public string? State { get; init; }

        public string? Kind { get; init; }

        public decimal ReservedCredits { get; init; }

        public string? TerminalReason { get; init; }

        public string? ResultHandle { get; init; }

        public string? LikenessUploadUrl { get; init; }

        public string? PhotographsUploadUrl { get; init; }

        public double? GpuUtilPercent { get; init; }

        public long? ProgressAtMs { get; init; }

        public bool AwaitingDelivery { get; init; }

        public long? HeldUntilMs { get; init; }
    }
}
