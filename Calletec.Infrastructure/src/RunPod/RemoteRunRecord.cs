/*
 * Keeps in one place the parameter names and helpers that describe a job submitted to a remote GPU
 * endpoint. Submitted builds the journal's submission row, writing the endpoint, the restricted
 * key's fingerprint and, when known, the remote job id beside caller-supplied extras.
 * IsRentedSubmission recognises such a row by its endpoint value. WithCard and TryReadCard write
 * and read a card together with the pool it belongs to. BalanceCeilingOf and
 * WithBalanceCeilingAtEstimate write and read the ceiling flag on a JobRequest.
 */
using System.Diagnostics.CodeAnalysis;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Everything a durable submission record names for a job handed to a rented cloud GPU - the
/// endpoint it was handed to, and whatever the remote service returned - in one place, so the
/// train executor and the recovery path cannot drift apart on a key name: the whole point of
/// the record is that it survives the process.
///
/// <para>
/// A record also names <em>which kind</em> of cloud job it was - a training run's parameters
/// travel with it like anything else worth recovering, since without them what is running
/// cannot be told apart from what came before it. Nothing naming a credential is ever recorded
/// in text: only the restricted key's fingerprint is written.
/// </para>
/// </summary>
public static class RemoteRunRecord
{
    /// <summary>
    /// The job kind a rented <b>training</b> run is recorded under. These two names are how a
    /// train is told on screen from a render that merely handed a remote job id to the same
    /// places - they must not collide.
    /// </summary>
    public const string TrainJobKind = "remote-train";

    /// <summary>
    /// The job kind a rented <b>render</b> is recorded under, so a render survives a restart the
    /// same way a train does rather than silently re-queueing from nothing. A render and
    /// a train are different kinds of work, so they must not share a kind name: they are recorded,
    /// listed, and recovered independently.
    /// </summary>
    public const string RenderJobKind = "remote-render";

    /// <summary>
    /// The one endpoint a rented record is scoped to - recovery only ever follows submissions
    /// made under the key for the endpoint it reads. A record is otherwise recognisable only by
    /// <see cref="EndpointIdKey"/>.
    /// </summary>
    public const string EndpointIdKey = "endpointId";

    /// <summary>
    /// The restricted RunPod key's <b>fingerprint</b> (see <see cref="RunPodApiKey.Fingerprint"/>),
    /// never its text. The journal is a plaintext audit file; the full management key and the
    /// per-part job key coexisting in it is the conflation this split exists to
    /// remove. The fingerprint is non-sensitive and is what proves which key a job was handed
    /// under.
    /// </summary>
    public const string RestrictedKeyKey = "restrictedKey";

    /// <summary>
    /// The identifier the remote service returned at submission, which is all that later polls
    /// ask about.
    /// </summary>
    public const string RemoteJobIdKey = "remoteJobId";

    /// <summary>
    /// The balance-ceiling <b>setting</b> a job was submitted under. Rented renders are prepaid up
    /// front, so a job cannot be skipped outright when the balance already sits at or below the
    /// configured floor - instead it submits at a ceiling of its own with this caller's declared
    /// estimate as that ceiling. The setting only ever says "too low" or "not too low"
    /// once submitted; what that ceiling is does not outlive the submission, because there is no
    /// spend left for anything to compare a balance against. The key defaults to absence rather
    /// than a false value: a job submitted before ceilings were a setting carries no ceiling and
    /// keeps its verdict.
    /// </summary>
    public const string BalanceCeilingKey = "rented.balanceCeiling";

    /// <summary>
    /// The value of <see cref="BalanceCeilingKey"/> once the caller's own declared estimate has
    /// been submitted in place of the configured floor - see
    /// <see cref="RentedBalanceCeiling.Estimate"/>.
    /// </summary>
    public const string BalanceCeilingEstimate = "estimate";

    /// <summary>
    /// The GPU card a rented train run is submitted with: one endpoint offers both WAN
    /// 2.2 training paths, and the architecture points the WAN 14B run at a pod with enough
    /// GPU memory to hold the high and low pair - so a separately-chosen pool is what carries
    /// that choice to the cloud executor.
    /// Both keys travel together: naming a card is meaningless without the endpoint whose card
    /// list it belongs to, and <see cref="TryReadCard"/> refuses one without the other.
    ///
    /// <para>
    /// Written only when a submission actually chose one - the 5B default job carries neither
    /// key, so its recorded parameters (and the fingerprint of them) are unchanged by this
    /// addition rather than quietly gaining a row a future TOML omission could confuse with an
    /// explicit choice of the default.
    /// </para>
    /// </summary>
    public const string CardKey = "rented.card";

    /// <summary>
    /// The endpoint a train run's <see cref="CardKey"/> was chosen from - what makes the card id
    /// recordable at all: card ids are scoped to one endpoint's pool and mean nothing anywhere
    /// else, so one without the other is an ambient guess rather than a choice.
    /// </summary>
    public const string PoolKey = "rented.pool";

    /// <summary>
    /// <paramref name="parameters"/> extended with <paramref name="choice"/>'s card - a
    /// copy, never the caller's map. Returns <paramref name="parameters"/> unchanged when there is
    /// no choice, so a job submitted anywhere but the WAN 14B train picker carries exactly the
    /// parameters it always did.
    /// </summary>
    public static IReadOnlyDictionary<string, string> WithCard(
        IReadOnlyDictionary<string, string> parameters,
        RentedGpuChoice? choice)
    {
        // A null map throws, even when choice is null and the map would have been returned
        // unchanged.
        ArgumentNullException.ThrowIfNull(parameters);

        if (choice is null)
        {
            // Returns the caller's own instance, not a copy, when there is no card to add.
            return parameters;
        }

        // The copy always uses an ordinal comparer, whatever comparer the input map had, and any
        // card or pool already present is overwritten.
        return new Dictionary<string, string>(parameters, StringComparer.Ordinal)
        {
            [CardKey] = choice.Card,
            [PoolKey] = choice.Pool,
        };
    }

    /// <summary>
    /// A job's recorded card (<see cref="WithCard"/>), when it names one. A card recorded without
    /// its endpoint - a hand-edited journal row, a parameters map built elsewhere - is treated as
    /// none at all rather than a card with nowhere to go.
    /// </summary>
    public static bool TryReadCard(
        IReadOnlyDictionary<string, string>? parameters,
        [NotNullWhen(true)] out RentedGpuChoice? choice)
    {
        // Cleared first so that every false return leaves choice null, as NotNullWhen promises.
        choice = null;

        // Both keys must be present and non-blank; a card without a pool, or a pool without a
        // card, reads as no choice.
        if (parameters is null
            || !parameters.TryGetValue(CardKey, out string? card)
            || string.IsNullOrWhiteSpace(card)
            || !parameters.TryGetValue(PoolKey, out string? pool)
            || string.IsNullOrWhiteSpace(pool))
        {
            return false;
        }

        // The values are trimmed before use, so " A " is read as "A"; the constructor takes the
        // pool first and the card second.
        choice = new RentedGpuChoice(pool.Trim(), card.Trim());
        return true;
    }

    /// <summary>
    /// The ceiling a job was submitted under <em>as recorded</em> - what the journal shows. Absence
    /// reads as <see cref="RentedBalanceCeiling.Permitted"/>.
    ///
    /// <para>
    /// A ceiling is a <b>submit-time</b> fact, not a job-lifetime one: it is enforced
    /// exactly once, where the RunPod account's balance is known, and has no effect once the
    /// remote service owns the job. The ceiling outlives the submission only as this recorded
    /// value, which says nothing about what the account held since.
    /// </para>
    /// </summary>
    public static RentedBalanceCeiling BalanceCeilingOf(JobRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Only the exact ordinal value "estimate" reads as Estimate. A missing key, "Estimate" or
        // any other value reads as Permitted.
        return request.Parameters.TryGetValue(BalanceCeilingKey, out string? value)
               && string.Equals(value, BalanceCeilingEstimate, StringComparison.Ordinal)
            ? RentedBalanceCeiling.Estimate
            : RentedBalanceCeiling.Permitted;
    }

    /// <summary>
    /// <paramref name="request"/> submitted at this caller's own declared estimate as the balance
    /// floor - ceiling <see cref="RentedBalanceCeiling.Estimate"/>. A copy; the caller's
    /// request is left untouched.
    /// </summary>
    public static JobRequest WithBalanceCeilingAtEstimate(JobRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Copied with an ordinal comparer; a ceiling value that was already present is overwritten
        // with the estimate.
        Dictionary<string, string> parameters = new(request.Parameters, StringComparer.Ordinal)
        {
            [BalanceCeilingKey] = BalanceCeilingEstimate,
        };

        // The with expression copies the request and changes only Parameters, so every other
        // member is shared with the original.
        return request with { Parameters = parameters };
    }

    /// <summary>
    /// The durable submission record for one job handed to a rented GPU, naming the endpoint it
    /// was handed to, the <b>restricted</b> key that was handed to it, the job kind, and the
    /// remote service's own identifier for the work once read back. The management key is
    /// deliberately not a parameter: it must never reach disk, and a record that took it would
    /// be one small mistake away from storing it.
    ///
    /// <para>
    /// Extra context the caller wants kept (e.g. which train a job was submitted under) may be
    /// supplied through <paramref name="extra"/>; those keys coexist with these and may not
    /// name any of them.
    /// </para>
    /// </summary>
    public static JobJournalEntry Submitted(
        JobId id,
        string jobKind,
        string endpointId,
        RunPodApiKey restrictedKey,
        DateTimeOffset timestampUtc,
        string? remoteJobId = null,
        IReadOnlyDictionary<string, string>? extra = null)
    {
        // Both names must be non-blank, so the recovery filters that match on kind and endpoint
        // always have a value to compare.
        ArgumentException.ThrowIfNullOrWhiteSpace(jobKind);
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId, nameof(endpointId));

        Dictionary<string, string> parameters = new(StringComparer.Ordinal);

        // Reserved keys in extra throw here rather than being silently dropped; the ledger strips
        // them with Recordable before calling, so its calls never hit this.
        foreach ((string key, string value) in extra ?? new Dictionary<string, string>(StringComparer.Ordinal))
        {
            if (key is EndpointIdKey or RestrictedKeyKey or RemoteJobIdKey)
            {
                throw new ArgumentException(
                    $"'{key}' is written by this record and cannot be supplied alongside it.", nameof(extra));
            }

            parameters[key] = value;
        }

        // The reserved keys are written after the extras are copied, and because reserved extras
        // already throw, these values cannot be replaced.
        parameters[EndpointIdKey] = endpointId;
        // Only the fingerprint is written; the key's text never enters the map.
        parameters[RestrictedKeyKey] = restrictedKey.Fingerprint;

        // A blank or missing remote id leaves the key out entirely, and the ledger's recovery
        // skips any row that has no remote id.
        if (!string.IsNullOrWhiteSpace(remoteJobId))
        {
            parameters[RemoteJobIdKey] = remoteJobId;
        }

        return JobJournalEntry.Submitted(id, jobKind, parameters, timestampUtc);
    }

    /// <summary>
    /// Whether <paramref name="entry"/> is the durable record of a job handed to a rented GPU -
    /// a submission row naming the endpoint the work was handed to - and, if so, that endpoint.
    /// </summary>
    /// <remarks>
    /// The row kind alone is not the proof: a bare <see cref="JobJournalEntryKind.Submitted"/>
    /// row - an obsolete append-only journal line, or any row this library records without the
    /// rental parameters - carries no endpoint, and must not be mistaken for one that was.
    /// </remarks>
    public static bool IsRentedSubmission(
        JobJournalEntry entry,
        [NotNullWhen(true)] out string? endpointId)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The row must be a submission and must name a non-blank endpoint. A submission row
        // without rental parameters fails this test, as does one whose endpoint value is
        // whitespace.
        if (entry.Kind == JobJournalEntryKind.Submitted
            && entry.Parameters is { } parameters
            && parameters.TryGetValue(EndpointIdKey, out string? recorded)
            && !string.IsNullOrWhiteSpace(recorded))
        {
            // The endpoint is returned exactly as recorded, without trimming, so callers comparing
            // it ordinally see any stray whitespace.
            endpointId = recorded;
            return true;
        }

        endpointId = null;
        return false;
    }
}
