/*
 * Every place in a catalogue reading with what it offers a store, taken once; resolving a choice
 * against it keeps the places the choice allows.
 */
namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>
/// The facts are fixed when the survey is taken. Instances come only from Take.
/// </summary>
public sealed class RunPlaceSurvey
{
    private RunPlaceSurvey(IReadOnlyList<StoreDataCenterFacts> facts) => Facts = facts;

    public IReadOnlyList<StoreDataCenterFacts> Facts { get; }

    /// <summary>
    /// Entries with blank ids are skipped, and catalogue order is kept. The S3 host check runs only
    /// where network volumes are supported; everywhere else the verdict is NotServed without
    /// asking.
    /// </summary>
    public static RunPlaceSurvey Take(DataCenterCatalogueReading reading, Func<string, S3ApiHostVerdict> s3Host)
    {
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentNullException.ThrowIfNull(s3Host);
        var facts = new List<StoreDataCenterFacts>();
        foreach (var dataCenter in reading.DataCenters)
        {
            if (string.IsNullOrWhiteSpace(dataCenter.Id))
                continue;
            facts.Add(new StoreDataCenterFacts(
                dataCenter.Id,
                dataCenter.Region,
                dataCenter.SupportsNetworkVolumes,
                dataCenter.SupportsNetworkVolumes ? s3Host(dataCenter.Id) : S3ApiHostVerdict.NotServed));
        }

        return new RunPlaceSurvey(facts);
    }

    /// <summary>
    /// Places are kept by region alone; HoldsAStore is not consulted here. The rule lists the
    /// allowed ids in survey order along with their facts. If no region is allowed, the choice is
    /// reported as unqualified.
    /// </summary>
    public RunPlaceResult Resolve(RunPlaceChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        var allowed = Facts.Where(facts => choice.Allows(facts.Region)).ToList();
        return allowed.Count == 0
            ? RunPlaceResult.NoDataCenterQualifies(choice)
            : RunPlaceResult.Placed(new RunPlaceRule(choice, [.. allowed.Select(facts => facts.Id)], allowed));
    }
}

/// <summary>A survey taken, or why the catalogue could not be read.</summary>
public sealed record RunPlaceSurveyResult(RunPlaceSurvey? Survey, string? Message, RunPodFailure? Failure)
{
    public static RunPlaceSurveyResult Ready(RunPlaceSurvey survey) => new(survey, null, null);

    /// <summary>
    /// There is no survey here; the catalogue read's message and failure are passed through
    /// unchanged.
    /// </summary>
    public static RunPlaceSurveyResult CatalogueUnavailable(DataCenterCatalogueResult read)
    {
        ArgumentNullException.ThrowIfNull(read);
        return new(null, read.Message, read.Failure);
    }
}
