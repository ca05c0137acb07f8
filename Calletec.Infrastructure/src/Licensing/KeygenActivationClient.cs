/*
 * Activates, validates and deactivates this machine against the licence server (Keygen's API
 * shape). Activation validates the key for this fingerprint, registers the machine when the key is
 * not yet bound here, and checks out the licence file, which is only accepted when it verifies
 * offline (signature, this machine, the trusted clock) exactly as the entitlement gate will verify
 * it. Nothing the server says is trusted on its own: a certificate that does not verify is refused.
 * An unset or blank CALLETEC_ACTIVATION_URL leaves activation unconfigured.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calletec.Core.Licensing;
using Calletec.Core.Licensing.Clock;
using Calletec.Core.Licensing.Keygen;
using Calletec.Infrastructure.Http;

namespace Calletec.Infrastructure.Licensing;

public sealed class KeygenActivationClient : IKeygenActivation
{
    private readonly KeygenActivationOptions _options;
    private readonly ILicenceVerifier _verifier;
    private readonly ITrustedClock _clock;
    private readonly HttpClient _http;

    public KeygenActivationClient(KeygenActivationOptions options, ILicenceVerifier verifier, ITrustedClock clock)
        : this(options, verifier, clock, CalletecUserAgent.CreateClient(timeout: options?.Timeout))
    {
    }

    internal KeygenActivationClient(KeygenActivationOptions options, ILicenceVerifier verifier, ITrustedClock clock, HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(http);
        _options = options;
        _verifier = verifier;
        _clock = clock;
        _http = http;
    }

    public bool IsConfigured => _options.IsConfigured;

    public async Task<ActivationResult> ActivateAsync(string licenceKey, string machineFingerprint, CancellationToken cancellationToken = default)
    {
        return await Guarded(async () =>
        {
            var (validation, licenceId) = await ValidateKeyAsync(licenceKey, machineFingerprint, cancellationToken).ConfigureAwait(false);
            if (validation is not null && licenceId is null)
            {
                return validation;
            }

            if (validation is not null)
            {
                // Valid apart from not being bound here yet: register this machine.
                var body = new JsonObject
                {
                    ["data"] = new JsonObject
                    {
                        ["type"] = "machines",
                        ["attributes"] = new JsonObject { ["fingerprint"] = machineFingerprint },
                        ["relationships"] = new JsonObject
                        {
                            ["license"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "licenses", ["id"] = licenceId } },
                        },
                    },
                };
                using var created = await SendAsync(HttpMethod.Post, "machines", licenceKey, body, cancellationToken).ConfigureAwait(false);
                if (!created.IsSuccessStatusCode)
                {
                    return created.StatusCode == HttpStatusCode.UnprocessableEntity
                        ? ActivationResult.Failed(ActivationFailureReason.ActiveOnAnotherMachine, "This key is already in use on as many machines as it allows.")
                        : ActivationResult.Failed(ActivationFailureReason.KeyRejected, "The licence server did not take this machine.");
                }
            }

            using var checkout = await SendAsync(HttpMethod.Post, $"licenses/{licenceId}/actions/check-out?include=entitlements,machines", licenceKey, null, cancellationToken).ConfigureAwait(false);
            if (!checkout.IsSuccessStatusCode)
            {
                return ActivationResult.Failed(ActivationFailureReason.KeyRejected, "The licence server gave no licence file for this key.");
            }

            using var document = JsonDocument.Parse(await checkout.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var certificate = document.RootElement.GetProperty("data").GetProperty("attributes").GetProperty("certificate").GetString() ?? string.Empty;
            if (!KeygenLicenceFileParser.TryParse(certificate, out var file)
                || _verifier.Verify(file!, machineFingerprint, _clock.UtcNow) is not { SignatureVerified: true, BoundToThisMachine: true, Payload: not null })
            {
                return ActivationResult.Failed(ActivationFailureReason.Unverifiable, "The licence file the server sent does not verify on this machine.");
            }

            return ActivationResult.Activated(certificate);
        }).ConfigureAwait(false);
    }

    public Task<ActivationResult> ValidateAsync(string licenceKey, string machineFingerprint, CancellationToken cancellationToken = default)
        => Guarded(async () =>
        {
            var (refusal, _) = await ValidateKeyAsync(licenceKey, machineFingerprint, cancellationToken).ConfigureAwait(false);
            return refusal ?? ActivationResult.Ok("The key is valid on this machine.");
        });

    public Task<ActivationResult> DeactivateAsync(string licenceKey, string machineFingerprint, CancellationToken cancellationToken = default)
        => Guarded(async () =>
        {
            using var response = await SendAsync(HttpMethod.Delete, $"machines/{Uri.EscapeDataString(machineFingerprint)}", licenceKey, null, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound
                ? ActivationResult.Ok("This machine no longer holds the licence.")
                : ActivationResult.Failed(ActivationFailureReason.KeyRejected, "The licence server did not release this machine.");
        });

    /// <summary>
    /// Null refusal: valid and bound here. A refusal with a licence id: valid but not bound to this
    /// machine yet. A refusal without one: the key is refused.
    /// </summary>
    private async Task<(ActivationResult? Refusal, string? LicenceId)> ValidateKeyAsync(string licenceKey, string fingerprint, CancellationToken cancellationToken)
    {
        var body = new JsonObject
        {
            ["meta"] = new JsonObject
            {
                ["key"] = licenceKey,
                ["scope"] = new JsonObject { ["fingerprint"] = fingerprint, ["product"] = _options.Product },
            },
        };
        using var response = await SendAsync(HttpMethod.Post, "licenses/actions/validate-key", null, body, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var root = document.RootElement;
        var meta = root.TryGetProperty("meta", out var m) ? m : default;
        var valid = meta.ValueKind == JsonValueKind.Object && meta.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True;
        var code = meta.ValueKind == JsonValueKind.Object && meta.TryGetProperty("code", out var c) ? c.GetString() : null;
        var id = root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object && data.TryGetProperty("id", out var i) ? i.GetString() : null;
        if (valid)
        {
            return (null, id);
        }

        return code switch
        {
            "NO_MACHINE" or "NO_MACHINES" or "FINGERPRINT_SCOPE_MISMATCH" when id is not null
                => (ActivationResult.Failed(ActivationFailureReason.None, "Not yet active on this machine."), id),
            "TOO_MANY_MACHINES" => (ActivationResult.Failed(ActivationFailureReason.ActiveOnAnotherMachine, "This key is active on another machine."), null),
            "NOT_FOUND" => (ActivationResult.Failed(ActivationFailureReason.KeyNotRecognised, "The licence server does not know this key."), null),
            _ => (ActivationResult.Failed(ActivationFailureReason.KeyRejected, "The licence server refused this key."), null),
        };
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string relative, string? licenceKey, JsonObject? body, CancellationToken cancellationToken)
    {
        var address = new Uri($"{_options.BaseUrl!.TrimEnd('/')}/v1/accounts/{Uri.EscapeDataString(_options.Account)}/{relative}");
        using var request = new HttpRequestMessage(method, address);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.api+json"));
        request.Headers.Add("Keygen-Version", KeygenActivationOptions.KeygenApiVersion);
        if (licenceKey is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("License", licenceKey);
        }

        if (body is not null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/vnd.api+json");
        }

        return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ActivationResult> Guarded(Func<Task<ActivationResult>> call)
    {
        if (!IsConfigured)
        {
            return ActivationResult.Failed(ActivationFailureReason.NotConfigured, "Activation is not set up in this build.");
        }

        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return ActivationResult.Failed(ActivationFailureReason.ServerUnreachable, "The licence server could not be reached.");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return ActivationResult.Failed(ActivationFailureReason.Unverifiable, "The licence server's answer could not be read.");
        }
    }
}
