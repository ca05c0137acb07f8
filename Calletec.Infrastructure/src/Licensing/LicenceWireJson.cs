/*
 * Converts between signed certificate text and the JSON envelope kept in the local licence file.
 * Serialize and TryDeserialize are inverses, and both use the source-generated LicenceEnvelope
 * type info rather than the Options property. TryDeserialize turns every unusable input into null
 * instead of throwing: blank text, malformed JSON, a JSON null, or a missing or blank certificate.
 * Options is a separate, frozen web-style configuration exposed for other wire code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Licensing;

/// <summary>
/// The wire shape of the locally activated certificate.
/// </summary>
public static class LicenceWireJson
{
    /// <summary>
    /// Wraps the certificate text in the local file's wire envelope - the inverse of
    /// <see cref="TryDeserialize"/>, an activated certificate round-trips it to itself.
    /// </summary>
    /// <param name="certificateText">The signed certificate text to wrap.</param>
    /// <returns>The wrapped file contents, decodable by <see cref="TryDeserialize"/>.</returns>
    public static string Serialize(string certificateText)
    {
        // A null certificate is rejected here, so the envelope never holds a null Certificate that
        // TryDeserialize would later read back as missing.
        ArgumentNullException.ThrowIfNull(certificateText);

        return JsonSerializer.Serialize(
            new LicenceEnvelope(certificateText),
            InfrastructureJsonContext.Default.LicenceEnvelope);
    }

    /// <summary>
    /// The certificate text in a stored licence file's wire shape, or <see langword="null"/>
    /// when the JSON is absent, unparseable, or carries no certificate.
    /// </summary>
    /// <param name="json">The stored file's JSON text.</param>
    /// <returns>The certificate text, or <see langword="null"/> when there is none to recover.</returns>
    public static string? TryDeserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Deserialize returns null for the JSON literal null, hence the null-conditional; a
            // whitespace-only certificate is treated the same as none.
            var envelope = JsonSerializer.Deserialize(json, InfrastructureJsonContext.Default.LicenceEnvelope);
            return string.IsNullOrWhiteSpace(envelope?.Certificate) ? null : envelope.Certificate;
        }
        catch (JsonException)
        {
            // Only JsonException is caught, so malformed text yields null while any other
            // exception still propagates.
            return null;
        }
    }

    /// <summary>
    /// The wire options - the built-in web defaults (camelCase, case-insensitive reads) with enums
    /// as strings and indented output.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
        options.Converters.Add(new JsonStringEnumConverter());
        // Freezing the shared instance means a later attempt by any caller to change it throws
        // instead of altering serialization for everyone.
        options.MakeReadOnly();
        return options;
    }

    /// <summary>The local file's wire envelope around a licence certificate.</summary>
    internal sealed record LicenceEnvelope(string Certificate);
}
