/*
 * Accepts a signature body in either of two shapes and normalises it to the 64 signature bytes,
 * returning null for anything else.
 */
using System.Text;

namespace DradeDor.Update;

/// <summary>
/// What a signature file may hold: the 64 raw Ed25519 signature bytes, or the base64 of them with
/// surrounding whitespace allowed, and nothing else.
/// </summary>
internal static class ReleaseIndexSignature
{
    /// <summary>
    /// The signature off its file, or null when it is neither form.
    /// </summary>
    public static byte[]? TryDecode(byte[] body)
    {
        if (body is null || body.Length == 0)
        {
            return null;
        }

        // A 64-byte body is taken as raw bytes without decoding; base64 of 64 bytes is 88
        // characters long, so the two shapes cannot be confused.
        if (body.Length == 64)
        {
            return body;
        }

        string text;
        try
        {
            text = Encoding.UTF8.GetString(body).Trim();
        }
        catch (ArgumentException)
        {
            return null;
        }

        try
        {
            byte[] raw = Convert.FromBase64String(text);
            // Base64 that decodes to the wrong length, say 32 bytes, is still refused.
            return raw.Length == 64 ? raw : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
