/*
 * The launch pass of record retention: the consent records past their hold (RetirementJournal.cs),
 * then the set-aside upload agreements past theirs.
 */
using Calletec.Infrastructure.Consent;
using DradeDor.Sections.NewLikeness;

namespace DradeDor.Sections.Retirement;

public static partial class RecordRetention
{
    /// <summary>Applies retention to consent records and to set-aside upload agreements.</summary>
    public static void Keep(
        IRetirementJournal journal,
        IPicturedConsentStore? consent,
        IUploadAgreementStore agreements,
        TimeProvider clock)
    {
        Keep(journal, consent, clock);
        SetAsideAgreementRetention.Prune(agreements, clock.GetUtcNow());
    }
}
