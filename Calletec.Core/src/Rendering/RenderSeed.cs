/*
 * The seed a likeness's first-look and comparison renders are drawn with, derived from the
 * likeness's name so the same likeness always gets the same pictures to compare: the first four
 * bytes of the SHA-256 of the name's UTF-8, read as an unsigned number.
 */
namespace Calletec.Core.Rendering;

public static class RenderSeed
{
    public static long Derive(string? likenessName)
    {
        var digest = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes((likenessName ?? string.Empty).Trim()));
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(digest);
    }
}
