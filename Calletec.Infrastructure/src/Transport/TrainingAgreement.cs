/*
 * Records a run's training road and the member's signed agreement as string parameters on a
 * JobRequest, and reads and checks them back. Every writer copies the parameter dictionary with
 * ordinal keys and returns a new request through a record with-expression, so the caller's
 * dictionary is not modified. TryReadRoad and TryReadAgreement decode the parameters.
 * EnsureAgreementCarried turns a missing, local-only or mismatched agreement into
 * TrainingAgreementNotCarriedException, and Without removes all four keys again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.Transport;

/// <summary>
/// A member's carrying of the agreement on New likeness into a remote run.
/// </summary>
/// <remarks>
/// A missing carrying fails closed — a run without it must never train remotely.
/// </remarks>
public sealed record TrainingAgreement(string WordingVersion, DateTimeOffset AcceptedAt, string AccountId);

/// <summary>
/// Reading and writing a training or render run's training road choice on its job
/// request.
/// </summary>
public static class TrainingRoadParameters
{
    /// <summary>Request parameter key; absent means the run keeps its original destination.</summary>
    public const string Road = "trainingRoad";

    /// <summary>Parameter value: train on this computer's own GPU.</summary>
    public const string ThisComputer = "this-computer";

    /// <summary>Parameter value: train on Calletec Secure Cloud's rented card.</summary>
    public const string RentedCard = "rented-card";

    /// <summary>Carrying parameter: which version of the agreement wording was shown.</summary>
    public const string AgreementVersion = "agreementVersion";

    /// <summary>Carrying parameter: when the member ticked the agreement (round trip format).</summary>
    public const string AgreementAcceptedAt = "agreementAcceptedAt";

    /// <summary>Carrying parameter: the Secure Cloud account named in the agreement.</summary>
    public const string AgreementAccount = "agreementAccount";

    /// <summary>
    /// Version suffix for a local-only carrying, which cannot ride a remote road.
    /// </summary>
    public const string LocalOnlyVersionSuffix = "-local";

    /// <summary>The member's words when a rented-card run lacks its carrying.</summary>
    public const string AgreementNotCarriedRefusal =
        "Photographs go to a rented card only after the agreement on New likeness is ticked for " +
        "the run. Start the run from New likeness, or train it on this computer.";

    /// <summary>Whether the request names a training run the road applies to.</summary>
    public static bool IsTraining(string kind) =>
        string.Equals(kind, "train-pipeline", StringComparison.Ordinal);

    /// <summary>Copies the request with the named road recorded, replacing any earlier one.</summary>
    public static JobRequest WithRoad(JobRequest request, bool rented)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The indexer replaces any earlier road: true writes rented-card and false writes
        // this-computer.
        var parameters = new Dictionary<string, string>(request.Parameters, StringComparer.Ordinal)
        {
            [Road] = rented ? RentedCard : ThisComputer,
        };
        return request with { Parameters = parameters };
    }

    /// <summary>Copies the request with the member's agreement carrying recorded.</summary>
    public static JobRequest WithAgreement(JobRequest request, TrainingAgreement agreement)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(agreement);
        // Blank versions and accounts are refused here because TryReadAgreement rejects the same
        // blanks, so whatever this method writes can be read back.
        ArgumentException.ThrowIfNullOrWhiteSpace(agreement.WordingVersion);
        ArgumentException.ThrowIfNullOrWhiteSpace(agreement.AccountId);
        // The acceptance time is written in the round-trip "O" format, the same format
        // TryReadAgreement parses exactly, so the offset and fractional seconds survive.
        var parameters = new Dictionary<string, string>(request.Parameters, StringComparer.Ordinal)
        {
            [AgreementVersion] = agreement.WordingVersion,
            [AgreementAcceptedAt] = agreement.AcceptedAt.ToString("O", CultureInfo.InvariantCulture),
            [AgreementAccount] = agreement.AccountId,
        };
        return request with { Parameters = parameters };
    }

    /// <summary>
    /// Reads the named road; <c>false</c> when absent or not a road Calletec knows, which
    /// the caller treats as the pre-road round trip.
    /// </summary>
    public static bool TryReadRoad(
        IReadOnlyDictionary<string, string> parameters,
        out bool rented)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // rented is cleared first, so it reads false on every false return. An unknown value such
        // as "cloud" returns false; it is not treated as this-computer.
        rented = false;
        if (!parameters.TryGetValue(Road, out var value))
            return false;
        if (string.Equals(value, RentedCard, StringComparison.Ordinal))
        {
            rented = true;
            return true;
        }
        return string.Equals(value, ThisComputer, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads the member's agreement carrying; <c>false</c> when it is absent or incomplete.
    /// </summary>
    public static bool TryReadAgreement(
        IReadOnlyDictionary<string, string> parameters,
        out TrainingAgreement? agreement)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        agreement = null;
        // All three keys must be present, and the time must parse exactly in the "O" format. A
        // time written in any other format makes the whole agreement read as absent.
        if (!parameters.TryGetValue(AgreementVersion, out var version) || string.IsNullOrWhiteSpace(version)
            || !parameters.TryGetValue(AgreementAccount, out var account) || string.IsNullOrWhiteSpace(account)
            || !parameters.TryGetValue(AgreementAcceptedAt, out var acceptedText)
            || !DateTimeOffset.TryParseExact(
                acceptedText, "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var acceptedAt))
            return false;
        agreement = new TrainingAgreement(version, acceptedAt, account);
        return true;
    }

    /// <summary>
    /// Throws <see cref="TrainingAgreementNotCarriedException"/> unless the run carries a
    /// complete remote-road agreement; the local-only wording is refused the same way as a
    /// missing one.
    /// </summary>
    public static void EnsureAgreementCarried(JobRequest request) =>
        EnsureAgreementCarried(request, signedInAccount: null);

    /// <summary>
    /// Throws <see cref="TrainingAgreementNotCarriedException"/> unless the run carries a
    /// complete remote-road agreement. When <paramref name="signedInAccount"/> is given the
    /// agreement must name that same account — a carrying signed by another account is the
    /// same as a missing one.
    /// </summary>
    public static void EnsureAgreementCarried(JobRequest request, string? signedInAccount)
    {
        ArgumentNullException.ThrowIfNull(request);
        // && binds tighter than ||, so this throws in three cases: the agreement is absent; its
        // version ends in "-local", for example "v2-local"; or a non-blank signed-in account
        // differs from the agreement's account under an ordinal, case-sensitive comparison. The
        // null-forgiving operator is reached only after a successful read.
        if (!TryReadAgreement(request.Parameters, out var agreement) || agreement!.WordingVersion.EndsWith(LocalOnlyVersionSuffix, StringComparison.Ordinal)
            || !string.IsNullOrWhiteSpace(signedInAccount)
            && !string.Equals(agreement.AccountId, signedInAccount, StringComparison.Ordinal))
            throw new TrainingAgreementNotCarriedException();
    }

    /// <summary>Copies the request with the road and agreement parameters removed — the pre-road round trip.</summary>
    public static JobRequest Without(JobRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        string[] carried = [Road, AgreementVersion, AgreementAcceptedAt, AgreementAccount];
        // When none of the four keys is present, the same request instance is returned unchanged.
        // Otherwise a copy is made and the keys are removed from it.
        if (!Array.Exists(carried, request.Parameters.ContainsKey))
            return request;
        var parameters = new Dictionary<string, string>(request.Parameters, StringComparer.Ordinal);
        foreach (var key in carried)
            parameters.Remove(key);
        return request with { Parameters = parameters };
    }
}
