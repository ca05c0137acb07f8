/*
 * Turns a data-centre catalogue reading and the operator's place choice into a RunPlaceResult,
 * either for an endpoint alone or, with S3 host verdicts, for an endpoint that must also hold a
 * store. The async forms read the feed first. They stop with a catalogue-unavailable result unless
 * the read is fresh and carries a reading. The store forms then probe every network-volume data
 * centre at once and hand the verdicts to RunPlaceSurvey, which resolves the choice. The rule's
 * constructor is internal, and its lists are never changed after construction.
 */
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>The last step of the place decision: given a feed that has already been read and a kept choice, it answers which data centres this run may use. Everything is filtered and nothing is invented, and no region is hardcoded, so the provisioner's placement and the store's promise are one answer and cannot disagree.</summary>
public sealed class RunPlaceRule
{
    /// <summary>The message the memoised facts properties throw before they have ever been asked. A caller which has not resolved for a data server has no store facts, and the only way to have store facts is the question resolving already asked.</summary>
    public const string StoreQuestionNotAsked = "This rule was resolved for an endpoint alone; the store question was not asked of it. Resolve with an IS3ApiPresence to place a store.";

    /// <summary>
    /// Null means the store question was not asked. Every store-facing member tests this field, not
    /// the list below, to decide whether to throw.
    /// </summary>
    private readonly IReadOnlyList<StoreDataCenterFacts>? _storeFacts;
    /// <summary>
    /// Computed once in the constructor, so repeated reads of StoreDataCenterIds do no filtering.
    /// It is empty, not null, when no facts were given, but it is then never handed out.
    /// </summary>
    private readonly IReadOnlyList<string> _storeDataCenterIds;

    internal RunPlaceRule(RunPlaceChoice choice, IReadOnlyList<string> dataCenterIds, IReadOnlyList<StoreDataCenterFacts>? storeFacts)
    {
        Choice = choice;
        DataCenterIds = dataCenterIds;
        _storeFacts = storeFacts;
        // Keeps only the facts marked as holding a store, in the facts' own order: facts for A
        // (holds), B (does not) and C (holds) give [A, C].
        _storeDataCenterIds = storeFacts is null
            ? []
            : [.. from facts in storeFacts where facts.HoldsAStore select facts.Id];
    }

    /// <summary>The choice this rule answers for.</summary>
    public RunPlaceChoice Choice { get; }

    /// <summary>The data centres — identifiers such as <c>EU-RO-1</c> — this run may use: those the operator's places allow, in the order RunPod listed them. Never empty: a resolution which would be is <see cref="RunPlaceStatus.NoDataCenterQualifies"/>.</summary>
    public IReadOnlyList<string> DataCenterIds { get; }

    /// <summary>Whether this rule was resolved for a data server — <see cref="StoreFacts"/>, <see cref="StoreDataCenterIds"/> and <see cref="CanHoldAStore"/> answer it — or for an endpoint alone. The overload of <see cref="Resolve(DataCenterCatalogueReading, RunPlaceChoice)"/> which asks nothing resolves without it.</summary>
    public bool AnswersTheStoreQuestion => _storeFacts is not null;

    /// <summary>The store and place facts of every data centre this rule names, in the order it names them.</summary>
    /// <exception cref="InvalidOperationException">When <see cref="AnswersTheStoreQuestion"/> is <see langword="false"/>.</exception>
    public IReadOnlyList<StoreDataCenterFacts> StoreFacts => _storeFacts ?? throw new InvalidOperationException(StoreQuestionNotAsked);

    /// <summary>The data centres this run may place its store in: those this rule names whose facts say they hold a store.</summary>
    /// <exception cref="InvalidOperationException">When <see cref="AnswersTheStoreQuestion"/> is <see langword="false"/>.</exception>
    public IReadOnlyList<string> StoreDataCenterIds => _storeFacts is null ? throw new InvalidOperationException(StoreQuestionNotAsked) : _storeDataCenterIds;

    /// <summary>Whether this rule leaves the store a home: at least one of the data centres it names can hold a store.</summary>
    public bool CanHoldAStore => StoreDataCenterIds.Count > 0;

    /// <summary>Whether any of the data centres this rule names is a place whose S3 host has not been read.</summary>
    /// <exception cref="InvalidOperationException">When <see cref="AnswersTheStoreQuestion"/> is <see langword="false"/>.</exception>
    public bool AnyStorePlaceUnread => StoreFacts.Any(static facts => facts.HostUnread);

    /// <summary>The store question's facts of one data centre, looked up without case, or <see langword="null"/> when this rule does not name it.</summary>
    /// <exception cref="ArgumentException">When <paramref name="dataCenterId"/> is missing.</exception>
    /// <exception cref="InvalidOperationException">When <see cref="AnswersTheStoreQuestion"/> is <see langword="false"/>.</exception>
    public StoreDataCenterFacts? StoreFactsOf(string dataCenterId)
    {
        // A blank identifier throws rather than returning null, so a null result always means the
        // rule does not name that data centre.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataCenterId);
        // Only the argument is trimmed. The stored identifiers are compared as they are, ignoring
        // case, and the first match wins if two facts share an identifier.
        return StoreFacts.FirstOrDefault(facts => string.Equals(facts.Id, dataCenterId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Answer for an endpoint alone: every data centre the feed names which has an identifier and which the operator's places allow. The store question is not asked.</summary>
    /// <exception cref="ArgumentNullException">When the reading or the choice is missing.</exception>
    public static RunPlaceResult Resolve(DataCenterCatalogueReading reading, RunPlaceChoice choice)
    {
        ArgumentNullException.ThrowIfNull(reading);
        ArgumentNullException.ThrowIfNull(choice);

        // Built in the feed's order, so DataCenterIds keeps RunPod's listing order.
        var qualified = new List<string>();
        foreach (var dataCenter in reading.DataCenters)
        {
            // A data centre without an identifier is dropped even when its region is allowed,
            // since there would be no name to place by.
            if (string.IsNullOrWhiteSpace(dataCenter.Id)
                || !choice.Allows(dataCenter.Region))
            {
                continue;
            }

            qualified.Add(dataCenter.Id);
        }

        // An empty list never reaches a rule: no qualifying data centre becomes the
        // NoDataCenterQualifies result instead. The null facts mark this rule as one that does not
        // answer the store question.
        return qualified.Count == 0
            ? RunPlaceResult.NoDataCenterQualifies(choice)
            : RunPlaceResult.Placed(new RunPlaceRule(choice, qualified, null));
    }

    /// <summary>Answer for an endpoint which also holds the store: the survey taken from the reading and the given S3 host verdicts, resolved for the choice. A caller which cannot probe uses <see cref="ResolveForAStoreAsync"/> instead.</summary>
    public static RunPlaceResult ResolveForAStore(DataCenterCatalogueReading reading, RunPlaceChoice choice, Func<string, S3ApiHostVerdict> s3Host) => RunPlaceSurvey.Take(reading, s3Host).Resolve(choice);

    /// <summary>Read the feed, then answer — the form which needs no S3 permission: a feed that has not been read is the only reason there is no rule, and it is carried out rather than invented around.</summary>
    /// <exception cref="ArgumentNullException">When the feed or the places are missing.</exception>
    public static async Task<RunPlaceResult> ResolveAsync(IDataCenterCatalogueFeed feed, IRunPlaceChoiceStore places, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(places);

        // The feed is read on every call; nothing here keeps the reading between calls.
        var read = await feed.ReadAsync(cancellationToken).ConfigureAwait(false);
        // A read that is not fresh, or a fresh status without a reading, ends the same way. It
        // carries the read's own message and failure instead of resolving against partial data.
        return read.Status is not DataCenterCatalogueStatus.Ready
            || read.Reading is null ? RunPlaceResult.CatalogueUnavailable(read) : Resolve(read.Reading, ChoiceOf(places));
    }

    /// <summary>Read the feed, ask the S3 host of every place which supports network volumes, then answer for the store as well.</summary>
    /// <exception cref="ArgumentNullException">When the feed, the places or the S3 presence are missing.</exception>
    public static async Task<RunPlaceResult> ResolveForAStoreAsync(IDataCenterCatalogueFeed feed, IRunPlaceChoiceStore places, IS3ApiPresence s3Presence, CancellationToken cancellationToken = default)
    {
        // Only places is checked here; SurveyAsync checks the feed and the S3 presence. A missing
        // places argument therefore throws before any read or probe.
        ArgumentNullException.ThrowIfNull(places);

        var surveyed = await SurveyAsync(feed, s3Presence, cancellationToken).ConfigureAwait(false);
        // A null survey means the catalogue was not read, and its message and failure are carried
        // through to the refusal unchanged.
        return surveyed.Survey is null ? RunPlaceResult.CatalogueUnavailable(surveyed.Message, surveyed.Failure) : surveyed.Survey.Resolve(ChoiceOf(places));
    }

    /// <summary>The stored choice; before one is stored, the one the place screen shows (this machine's country's default).</summary>
    private static RunPlaceChoice ChoiceOf(IRunPlaceChoiceStore places) =>
        places.Choice ?? RunPlaceChoice.DefaultFor(System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);

    /// <summary>Read the feed, ask the S3 host of every place which supports network volumes, and keep that survey as its own result, so it can be held between answers rather than taken again. A place nobody asked of counts as unanswered.</summary>
    /// <exception cref="ArgumentNullException">When the feed or the S3 presence are missing.</exception>
    public static async Task<RunPlaceSurveyResult> SurveyAsync(IDataCenterCatalogueFeed feed, IS3ApiPresence s3Presence, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(s3Presence);

        var read = await feed.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (read.Status is not DataCenterCatalogueStatus.Ready || read.Reading is null)
        {
            return RunPlaceSurveyResult.CatalogueUnavailable(read);
        }

        // Only data centres that have an identifier and support network volumes are probed. Every
        // other one is later given the Unanswered verdict.
        var toProbe = read.Reading.DataCenters
            .Where(static dataCenter => !string.IsNullOrWhiteSpace(dataCenter.Id) && dataCenter.SupportsNetworkVolumes)
            .Select(static dataCenter => dataCenter.Id)
            .ToArray();

        // Concurrently, so the probes' latencies do not add up.
        var verdicts = await Task.WhenAll(toProbe.Select(id => s3Presence.ProbeAsync(id, cancellationToken))).ConfigureAwait(false);
        // Case-insensitive, so the survey's lookups match however an identifier is cased. If any
        // probe threw, the awaited WhenAll has already rethrown and no survey is returned.
        var served = new Dictionary<string, S3ApiHostVerdict>(StringComparer.OrdinalIgnoreCase);
        // Task.WhenAll returns the verdicts in the order of toProbe, so index i pairs each
        // identifier with its own probe.
        for (var i = 0; i < toProbe.Length; i++)
        {
            // Assigning by indexer means a duplicate identifier in the feed keeps the later
            // probe's verdict rather than throwing.
            served[toProbe[i]] = verdicts[i];
        }

        // This lookup is what the survey consults for each data centre. An identifier never
        // probed, such as one without network volumes, answers Unanswered.
        return RunPlaceSurveyResult.Ready(RunPlaceSurvey.Take(read.Reading, id => served.TryGetValue(id, out var verdict) ? verdict : S3ApiHostVerdict.Unanswered));
    }
}
