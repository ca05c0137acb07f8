/*
 * What the licence verifiers hand back: a licence file's verification and its signed payload, a
 * presented pass's verification, the paid pass read for a rented run, and a plane admission.
 */
namespace Calletec.Core.Licensing;

/// <summary>The feature ids a licence includes; IsEverything includes every feature.</summary>
public sealed record LicenceCapabilities(IReadOnlyList<string> Features, bool IsEverything = false)
{
    public static LicenceCapabilities None { get; } = new([]);

    public bool Includes(string featureId) => IsEverything || Features.Contains(featureId, StringComparer.Ordinal);
}

/// <summary>The term a pass was sold for: its name as shown and its length in days (null for no end).</summary>
public sealed record LicenceTerm(string DisplayName, int? Days);

/// <summary>How long an ended pass keeps working before it stops.</summary>
public static class LicenceGrace
{
    public static TimeSpan Default { get; } = TimeSpan.FromDays(7);
}

/// <summary>The signed content of a licence.</summary>
public sealed record LicencePayload
{
    public string? LicenceId { get; init; }

    public DateTimeOffset IssuedAtUtc { get; init; }

    /// <summary><see cref="DateTimeOffset.MaxValue"/> for a licence with no end.</summary>
    public DateTimeOffset ExpiresAtUtc { get; init; } = DateTimeOffset.MaxValue;

    public LicenceTerm Term { get; init; } = new(string.Empty, null);

    public LicenceCapabilities Capabilities { get; init; } = LicenceCapabilities.None;
}

/// <summary>A licence file's verification on this machine at a time.</summary>
public sealed record LicenceVerification(
    bool SignatureVerified,
    LicencePayload? Payload,
    bool BoundToThisMachine,
    LicenceStatus Status);

/// <summary>A presented pass's verification.</summary>
public sealed record PresentedPassVerification(PresentedPassVerdict Verdict, LicencePayload? Payload = null)
{
    public bool IsVerified => Verdict == PresentedPassVerdict.Verified;
}

/// <summary>The paid pass read for a rented run: its text when it can be presented, else why not.</summary>
public sealed record PaidPassReading(bool CanPresent, EntitlementRefusalReason Refusal, string? CertificateText)
{
    public static PaidPassReading Refused(EntitlementRefusalReason reason) => new(false, reason, null);

    public static PaidPassReading Present(string certificateText) => new(true, EntitlementRefusalReason.None, certificateText);
}

/// <summary>Whether a plane admission ticket admits, and why not.</summary>
public sealed record PlaneAdmission(bool Admitted, EntitlementRefusalReason Reason)
{
    public static PlaneAdmission Refused { get; } = new(false, EntitlementRefusalReason.PlaneAdmissionRefused);
}
