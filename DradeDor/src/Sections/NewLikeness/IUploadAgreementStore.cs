/*
 * Stores and recalls, per likeness id, the reader's consent to send that likeness to the cloud.
 * Implementers must supply Find, Record and Forget, while the other members have default bodies.
 * TryFind by default always returns true, with a null acceptance when nothing is on file, and only
 * an override can report an unreadable record. Adopt copies a draft's acceptance to the trained
 * likeness's id with the account id replaced. The set-aside and retirement defaults report
 * nothing, and Retire throws NotSupportedException unless overridden.
 */
using DradeDor.Sections.CloudRegion;

namespace DradeDor.Sections.NewLikeness;

/// <summary>Records, and recalls, the reader's agreement that a likeness may be sent to the cloud.</summary>
public interface IUploadAgreementStore
{
    /// <summary>The acceptance recorded for that likeness, if the reader has agreed to the one in hand.</summary>
    CloudAgreementAcceptance? Find(string likenessId);

    /// <summary>Files the acceptance for that likeness; whether it is now on file.</summary>
    /// <param name="likenessId">The draft, or the id the trained likeness will wear.</param>
    bool Record(string likenessId, CloudAgreementAcceptance acceptance);

    /// <summary>Forgets that likeness, so the next movement of its bytes asks again from nothing.</summary>
    bool Forget(string likenessId);

    /// <summary>
    /// What is on file for that likeness. <c>false</c> when it could not be read.
    /// </summary>
    bool TryFind(string likenessId, out CloudAgreementAcceptance? acceptance) =>
        (acceptance = Find(likenessId)) is not null || true;

    /// <summary>The recorded answer, whichever draft filed it, under the one id the result will wear.</summary>
    bool Adopt(string draftLikenessId, string trainedLikenessId, string accountId)
    {
        // A null or blank account id throws before any lookup is made.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // Returns false when the draft's record cannot be read, and true with nothing written when
        // the draft has no acceptance. Otherwise it returns Record's result for a copy whose
        // AccountId is replaced, and the draft's own record is left in place.
        return TryFind(draftLikenessId, out CloudAgreementAcceptance? acceptance) &&
            (acceptance is null || Record(trainedLikenessId, acceptance with { AccountId = accountId }));
    }

    /// <summary>Deletes one set-aside record; <c>false</c> when nothing was deleted.</summary>
    bool DeleteSetAside(string name) => false;

    /// <summary>Set-aside records with each one's set-aside time.</summary>
    System.Collections.Generic.IReadOnlyList<SetAsideAgreementRecord> SetAsideRecords()
        => System.Array.Empty<SetAsideAgreementRecord>();

    /// <summary>Records that one likeness is retired, where the store supports it.</summary>
    /// <param name="at">When it was retired.</param>
    bool Retire(string likenessId, System.DateTimeOffset at) =>
        throw new System.NotSupportedException("This agreement store does not record retirements.");

    /// <summary>What is on file as retired, by likeness id, with when each was retired.</summary>
    System.Collections.Generic.IReadOnlyDictionary<string, System.DateTimeOffset> Retired()
        => new System.Collections.Generic.Dictionary<string, System.DateTimeOffset>(0);
}
/// <summary>
/// SetAsideAtUtc may be null when the time a record was set aside is not known.
/// </summary>
public sealed record SetAsideAgreementRecord(string Name, System.DateTimeOffset? SetAsideAtUtc);
