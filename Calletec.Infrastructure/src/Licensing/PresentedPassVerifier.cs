/*
 * Verifies the paid pass a rented run presents: a signed licence file, read with the same offline
 * verifier as the licence itself (signature under the vendor's key, then the payload, its start
 * and its end on the time the caller passes). A pass is not bound to the card it is shown on, so
 * no machine is asked of it. WithEmbeddedKey holds no vendor key (none is in this tree), so no
 * pass verifies and every rented run is refused.
 */
using Calletec.Core.Licensing;
using Calletec.Core.Licensing.Ed25519;
using Calletec.Core.Licensing.Keygen;

namespace Calletec.Infrastructure.Licensing;

public sealed class PresentedPassVerifier : IPresentedPassVerifier
{
    private readonly ILicenceVerifier _verifier;

    public PresentedPassVerifier(ILicenceVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        _verifier = verifier;
    }

    public static PresentedPassVerifier WithEmbeddedKey(IEd25519SignatureAlgorithm algorithm)
        => new(LicenceVerifier.WithEmbeddedKey(algorithm));

    public PresentedPassVerification Verify(string certificateText, DateTimeOffset nowUtc)
    {
        if (!KeygenLicenceFileParser.TryParse(certificateText, out var file) || file is null)
            return new PresentedPassVerification(PresentedPassVerdict.Unverifiable);

        var verification = _verifier.Verify(file, string.Empty, nowUtc);
        if (!verification.SignatureVerified || verification.Payload is null)
            return new PresentedPassVerification(PresentedPassVerdict.Unverifiable);
        if (verification.Status == LicenceStatus.NotYetValid)
            return new PresentedPassVerification(PresentedPassVerdict.NotYetValid, verification.Payload);
        if (verification.Status == LicenceStatus.Expired)
            return new PresentedPassVerification(PresentedPassVerdict.Expired, verification.Payload);
        return new PresentedPassVerification(PresentedPassVerdict.Verified, verification.Payload);
    }
}
