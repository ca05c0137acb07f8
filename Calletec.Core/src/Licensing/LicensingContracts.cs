/*
 * Licensing vocabulary: why an entitlement is refused, stored licence text with a change event,
 * and verifiers for a licence file, a presented pass and plane admission. It also covers the
 * machine fingerprint and the paid pass source. Every verifier and the pass source take the
 * current UTC time as an argument rather than reading a clock themselves.
 */
namespace Calletec.Core.Licensing;

/// <summary>
/// Why an entitlement was refused.
/// </summary>
public enum EntitlementRefusalReason
{
    /// <summary>
    /// None is the zero value and means nothing was refused.
    /// </summary>
    None,
    NotLicensed,
    Expired,
    NotYetValid,
    WrongMachine,
    Unverifiable,
    NotInThisPass,
    RentedRunNeedsPaidPass,
    PresentedPassUnverifiable,
    PresentedPassComplimentary,
    PresentedPassExpired,
    PresentedPassNotYetValid,
    PlaneAdmissionRefused,
}

public interface ILicenceStore
{
    string? Current { get; }

    void Save(string certificateText);

    void Clear();

    event EventHandler? Changed;
}

public interface ILicenceVerifier
{
    LicenceVerification Verify(Keygen.KeygenLicenceFile file, string machineFingerprint, DateTimeOffset nowUtc);
}

public interface IMachineFingerprint
{
    string Current { get; }
}

public interface IPaidPassSource
{
    PaidPassReading Read(DateTimeOffset nowUtc);
}

public interface IPlaneAdmissionVerifier
{
    PlaneAdmission Verify(string ticket, DateTimeOffset nowUtc);
}

public interface IPresentedPassVerifier
{
    PresentedPassVerification Verify(string certificateText, DateTimeOffset nowUtc);
}

public enum LicenceStatus
{
    Valid,
    Tampered,
    WrongKey,
    Expired,
    GracePeriod,
    NotYetValid,
}

public enum PresentedPassVerdict
{
    Verified,
    Unverifiable,
    NotEntitledToRentedRuns,
    Expired,
    NotYetValid,
}
