/*
 * Holds an access token, an optional refresh token and an optional expiry as an immutable value.
 * The constructor trims and validates the values, so any token built through it has a non-blank
 * access token. The default value stands for no connection. Display members, ToString and the
 * debugger only ever show the fingerprint, and the raw strings leave only through the two internal
 * Reveal methods.
 */
using System.Diagnostics;
using System.Globalization;

namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// A Hostinger account's access token and optional refresh token, held in memory only. Calletec never
/// renders the access or refresh token itself. The type does not serialize.
/// </summary>
[DebuggerDisplay("{Fingerprint,nq}")]
public readonly struct HostingerOAuthToken : IEquatable<HostingerOAuthToken>
{
    private const string NoneText = "(no token)";

    private readonly string? _accessToken;
    private readonly string? _refreshToken;
    private readonly DateTimeOffset? _expiresAt;

    public HostingerOAuthToken(string accessToken, string? refreshToken, DateTimeOffset? expiresAt)
    {
        ArgumentNullException.ThrowIfNull(accessToken);
        var trimmed = accessToken.Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("A Hostinger access token cannot be blank.", nameof(accessToken));
        }

        _accessToken = trimmed;
        // A blank or whitespace refresh token is stored as null, and any other value is trimmed.
        _refreshToken = string.IsNullOrWhiteSpace(refreshToken) ? null : refreshToken.Trim();
        _expiresAt = expiresAt;
    }

    /// <summary>The zero value: no account is connected.</summary>
    public static HostingerOAuthToken None => default;

    /// <summary>
    /// Constructed tokens always have a non-empty access token, so this is false only for the
    /// default value, None.
    /// </summary>
    public bool HasValue => !string.IsNullOrEmpty(_accessToken);

    /// <summary>
    /// Non reversible short form for trust and error surfaces: at most the first eight characters
    /// of the access token and an ellipsis, or a fixed text when none is set. Never renders the
    /// access token or refresh token itself. The type intentionally does not serialize.
    /// </summary>
    public string Fingerprint
    {
        get
        {
            if (string.IsNullOrEmpty(_accessToken))
            {
                return NoneText;
            }
            // For an access token "abcdefghijk", take is 8 and the result is "abcdefgh…".
            var take = Math.Min(_accessToken.Length, 8);
            return string.Concat(_accessToken.AsSpan(0, take), "…");
        }
    }

    /// <summary>Trust-surface description that never divulges the access or refresh token.</summary>
    public string Describe() => HasValue
        ? string.Format(CultureInfo.InvariantCulture, "Hostinger token {0} is set.", Fingerprint)
        : "No Hostinger account is connected.";

    /// <summary>
    /// When the access token expires, or <see langword="null"/> when Hostinger did not say.
    /// </summary>
    public DateTimeOffset? ExpiresAt => _expiresAt;

    // The single place the OAuth access token leaves this type.
    internal string RevealAccessToken() => _accessToken ?? string.Empty;

    // The single place the refresh token leaves this type.
    internal string? RevealRefreshToken() => _refreshToken;

    /// <summary>
    /// All three fields must match ordinally, so two tokens with the same access token but
    /// different expiries are not equal.
    /// </summary>
    public bool Equals(HostingerOAuthToken other) =>
        string.Equals(_accessToken, other._accessToken, StringComparison.Ordinal) &&
        string.Equals(_refreshToken, other._refreshToken, StringComparison.Ordinal) &&
        _expiresAt == other._expiresAt;

    public override bool Equals(object? obj) => obj is HostingerOAuthToken other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(_accessToken, _refreshToken, _expiresAt);

    public static bool operator ==(HostingerOAuthToken left, HostingerOAuthToken right) => left.Equals(right);

    public static bool operator !=(HostingerOAuthToken left, HostingerOAuthToken right) => !left.Equals(right);

    /// <summary>Shows only the redacted fingerprint, so logging never leaks the access token.</summary>
    public override string ToString() => Fingerprint;
}
