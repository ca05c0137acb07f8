namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// The characters the generate script's batch reader breaks a prompt line on.
/// </summary>
public static class PromptLineBoundaries
{
    public const string Characters =
        "\n\r\f\v" +
        "\u001C\u001D\u001E\u0085" +
        "\u2028\u2029";

    private static readonly System.Buffers.SearchValues<char> Set =
        System.Buffers.SearchValues.Create(Characters.AsSpan());

    /// <summary>
    /// The index of the first boundary character, or -1.
    /// </summary>
    public static int IndexOfAny(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        return value.AsSpan().IndexOfAny(Set);
    }

    public static bool ContainsAny(string value) => IndexOfAny(value) >= 0;

    /// <summary>
    /// For callers that filter one character at a time and so cannot call
    /// <see cref="IndexOfAny(string)"/>.
    /// </summary>
    public static bool Is(char value) => Characters.Contains(value, StringComparison.Ordinal);
}
