/*
 * Wraps a RunPod API key so that printing, formatting, debugging or comparing it never exposes the
 * value: ToString, Describe and the debugger view all go through Fingerprint, and only the
 * internal Reveal hands out the text. Values are trimmed and must start with the prefix. TryParse
 * and FromEnvironment turn a bad or absent value into None instead of an exception.
 */
using System.Diagnostics;
using System.Globalization;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// A RunPod API key, held so it can be passed around without ever being spoken aloud.
/// </summary>
/// <remarks>
/// It stops at the obvious things: a log line, <see cref="System.String.Format(string, object?)"/>,
/// a stack trace, an exception message. It is not tamper resistance, and does not pretend
/// to be. There is no implicit conversion back to <see cref="string"/>. The only way out is
/// <see cref="HasValue"/> followed by the internal <see cref="Reveal"/>, which is not part of the public surface.
/// </remarks>
[DebuggerDisplay("{Fingerprint,nq}")]
public readonly struct RunPodApiKey : IEquatable<RunPodApiKey>
{
    /// <summary>The key's mandatory prefix.</summary>
    public const string Prefix = "rpa_";

    /// <summary>How many characters after the prefix the <see cref="Fingerprint"/> shows.</summary>
    private const int FingerprintTail = 4;

    /// <summary>What <see cref="Fingerprint"/> says when no key is set.</summary>
    private const string NoneText = "(no key)";

    /// <summary>
    /// Null only in None, the default value; every constructed key holds a trimmed, non-empty
    /// string starting with the prefix. Fingerprint shows at most its first eight characters and
    /// then an ellipsis, so a key of just "rpa_" shows "rpa_…".
    /// </summary>
    private readonly string? _value;

    /// <summary>Wraps a key's value.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> is null.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="value"/> is blank or does not start with <c>rpa_</c>.
    /// </exception>
    public RunPodApiKey(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Whitespace around a pasted key is dropped before both checks, so a run of spaces is
        // refused as blank and the stored key has none.
        string trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("A RunPod API key cannot be blank.", nameof(value));
        }

        // The shape check is deliberately cheap and deliberately narrow: it refuses a value
        // that could not possibly be what it claims to be, rather than a value that might be.
        if (!trimmed.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // The prefix check is ordinal and so case-sensitive: "RPA_" is refused. The message
            // names the prefix but never echoes the value.
            throw new ArgumentException(
                $"A RunPod API key starts with '{Prefix}'. The supplied value does not.",
                nameof(value));
        }

        _value = trimmed;
    }

    /// <summary>No key. Equal to <c>default(RunPodApiKey)</c>.</summary>
    public static RunPodApiKey None => default;

    /// <summary>Whether a key is actually set.</summary>
    public bool HasValue => !string.IsNullOrEmpty(_value);

    /// <summary>
    /// What it is safe to show of the key: the prefix and the four characters after it, or
    /// <c>(no key)</c> when none is set.
    /// </summary>
    public string Fingerprint =>
        string.IsNullOrEmpty(_value)
            ? NoneText
            : string.Concat(_value.AsSpan(0, Math.Min(_value.Length, Prefix.Length + FingerprintTail)), "…");

    /// <summary>The key itself, for the request that has to carry it.</summary>
    /// <exception cref="InvalidOperationException">No key is set.</exception>
    internal string Reveal() =>
        _value ?? throw new InvalidOperationException("No RunPod API key is set. Check HasValue before revealing.");

    /// <summary>Returns the fingerprint, never the key. This type never prints itself raw.</summary>
    public override string ToString() => Fingerprint;

    /// <inheritdoc />
    public bool Equals(RunPodApiKey other) => string.Equals(_value, other._value, StringComparison.Ordinal);

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is RunPodApiKey other && Equals(other);

    /// <inheritdoc />
    public override int GetHashCode() => _value is null ? 0 : StringComparer.Ordinal.GetHashCode(_value);

    /// <inheritdoc />
    public static bool operator ==(RunPodApiKey left, RunPodApiKey right) => left.Equals(right);

    /// <inheritdoc />
    public static bool operator !=(RunPodApiKey left, RunPodApiKey right) => !left.Equals(right);

    /// <summary>
    /// Reads a key without throwing on a bad one.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> and the key if the value has the right shape; otherwise
    /// <see langword="false"/> and <see cref="None"/>. The value is assigned on every path.
    /// </returns>
    public static bool TryParse(string? value, out RunPodApiKey key)
    {
        key = None;

        // A null is answered directly; every other bad value goes through the constructor and its
        // ArgumentException.
        if (value is null)
        {
            return false;
        }

        try
        {
            key = new RunPodApiKey(value);
            return true;
        }
        catch (ArgumentException)
        {
            // Blank and wrongly prefixed values both land here and give None, so the caller learns
            // only that the value was unusable.
            return false;
        }
    }

    /// <summary>
    /// Reads a key from the environment, if one is set in it.
    /// </summary>
    /// <remarks>
    /// An environment variable is readable by anything running as the same user and inherited by
    /// child processes, so it is the weakest place a key can come from.
    /// </remarks>
    public static RunPodApiKey FromEnvironment(string variable = "RUNPOD_API_KEY")
    {
        // Only the variable's name is validated; its content is never thrown on.
        ArgumentException.ThrowIfNullOrWhiteSpace(variable);

        // An unset variable and a malformed one both yield None, so a caller cannot tell them
        // apart and can only check HasValue.
        return TryParse(System.Environment.GetEnvironmentVariable(variable), out RunPodApiKey key) ? key : None;
    }

    /// <summary>
    /// What it is safe to say about whether a key is set, for a screen that has to say something rather
    /// than go silent.
    /// </summary>
    public string Describe() =>
        HasValue ? string.Format(CultureInfo.InvariantCulture, "Key {0} is set.", Fingerprint) : "No key is set.";
}
