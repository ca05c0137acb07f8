/*
 * Builds the secure-cloud options by layering sources in a fixed order: the JSON settings file,
 * then environment variables, then the OS credential store for the bearer only, then the shipped
 * default base URL. Each layer overwrites a field only when it holds a usable value, so a later
 * layer wins and an empty or unparsable value leaves the earlier one in place. The credential
 * store is consulted only when no bearer came from the file or the environment, and only when the
 * base URL is unset or passes IsPlaneHost. The default URL is applied last, so that host check
 * only ever judges a URL chosen by the file or the environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// The vendor-run secure cloud (the control plane that mints Train Lane sessions).
/// The base URL is a fixed, non-secret service endpoint, and the bearer token is the
/// control plane's admin credential.
/// </summary>
/// <remarks>Constructed by <see cref="CalletecSecureCloudOptionsLoader.Load(IAppDataPaths, ICalletecCloudCredentialStore?)"/>.</remarks>
public sealed class CalletecSecureCloudOptions
{
    /// <summary>The default control-plane host.</summary>
    public const string DefaultBaseUrl = "https://cloud.calletec.example";

    /// <summary>
    /// The control-plane base URL, including the shipped default (<see cref="DefaultBaseUrl"/>).
    /// Auto-populated by the loader; user settings or environment overrides replace it. It may
    /// still arrive null if the loader was bypassed.
    /// </summary>
    /// <remarks>
    /// The OS-stored bearer is only attached when the host is a shipped HTTPS plane endpoint
    /// (see <see cref="CalletecSecureCloudOptionsLoader.IsPlaneHost"/>).
    /// </remarks>
    public Uri? BaseUrl { get; set; }

    /// <summary>
    /// The control plane's admin bearer (an operator-held secret). Loaded from env/file/OS secure store.
    /// </summary>
    public string? BearerToken { get; set; }
}

/// <summary>
/// Loads <see cref="CalletecSecureCloudOptions"/> from (lowest precedence first): an optional JSON file
/// under the app-data settings folder, well-known environment variables, and the OS credential
/// store for the bearer when the other layers leave it empty.
/// </summary>
public static class CalletecSecureCloudOptionsLoader
{
    /// <summary>
    /// Looked up under Root/settings; a missing file leaves every field to the later layers.
    /// </summary>
    private const string FileName = "calletec-secure-cloud.json";
    /// <summary>
    /// Environment overrides beat the file; an unset or empty variable keeps whatever the file
    /// supplied instead of clearing it.
    /// </summary>
    private const string BaseUrlEnvVar = "CALLETEC_SECURE_CLOUD_BASE_URL";
    private const string BearerEnvVar = "CALLETEC_SECURE_CLOUD_BEARER_TOKEN";

    /// <summary>
    /// Shipped hosts the OS-stored admin bearer may be attached to.
    /// </summary>
    internal static readonly IReadOnlyList<string> PlaneHosts = ["cloud.calletec.example", "calletec-cloud-control-plane.sample-dev.example"];

    /// <summary>Read the options using the given paths. Missing or malformed file is not an error.</summary>
    /// <remarks>Reads the persisted setup from app-data Root/settings.</remarks>
    public static CalletecSecureCloudOptions Load(IAppDataPaths paths)
    {
        // With no store, the bearer can only come from the file or the environment.
        return Load(paths, null);
    }

    /// <summary>Same as <see cref="Load(IAppDataPaths)"/>, layering an OS credential store for the bearer.</summary>
    public static CalletecSecureCloudOptions Load(IAppDataPaths paths, ICalletecCloudCredentialStore? credentials)
    {
        ArgumentNullException.ThrowIfNull(paths);

        var options = new CalletecSecureCloudOptions();
        TryReadFile(paths, options);
        ApplyEnvironment(options);
        // Must run before ApplyDefaultBaseUrl. A null BaseUrl here means neither the file nor the
        // environment chose a host, and the stored bearer is allowed because the default filled in
        // next, cloud.calletec.example, is itself in PlaneHosts.
        ApplyCredentialStore(credentials, options);
        ApplyDefaultBaseUrl(options);
        return options;
    }

    private static void TryReadFile(IAppDataPaths paths, CalletecSecureCloudOptions target)
    {
        // For a Root of C:\data this resolves to C:\data\settings\calletec-secure-cloud.json.
        var path = Path.Combine(paths.Root, "settings", FileName);
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            using var stream = File.OpenRead(path);
            // A file containing only JSON null yields a null record, which the null-conditional
            // checks below treat as an empty file.
            var record = JsonSerializer.Deserialize(stream, CalletecCloudJsonContext.Default.SecureCloudOptionsFile);
            // A relative or unparsable value such as "cloud/api" fails TryCreate and is dropped,
            // leaving BaseUrl null for the later layers.
            if (record?.BaseUrl is { Length: > 0 } baseUrl && Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            {
                target.BaseUrl = uri;
            }

            // A whitespace-only token in the file is ignored rather than stored.
            if (!string.IsNullOrWhiteSpace(record?.BearerToken))
            {
                target.BearerToken = record.BearerToken;
            }
        }
        catch (JsonException)
        {
            // Malformed file falls through to env vars / later layers, never throws to the caller.
        }
        catch (IOException)
        {
            // Unreadable setup falls through to env vars / later layers, never throws to the caller.
        }
        catch (UnauthorizedAccessException)
        {
            // Permissions on app-data settings fall through to env vars / later layers, never throws.
        }
    }

    private static void ApplyEnvironment(CalletecSecureCloudOptions target)
    {
        var baseUrl = System.Environment.GetEnvironmentVariable(BaseUrlEnvVar);
        // Uses the same absolute-URI rule as the file, and replaces a URL the file set.
        if (baseUrl is { Length: > 0 } && Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            target.BaseUrl = uri;
        }

        var bearer = System.Environment.GetEnvironmentVariable(BearerEnvVar);
        if (bearer is { Length: > 0 })
        {
            target.BearerToken = bearer;
        }
    }

    /// <summary>True when <paramref name="baseUrl"/> is one of the shipped HTTPS plane hosts.</summary>
    public static bool IsPlaneHost(Uri? baseUrl)
    {
        // Null and relative URIs are rejected before any property that needs an absolute URI is
        // read.
        if (baseUrl is not { IsAbsoluteUri: true })
        {
            return false;
        }

        if (!string.Equals(baseUrl.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !baseUrl.IsDefaultPort
            || !string.IsNullOrEmpty(baseUrl.UserInfo)
            || baseUrl.HostNameType != UriHostNameType.Dns)
        {
            return false;
        }

        // A trailing-dot DNS spelling is not accepted as a plane host.
        var host = baseUrl.IdnHost;
        // IdnHost gives the ASCII (punycode) form, so internationalized spellings are compared in
        // the same form as the entries in PlaneHosts.
        if (host.EndsWith('.'))
        {
            return false;
        }

        foreach (var plane in PlaneHosts)
        {
            // Only the exact names match, so a subdomain such as "api.cloud.calletec.example" is
            // rejected.
            if (string.Equals(plane, host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static void ApplyCredentialStore(ICalletecCloudCredentialStore? credentials, CalletecSecureCloudOptions target)
    {
        // A bearer from the file or the environment always takes precedence, so the store is never
        // read when one is present.
        if (!string.IsNullOrWhiteSpace(target.BearerToken) || credentials is null)
        {
            return;
        }

        // Non-plane broker hosts never inherit the OS-stored admin bearer.
        if (target.BaseUrl is not null && !IsPlaneHost(target.BaseUrl))
        {
            return;
        }

        // A blank stored value is ignored and the bearer stays null.
        if (credentials.TryReadBearerToken(out var stored) && !string.IsNullOrWhiteSpace(stored))
        {
            target.BearerToken = stored;
        }
    }

    private static void ApplyDefaultBaseUrl(CalletecSecureCloudOptions target)
    {
        // Runs only when no layer produced a URL, so user overrides are never replaced by the
        // default.
        if (target.BaseUrl is null && Uri.TryCreate(CalletecSecureCloudOptions.DefaultBaseUrl, UriKind.Absolute, out var uri))
        {
            target.BaseUrl = uri;
        }
    }

    /// <summary>The on-disk shape of the settings file.</summary>
    internal sealed class FileRecord
    {
        /// <summary>
        /// Both fields are optional; TryReadFile ignores a null or blank value.
        /// </summary>
        public string? BaseUrl { get; init; }

        public string? BearerToken { get; init; }
    }
}
