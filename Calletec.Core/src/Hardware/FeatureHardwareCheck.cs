/*
 * Joins resource estimators, the shared verdict classifier and an optional cloud offer into one
 * hardware answer per feature. The constructor takes its own list of the estimators and refuses
 * any (feature, job kind) pair that two of them answer, so the first-match lookup in Check can
 * only ever find one. Check asks the matching estimator for a ResourceNeed and hands it, with the
 * machine's figures, to FeatureHardwareVerdicts.Judge. Only a CloudOnly verdict then reads the
 * offer for the job kind's island and keeps its cloud rows. CheckFeature repeats Check for every
 * job kind the feature's estimators declare.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Calletec.Core.Cloud.IslandCapabilities;

namespace Calletec.Core.Hardware;

/// <summary>
/// A per-feature hardware check: was the estimator chosen for what the user asked for,
/// could the machine being used run that, and where.
/// </summary>
/// <remarks>
/// The pieces — the office's estimators, the job's declared need, the desktop's GPU,
/// the work drive and RAM reads, the verdict classifier and the cloud rows — all exist;
/// nothing joins them. This is the join.
/// </remarks>
public sealed class FeatureHardwareCheck
{
    private readonly IReadOnlyList<IResourceEstimator> _estimators;
    private readonly IIslandCapabilityOfferProvider? _offers;

    /// <summary>
    /// An office's estimators, for the check to answer from.
    /// </summary>
    /// <param name="estimators">The estimators — several may answer for one feature.</param>
    /// <param name="offers">
    /// Where the capability offer is read from; without it a cloud verdict carries no cloud
    /// rows, the same as an offer that had not been fetched yet.
    /// </param>
    public FeatureHardwareCheck(
        IEnumerable<IResourceEstimator> estimators,
        IIslandCapabilityOfferProvider? offers)
    {
        ArgumentNullException.ThrowIfNull(estimators);
        // The sequence is enumerated once into a list, so a lazy source is not re-run by each
        // check, and the duplicate scan below sees exactly the set that Check searches.
        _estimators = estimators.ToList();
        _offers = offers;

        // Two estimators answering one (feature, job) is a shared bug: which need runs
        // would depend on the order the estimators were registered in.
        var seen = new HashSet<(string FeatureId, string JobKind)>();
        foreach (var estimator in _estimators)
        {
            foreach (var kind in estimator.JobKinds)
            {
                // Add returns false for a tuple already in the set, and tuples compare their
                // strings ordinally, as Check's lookup does; for example, two estimators for one
                // feature that both list "render" throw here.
                if (!seen.Add((estimator.FeatureId, kind)))
                {
                    throw new ArgumentException(
                        $"Two estimators answer the job kind '{kind}' of the feature '{estimator.FeatureId}'.",
                        nameof(estimators));
                }
            }
        }
    }

    /// <summary>
    /// The features this office checks, in order, each named once.
    /// </summary>
    /// <remarks>
    /// What a surface driving the check per feature — rather than per (feature, job kind)
    /// pair, which would show the same feature twice — asks first.
    /// </remarks>
    public IReadOnlyList<string> FeatureIds => _estimators.Select(e => e.FeatureId).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// The catalog island a job kind belongs to — the one a job of that kind runs on,
    /// and the one whose offer carries the place a cloud verdict leads to.
    /// </summary>
    /// <remarks>
    /// Only the job kinds that carry a resource estimator are named; any other kind has
    /// no island here, so its cloud verdict carries no cloud rows.
    /// </remarks>
    public static string? IslandFor(string jobKind) => jobKind switch
    {
        "train-pipeline" => "training",

        // A still and a strip both run on the scenes island.
        "render" or "sittings-run" => "scenes",
        _ => null,
    };

    /// <summary>
    /// Whether this machine can run this activity, in one place to read.
    /// </summary>
    /// <param name="featureId">The feature, named as a surface names it in its call.</param>
    /// <param name="jobKind">The job kind the feature is being run as now.</param>
    /// <param name="machine">What this computer is known (or not known) to have.</param>
    /// <param name="cloudOptIn">Whether the reader has opted in to renting machines.</param>
    /// <returns>
    /// The verdict, with the feature's cloud rows attached when the verdict is to go to
    /// the cloud and this office publishes an offer to read them from.
    /// </returns>
    /// <exception cref="ArgumentException">No estimator answers <paramref name="jobKind"/> for this feature.</exception>
    public FeatureHardwareVerdict Check(string featureId, string jobKind, MachineResources machine, bool cloudOptIn)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(featureId);
        ArgumentException.ThrowIfNullOrWhiteSpace(jobKind);
        ArgumentNullException.ThrowIfNull(machine);

        // Ordinal matching means "Render" does not find an estimator registered for "render".
        var estimator = _estimators.FirstOrDefault(e =>
            string.Equals(e.FeatureId, featureId, StringComparison.Ordinal)
            && e.JobKinds.Contains(jobKind, StringComparer.Ordinal));
        if (estimator is null)
        {
            throw new ArgumentException(
                $"No estimator answers the job kind '{jobKind}' of the feature '{featureId}'.",
                nameof(jobKind));
        }

        // The estimator sees only the job kind; the machine's figures come in only at Judge.
        var need = estimator.Estimate(new ResourceRequest(jobKind));
        var verdict = FeatureHardwareVerdicts.Judge(need, machine);

        // Only a verdict that means the cloud, and only where there is something to read
        // from; a verdict that means here keeps the offer off the wire entirely.
        if (verdict.Fit != FeatureHardwareFit.CloudOnly || _offers is null || IslandFor(jobKind) is not { } island)
        {
            // A RunsHere or warning verdict, a missing offer provider, or a job kind with no
            // island from IslandFor returns Judge's verdict unchanged, with its empty row list.
            return verdict;
        }

        // A null offer, meaning none was fetched yet, falls through to an empty list; otherwise
        // only rows whose availability is Cloud are kept, and the 0 and cloudOptIn go to the
        // provider as they are.
        var rows = _offers.GetDesktopOffer(island, 0, cloudOptIn)
            ?.Rows.Where(row => row.Availability == IslandCapabilityAvailability.Cloud).ToList()
            ?? [];

        // The with-expression copies the record and replaces only CloudRows; Need, Fit and Reason
        // stay as Judge wrote them.
        return verdict with { CloudRows = rows };
    }

    /// <summary>
    /// Whether this machine can run every activity one feature answers for — one verdict
    /// per job kind its estimators cover.
    /// </summary>
    /// <remarks>
    /// Scenes' feature covers both a render and a sittings run; a surface showing a hardware
    /// chip for that feature wants both verdicts, the worse one to control what it shows.
    /// </remarks>
    public IReadOnlyList<FeatureHardwareVerdict> CheckFeature(string featureId, MachineResources machine, bool cloudOptIn)
    {
        // Each job kind of each matching estimator goes back through Check, which finds that
        // estimator again; a featureId that matches no estimator, null included, yields an empty
        // list, and Check is never called.
        return _estimators
            .Where(e => string.Equals(e.FeatureId, featureId, StringComparison.Ordinal))
            .SelectMany(e => e.JobKinds)
            .Select(kind => Check(featureId, kind, machine, cloudOptIn))
            .ToList();
    }
}
