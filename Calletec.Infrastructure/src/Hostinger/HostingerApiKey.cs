/*
 * A Hostinger API token, held so it can be passed around without being shown: printing it gives
 * only a fingerprint, and only the internal Reveal hands out the text.
 */
namespace Calletec.Infrastructure.Hostinger;

public readonly struct HostingerApiKey : IEquatable<HostingerApiKey>
{
    private readonly string? _value;

    public HostingerApiKey(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
            throw new ArgumentException("A Hostinger API token cannot be blank.", nameof(value));
        _value = trimmed;
    }

    public static HostingerApiKey None => default;

    public bool HasValue => !string.IsNullOrEmpty(_value);

    public string Fingerprint => _value is null ? "(no token)" : string.Concat(_value.AsSpan(0, Math.Min(_value.Length, 4)), "…");

    internal string Reveal() => _value ?? string.Empty;

    public bool Equals(HostingerApiKey other) => string.Equals(_value, other._value, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is HostingerApiKey other && Equals(other);

    public override int GetHashCode() => _value is null ? 0 : StringComparer.Ordinal.GetHashCode(_value);

    public override string ToString() => Fingerprint;
}
