/*
 * Verifies a licence file offline. The file's signature must verify, over "license/<enc>", under
 * the vendor's public key; only then is the payload read: the licence id, its expiry, the features
 * it carries (the licence's "features" metadata, or its entitlement codes), and the machines it is
 * bound to. A licence bound to machines must name this machine's fingerprint. Expiry is judged
 * against the time the caller passes (the trusted clock), with LicenceGrace after the end.
 *
 * The vendor's public key is not part of this source tree, so WithEmbeddedKey holds none and no
 * licence file verifies: every gated job and feature is refused until the real key is built in.
 */
using System.Text;
using System.Text.Json;
using Calletec.Core.Licensing;
using Calletec.Core.Licensing.Ed25519;
using Calletec.Core.Licensing.Keygen;

namespace Calletec.Infrastructure.Licensing;

public sealed class LicenceVerifier : ILicenceVerifier
{
    private const string SignedAlgorithm = "ed25519+base64";

    private readonly IEd25519SignatureAlgorithm _algorithm;
    private readonly byte[] _publicKey;

    public LicenceVerifier(IEd25519SignatureAlgorithm algorithm, ReadOnlySpan<byte> publicKey)
    {
        ArgumentNullException.ThrowIfNull(algorithm);
        _algorithm = algorithm;
        _publicKey = publicKey.ToArray();
    }

    /// <summary>The vendor's key, as built into this program (none in this tree).</summary>
    internal static ReadOnlySpan<byte> EmbeddedPublicKey => [];

    public static LicenceVerifier WithEmbeddedKey(IEd25519SignatureAlgorithm algorithm)
        => new(algorithm, EmbeddedPublicKey);

    public LicenceVerification Verify(KeygenLicenceFile file, string machineFingerprint, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(file);
        if (!SignatureHolds(file))
        {
            return new LicenceVerification(false, null, false, LicenceStatus.WrongKey);
        }

        LicencePayload payload;
        IReadOnlyList<string> machines;
        try
        {
            (payload, machines) = ReadPayload(file.Encoded);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return new LicenceVerification(true, null, false, LicenceStatus.Tampered);
        }

        var bound = machines.Count == 0 || machines.Contains(machineFingerprint, StringComparer.Ordinal);
        var status = nowUtc < payload.IssuedAtUtc
            ? LicenceStatus.NotYetValid
            : nowUtc <= payload.ExpiresAtUtc
                ? LicenceStatus.Valid
                : payload.ExpiresAtUtc != DateTimeOffset.MaxValue && nowUtc <= payload.ExpiresAtUtc + LicenceGrace.Default
                    ? LicenceStatus.GracePeriod
                    : LicenceStatus.Expired;
        return new LicenceVerification(true, payload, bound, status);
    }

    private bool SignatureHolds(KeygenLicenceFile file)
    {
        if (_publicKey.Length != 32 || !string.Equals(file.Algorithm, SignedAlgorithm, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var signature = Convert.FromBase64String(file.Signature);
            return _algorithm.Verify(Encoding.UTF8.GetBytes("license/" + file.Encoded), signature, _publicKey);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static (LicencePayload Payload, IReadOnlyList<string> Machines) ReadPayload(string encoded)
    {
        using var document = JsonDocument.Parse(Convert.FromBase64String(encoded));
        var root = document.RootElement;
        var data = root.GetProperty("data");
        var attributes = data.GetProperty("attributes");

        var issued = root.TryGetProperty("meta", out var meta) && meta.TryGetProperty("issued", out var issuedAt)
            && issuedAt.ValueKind == JsonValueKind.String
            ? issuedAt.GetDateTimeOffset()
            : DateTimeOffset.MinValue;
        var expires = attributes.TryGetProperty("expiry", out var expiry) && expiry.ValueKind == JsonValueKind.String
            ? expiry.GetDateTimeOffset()
            : DateTimeOffset.MaxValue;

        var features = new List<string>();
        if (attributes.TryGetProperty("metadata", out var metadata) && metadata.ValueKind == JsonValueKind.Object
            && metadata.TryGetProperty("features", out var listed) && listed.ValueKind == JsonValueKind.Array)
        {
            features.AddRange(listed.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!));
        }

        var machines = new List<string>();
        if (root.TryGetProperty("included", out var included) && included.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in included.EnumerateArray())
            {
                var type = item.TryGetProperty("type", out var t) ? t.GetString() : null;
                if (!item.TryGetProperty("attributes", out var itemAttributes))
                {
                    continue;
                }

                if (type == "machines" && itemAttributes.TryGetProperty("fingerprint", out var fingerprint))
                {
                    machines.Add(fingerprint.GetString() ?? string.Empty);
                }
                else if (type == "entitlements" && itemAttributes.TryGetProperty("code", out var code))
                {
                    features.Add(code.GetString() ?? string.Empty);
                }
            }
        }

        var payload = new LicencePayload
        {
            LicenceId = data.TryGetProperty("id", out var id) ? id.GetString() : null,
            IssuedAtUtc = issued,
            ExpiresAtUtc = expires,
            Capabilities = new LicenceCapabilities(features),
        };
        return (payload, machines);
    }
}
