/*
 * The paid pass this computer can present to a rented card: the certificate kept in the licence
 * store, presented only when it verifies at the moment asked. No pass, or one that does not
 * verify, is refused with the reason the run is told.
 */
using Calletec.Core.Licensing;

namespace Calletec.Infrastructure.Licensing;

public sealed class StoredPaidPassSource : IPaidPassSource
{
    private readonly ILicenceStore _store;
    private readonly IPresentedPassVerifier _verifier;

    public StoredPaidPassSource(ILicenceStore store, IPresentedPassVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(verifier);
        _store = store;
        _verifier = verifier;
    }

    public PaidPassReading Read(DateTimeOffset nowUtc)
    {
        if (_store.Current is not { Length: > 0 } certificate)
            return PaidPassReading.Refused(EntitlementRefusalReason.RentedRunNeedsPaidPass);

        return _verifier.Verify(certificate, nowUtc).Verdict switch
        {
            PresentedPassVerdict.Verified => PaidPassReading.Present(certificate),
            PresentedPassVerdict.Expired => PaidPassReading.Refused(EntitlementRefusalReason.PresentedPassExpired),
            PresentedPassVerdict.NotYetValid => PaidPassReading.Refused(EntitlementRefusalReason.PresentedPassNotYetValid),
            _ => PaidPassReading.Refused(EntitlementRefusalReason.PresentedPassUnverifiable),
        };
    }
}
