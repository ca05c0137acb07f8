/*
 * A licence file as the licence server issues it: a PEM-like block around base64 JSON holding the
 * encoded payload ("enc"), its signature ("sig") and the signing algorithm ("alg"). The parser
 * only takes the file apart; LicenceVerifier checks the signature and the payload.
 */
namespace Calletec.Core.Licensing.Keygen;

/// <summary>A licence file taken apart, not yet verified.</summary>
public sealed record KeygenLicenceFile(string Encoded, string Signature, string Algorithm);

/// <summary>Takes a licence file's text apart.</summary>
public static class KeygenLicenceFileParser
{
    private const string Begin = "-----BEGIN LICENSE FILE-----";
    private const string End = "-----END LICENSE FILE-----";

    /// <summary>False for text that is not a licence file; never throws for bad text.</summary>
    public static bool TryParse(string? text, out KeygenLicenceFile? file)
    {
        file = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var body = text.Replace(Begin, string.Empty, StringComparison.Ordinal)
            .Replace(End, string.Empty, StringComparison.Ordinal);
        body = string.Concat(body.Where(c => !char.IsWhiteSpace(c)));
        try
        {
            using var json = JsonDocument.Parse(Convert.FromBase64String(body));
            var root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("enc", out var enc) || enc.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("sig", out var sig) || sig.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("alg", out var alg) || alg.ValueKind != JsonValueKind.String)
                return false;
            file = new KeygenLicenceFile(enc.GetString()!, sig.GetString()!, alg.GetString()!);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }
    }
}
