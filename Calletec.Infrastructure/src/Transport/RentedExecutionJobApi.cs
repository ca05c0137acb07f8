/*
 * Runs image-generation and training jobs on rented cloud GPU endpoints by wrapping a per-endpoint
 * RemoteJobApi transport with checks before submission and lease handling after it. SubmitAsync
 * runs its gates in a fixed order (declared kind, paid pass, cost, card stock, memory sizing,
 * block swap) before it prepares the store, acquires a lease and posts, resending when the
 * endpoint reports paused. Transports are kept per endpoint id in _byEndpoint, and jobs this
 * instance submitted are kept with their lease in _held. Status, listing, watching, cancelling and
 * ownership checks first run a once-per-instance journal recovery, so jobs submitted before a
 * restart are still found. A terminal status, an ended progress stream, a cancel and disposal all
 * go through ReleaseAsync, and its TryRemove hands each held lease back only once.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Calletec.Core.Capabilities;
using Calletec.Core.Licensing;
using Calletec.Core.Jobs;
using Calletec.Core.Licensing.Clock;
using Calletec.Core.Training;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Billing;
using Calletec.Infrastructure.RunPod.Observability;
using Calletec.Infrastructure.RunPod.Provision;
using Calletec.Infrastructure.Transfer;
using JobProgressModel = Calletec.Infrastructure.Jobs.JobProgress;
using JobSnapshotModel = Calletec.Infrastructure.Jobs.JobSnapshot;

namespace Calletec.Infrastructure.Transport;

/// <summary>
/// <see cref="IJobApi"/> for a job that executes on a rented RunPod endpoint. It composes the rented
/// edges around the same <see cref="RemoteJobApi"/> the user's own endpoint uses: the paid pass,
/// affordability and placement are checked before anything is acquired, the endpoint is found or
/// created, the job is submitted through the transport of that endpoint, and the endpoint is handed
/// back once the job is over.
/// </summary>
public sealed class RentedExecutionJobApi : IJobApi, IJobOwnership, IExecutionBackend, IDisposable, IAsyncDisposable
{
    /// <summary>How many unpause-then-resubmit cycles one POST gets before the paused tell is taken at face
    /// value.</summary>
    public const int PausedSubmitRetries = 5;

    /// <summary>How long <see cref="Dispose"/> waits for the held endpoints to be handed back.</summary>
    public static readonly TimeSpan StandDownBudget = TimeSpan.FromSeconds(5);

    /// <summary>The declaration of the job that executes on a rented RunPod endpoint — the same shape the
    /// user's own endpoint declares.</summary>
    public static BackendDeclaration Declared => RemoteJobApi.Declared;

    /// <inheritdoc cref="Declared"/>
    public BackendDeclaration Declaration => Declared;

    /// <summary>Whether in-flight jobs are overlaid with observations of the endpoint's workers.</summary>
    public bool ObservesTheEndpoint => _observability is not null;

    /// <summary>
    /// The rented endpoint role that carries a job of the given kind: a training job reaches the
    /// training role, any other kind the rendering role.
    /// </summary>
    public static EndpointRole RoleFor(string kind) =>
        string.Equals(kind, "train-pipeline", StringComparison.Ordinal)
            ? EndpointRole.Training
            : EndpointRole.Rendering;

    private readonly IRentedEndpointLifecycle _lifecycle;
    /// <summary>
    /// Only called through GetOrAdd in TransportFor, so each endpoint id keeps one stored
    /// transport; under a race ConcurrentDictionary may run the factory twice, but only one result
    /// is kept.
    /// </summary>
    private readonly Func<string, RemoteJobApi> _transportFor;
    private readonly IRemoteSubmissionCostingSource _costing;
    private readonly IRentedGpuChoiceStore _rentedGpu;
    private readonly IGpuCatalogueFeed _catalogue;
    private readonly IDataCenterCatalogueFeed _dataCentres;
    private readonly IRunPlaceChoiceStore _places;
    private readonly IJobJournal _journal;
    private readonly IPaidPassSource _paidPass;
    /// <summary>
    /// Preferred over _clock only in the paid-pass check; worker observation and queue timing read
    /// _clock.
    /// </summary>
    private readonly ITrustedClock? _trustedClock;
    private readonly JobKindTable _kinds;
    private readonly TimeProvider _clock;
    private readonly IEndpointObservability? _observability;
    private readonly ITrainingSetShipper? _shipper;
    /// <summary>
    /// Sweeping needs both this and _ownership; if either is null, SweepStoresAsync sweeps nothing.
    /// </summary>
    private readonly IRentedRunStores? _stores;
    private readonly IRentedRunStoreOwnership? _ownership;
    private readonly IRenderSessionStore? _sessions;
    private readonly IStandingStoreRecord? _standing;
    private readonly IBaseModelCatalogue? _models;
    /// <summary>
    /// Set in the constructor only when a model catalogue is supplied, and it always resolves for
    /// training use; without a catalogue the block-swap gate receives null.
    /// </summary>
    private readonly Func<string, IBaseModelProfile>? _resolveProfile;
    /// <summary>Pauses a job before its cost runs past the remaining credit.</summary>
    private readonly RentedCreditDepletionMonitor? _creditMonitor;
    /// <summary>
    /// Keyed by endpoint id with ordinal comparison. Status, listing and TryFind scan its values,
    /// and this class never removes an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteJobApi> _byEndpoint = new(StringComparer.Ordinal);
    /// <summary>
    /// Jobs whose lease this instance still holds. ReleaseAsync takes entries out with TryRemove,
    /// so only one path hands back a given lease even when several paths see the job end.
    /// </summary>
    private readonly ConcurrentDictionary<JobId, Held> _held = new();
    /// <summary>
    /// The last worker observation per job and when it was read. ObserveAsync compares against it
    /// to limit how often it reads workers.
    /// </summary>
    private readonly ConcurrentDictionary<JobId, Observed> _observed = new();
    /// <summary>
    /// Filled on the first credit poll of a job, so costing is not asked again on later polls.
    /// </summary>
    private readonly ConcurrentDictionary<JobId, decimal> _hourlyRateByJob = new();
    /// <summary>
    /// Works with _recovered as a double-checked gate: one caller reads the journal at a time, and
    /// nobody reads it again once recovery succeeds.
    /// </summary>
    private readonly SemaphoreSlim _recovery = new(1, 1);
    private bool _recovered;

    /// <summary>Composes the rented execution path from its seams.</summary>
    /// <param name="lifecycle">Finds or creates the rented endpoint a submission runs on.</param>
    /// <param name="transportFor">
    /// Reaches the transport for the endpoint find-or-create returned. Called once per endpoint and the
    /// result kept, because its ledger is what keeps the returned <see cref="JobId"/> readable.
    /// </param>
    /// <param name="costing">Prices the submission and the hourly rate of the endpoint's worker.</param>
    /// <param name="rentedGpu">The user's rented-GPU choice.</param>
    /// <param name="catalogue">The live GPU stock, re-read to check the chosen card is placeable.</param>
    /// <param name="dataCentres">The data centres RunPod sells from.</param>
    /// <param name="places">The user's choice of where runs may be placed.</param>
    /// <param name="journal">The character's journal, read to recover rented submissions.</param>
    /// <param name="paidPass">The paid pass checked before a gated kind is submitted.</param>
    /// <param name="clock">Reads "now".</param>
    /// <param name="observability">Optional reader of the endpoint's workers for the progress overlay.</param>
    /// <param name="shipper">Optional shipper of training sets and render inputs.</param>
    /// <param name="stores">Optional rented run stores, swept before a new run.</param>
    /// <param name="ownership">Optional ownership of the rented run stores.</param>
    /// <param name="models">Optional base model catalogue.</param>
    /// <param name="sessions">Optional store of live render sessions.</param>
    /// <param name="standing">Optional record of the standing store.</param>
    /// <param name="creditMonitor">Optional credit depletion monitor.</param>
    /// <param name="trustedClock">Optional trusted clock, preferred over <paramref name="clock"/>.</param>
    /// <param name="kinds">The job kinds known to this build; defaults to the shipped table.</param>
    public RentedExecutionJobApi(
        IRentedEndpointLifecycle lifecycle,
        Func<string, RemoteJobApi> transportFor,
        IRemoteSubmissionCostingSource costing,
        IRentedGpuChoiceStore rentedGpu,
        IGpuCatalogueFeed catalogue,
        IDataCenterCatalogueFeed dataCentres,
        IRunPlaceChoiceStore places,
        IJobJournal journal,
        IPaidPassSource paidPass,
        TimeProvider clock,
        IEndpointObservability? observability = null,
        ITrainingSetShipper? shipper = null,
        IRentedRunStores? stores = null,
        IRentedRunStoreOwnership? ownership = null,
        IBaseModelCatalogue? models = null,
        IRenderSessionStore? sessions = null,
        IStandingStoreRecord? standing = null,
        RentedCreditDepletionMonitor? creditMonitor = null,
        ITrustedClock? trustedClock = null,
        JobKindTable? kinds = null)
    {
        // Only the ten required seams are checked; the optional ones may stay null, and every use
        // of them checks for null first.
        ArgumentNullException.ThrowIfNull(lifecycle);
        ArgumentNullException.ThrowIfNull(transportFor);
        ArgumentNullException.ThrowIfNull(costing);
        ArgumentNullException.ThrowIfNull(rentedGpu);
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(dataCentres);
        ArgumentNullException.ThrowIfNull(places);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(paidPass);
        ArgumentNullException.ThrowIfNull(clock);

        _lifecycle = lifecycle;
        _transportFor = transportFor;
        _costing = costing;
        _rentedGpu = rentedGpu;
        _catalogue = catalogue;
        _dataCentres = dataCentres;
        _places = places;
        _journal = journal;
        _paidPass = paidPass;
        _trustedClock = trustedClock;
        // Falls back to JobKindTable.Shipped when no table is given.
        _kinds = kinds ?? JobKindTable.Shipped;
        _clock = clock;
        _observability = observability;
        _shipper = shipper;
        _stores = stores;
        _ownership = ownership;
        _sessions = sessions;
        _standing = standing;
        _models = models;
        _resolveProfile = models is null ? null : key => models.Resolve(key, BaseModelUse.Training);
        _creditMonitor = creditMonitor;
    }

    /// <inheritdoc/>
    public async Task<JobId> SubmitAsync(JobRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Tell first, before any cost, scarcity, or network work.
        JobSubmissionChokePoint.EnsureDeclared(request.Kind, _kinds);
        JobSubmissionChokePoint.EnsureMayLeaveThisComputer(request.Kind, _kinds);
        // Both chokepoints and the batch refusal use only the request, so a bad kind or batch is
        // refused with no network call.
        RemoteJobApi.RefuseABatchOfRenders(request);
        // The paid pass, then the cost of the submission, both before anything is found, created or posted.
        EnsurePaidPassToPresent(request.Kind);
        // The card choice is read once, so costing, stock, memory sizing and submission all use
        // one choice. EnsureStillChosen compares against this snapshot after the lease is
        // acquired.
        var chosenCard = RentedCardSnapshot.Take(_rentedGpu);
        var costing = await _costing.CostingForAsync(request, cancellationToken).ConfigureAwait(false);
        // The snapshotted card is checked against the basis the estimate was priced on before that
        // estimate is used to judge affordability.
        chosenCard.EnsurePricedFor(costing.EstimateBasis);
        // This returns nothing, so a refusal can only surface as an exception, and it comes before
        // any endpoint is found or created. The balance ceiling comes from the request itself.
        RunPodSubmissionAffordability.EnsureAffordable(
            costing.EstimatedDuration,
            costing.HourlyRateUsd,
            costing.AvailableBalanceUsd,
            0.5,
            queueBuffer: null,
            lowPriority: null,
            estimateBasis: costing.EstimateBasis,
            balanceCeiling: RemoteRunRecord.BalanceCeilingOf(request));
        // The result is null when there is no choice, no placement rule or no readable catalogue,
        // and WithCardMemory then falls back to the pool's memory.
        var member = await EnsurePlaceableAsync(chosenCard, cancellationToken).ConfigureAwait(false);
        // Memory is written into the request first so the block-swap plan inputs are derived from
        // it, and EnsureAllowed then judges that same sized request.
        var sizedRequest = CloudBlockSwapSubmissionGate.WithPlanInputs(
            WithCardMemory(request, chosenCard.Chosen, member), _resolveProfile);
        CloudBlockSwapSubmissionGate.EnsureAllowed(sizedRequest, _resolveProfile);

        // The store is prepared before the acquire, because it may place the run on a given volume.
        var (placedRequest, precedingStores) = await PrepareStoreAsync(sizedRequest, cancellationToken).ConfigureAwait(false);
        // PrepareStoreAsync hands back the same instance when nothing was shipped, so a new
        // reference means shipped files exist and must be removed if the attempt fails.
        var shipped = !ReferenceEquals(placedRequest, sizedRequest);
        // When the parameters name a store, the acquire is pinned to that store's volume through a
        // placement; otherwise placement stays null and the plain acquire is used.
        var placement = RentedRunStore.TryRead(placedRequest.Parameters, out var store)
            ? RentedRunPlacement.For(store)
            : null;
        // Only a standing store gets model files. It also gets the move-into parameters, but only
        // when the recorded standing store is the same volume and has a leaving entry.
        if (store is not null && store.Standing)
        {
            placedRequest = WithModelFiles(placedRequest, _models);
            var standing = _standing?.Current;
            if (standing is not null && standing.Leaving is { } leaving &&
                string.Equals(standing.Store.VolumeId, store.VolumeId, StringComparison.Ordinal))
            {
                placedRequest = placedRequest with
                {
                    Parameters = StandingStoreModel.WriteMoveInto(placedRequest.Parameters, leaving, standing.Likenesses),
                };
            }
        }

        RentedEndpointLease lease;
        try
        {
            // A null placement takes the plain acquire; any other placement takes
            // AcquirePlacedAsync.
            var acquired = placement is null
                ? await _lifecycle.AcquireAsync(RoleFor(request.Kind), cancellationToken).ConfigureAwait(false)
                : await _lifecycle.AcquirePlacedAsync(RoleFor(request.Kind), placement, cancellationToken).ConfigureAwait(false);
            // Any status other than Found, or Found without a lease, becomes an exception carrying
            // the status and detail, and the catch below cleans up what was shipped.
            if (acquired.Status is not RentedEndpointStatus.Ready || acquired.Lease is not { } foundLease)
            {
                throw new RentedEndpointUnavailableException(acquired.Status, acquired.Detail);
            }

            lease = foundLease;
        }
        catch
        {
            // Nothing runs, so what was shipped for this attempt is removed again.
            if (shipped)
            {
                // This removal is the quiet one, so the acquire failure is what the caller sees.
                await RemoveShippedQuietlyAsync(placedRequest).ConfigureAwait(false);
            }

            throw;
        }

        // The transport is cached per endpoint, so later status and watch calls reach the same
        // ledger that records this job.
        var transport = TransportFor(lease.EndpointId);
        try
        {
            // The card choice is checked again after the awaits; if it changed, this throws and
            // the catch below hands the lease back.
            chosenCard.EnsureStillChosen();
            // When the shipper sent nothing and no store is named, photographs are sent through
            // the endpoint's own transport instead. shipped is then recomputed with the same
            // reference test.
            if (!shipped && !RentedRunStore.TryRead(placedRequest.Parameters, out _))
            {
                placedRequest = await transport.ShipPhotographsAsync(sizedRequest, cancellationToken).ConfigureAwait(false);
                shipped = !ReferenceEquals(placedRequest, sizedRequest);
            }

            var job = await SubmitUnpausingAsync(transport, lease, placedRequest, chosenCard, cancellationToken)
                .ConfigureAwait(false);
            // Holds a store that was reserved because the submission did not land, so ReleaseAsync
            // can free that store once the job is over.
            RentedRunStore? unrecorded = null;
            if (store is not null)
            {
                // A landed submission releases any ownership on the volume. Otherwise the store is
                // reserved and remembered as unrecorded, so it is not swept in the meantime.
                if (transport.LastSubmissionLanded)
                {
                    _ownership?.Release(store.VolumeId);
                }
                else if (_ownership is not null)
                {
                    _ownership.Reserve(store);
                    unrecorded = store;
                }
            }

            // The job is recorded as held before the sweep notes are written to the ledger.
            _held[job] = new Held(transport, lease, unrecorded);
            foreach (var swept in precedingStores)
            {
                // Each store swept before this run is noted against the new job on the ledger of
                // the endpoint it ran on.
                transport.Ledger.Note(job, RentedStoreJournalNotes.Swept(swept.VolumeId));
            }

            return job;
        }
        catch
        {
            // The lease is handed back first, then the photographs shipped for this attempt are
            // removed through the transport before the failure is rethrown.
            await lease.ReleaseAsync().ConfigureAwait(false);
            if (shipped)
            {
                await transport.RemovePhotographsAsync(placedRequest.Parameters).ConfigureAwait(false);
            }

            throw;
        }
    }

    /// <summary>
    /// Sweeps the stores that must be gone before a new one is created, then ships the training set or
    /// render inputs, returning the request that carries them and the stores that were swept.
    /// </summary>
    private async Task<(JobRequest Request, IReadOnlyList<RentedRunStore> Swept)> PrepareStoreAsync(
        JobRequest request, CancellationToken cancellationToken)
    {
        // Awaited here because SubmitAsync reaches recovery only through this method.
        await RecoverAsync(cancellationToken).ConfigureAwait(false);
        var swept = await SweepStoresAsync(request, cancellationToken).ConfigureAwait(false);
        // Only train-pipeline and render requests are shipped, and only when a shipper is present;
        // every other case returns the request unchanged along with the swept stores.
        if (_shipper is null ||
            (!string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal) &&
             !string.Equals(request.Kind, "render", StringComparison.Ordinal)))
        {
            return (request, swept);
        }

        return (await _shipper.ShipAsync(request, progress: null!, cancellationToken).ConfigureAwait(false), swept);
    }

    /// <summary>
    /// Forgets the rented stores that are no longer kept — never the store the request itself names,
    /// the live render's, or the standing one.
    /// </summary>
    private async Task<IReadOnlyList<RentedRunStore>> SweepStoresAsync(
        JobRequest request, CancellationToken cancellationToken)
    {
        if (_stores is null || _ownership is null)
        {
            // Sweeping needs both the stores and their ownership, so without either nothing is
            // swept.
            return Array.Empty<RentedRunStore>();
        }

        var requested = RentedRunStore.TryRead(request.Parameters, out var parsed) ? parsed : null;
        // When no keep set can be formed from ownership, sessions, standing store and the
        // requested store, nothing is swept.
        if (!RentedRunStoreKeep.TryOf(_ownership, _sessions, _standing, requested, out var keep))
        {
            return Array.Empty<RentedRunStore>();
        }

        var swept = await RentedRunStoreSweep.SweepAsync(_stores, keep, cancellationToken)
            .ConfigureAwait(false);
        foreach (var store in swept)
        {
            // Each swept volume's live render session entry is cleared, so no session still names
            // a removed store.
            _sessions?.Clear(store.VolumeId);
        }

        return swept;
    }

    /// <summary>
    /// Removes what one attempt shipped when the submission gives up. Failures of the removal are
    /// swallowed so the first exception is the one that reaches the caller.
    /// </summary>
    /// <param name="shipped">The request as shipped.</param>
    private async Task RemoveShippedQuietlyAsync(JobRequest shipped)
    {
        // Only a shipper ships files in PrepareStoreAsync, so without one there is nothing to
        // remove.
        if (_shipper is null)
        {
            return;
        }

        // Only I/O, access and HTTP failures are swallowed; any other exception from the removal
        // propagates.
        try
        {
            // CancellationToken.None lets the removal run even when the caller's token is already
            // cancelled, which may be what failed the acquire.
            await _shipper.RemoveAsync(shipped.Parameters, CancellationToken.None).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // Failure after the failure: the first exception always reaches the caller.
        }
        catch (UnauthorizedAccessException)
        {
            // Failure after the failure: the first exception always reaches the caller.
        }
        catch (HttpRequestException)
        {
            // Failure after the failure: the first exception always reaches the caller.
        }
    }

    /// <summary>
    /// Submits to an endpoint that may be paused: on RunPod's paused tell the endpoint is unpaused and
    /// the submission is resent under the same key, at most <see cref="PausedSubmitRetries"/> times. Any
    /// other failure, or an unpause that does not succeed, propagates the original exception.
    /// </summary>
    private static async Task<JobId> SubmitUnpausingAsync(
        RemoteJobApi transport,
        RentedEndpointLease lease,
        JobRequest request,
        RentedCardSnapshot chosenCard,
        CancellationToken cancellationToken)
    {
        // Counts the successful unpauses. With PausedSubmitRetries at 5 the request is posted at
        // most 6 times: if the sixth post also reports paused, the filter is false and that
        // exception propagates.
        var unpauses = 0;
        while (true)
        {
            try
            {
                // The same request is resent each time, so every resend reuses the same key.
                return await transport.SubmitForCardAsync(request, chosenCard, cancellationToken).ConfigureAwait(false);
            }
            catch (RunPodException paused)
                when (RentedEndpointPause.Signals(paused) && unpauses < PausedSubmitRetries)
            {
                // Any unpause result other than Unpaused rethrows the paused exception unchanged.
                if (await lease.UnpauseAsync(cancellationToken).ConfigureAwait(false) is not RentedEndpointUnpause.Raised)
                {
                    throw;
                }
            }

            // Reached only after a successful unpause, because a successful submit returns and
            // every other path throws.
            unpauses++;
        }
    }

    /// <summary>
    /// The paid pass gate, checked before an endpoint is acquired. An unreadable pass is not an
    /// entitlement, so a gated kind is refused.
    /// </summary>
    private void EnsurePaidPassToPresent(string jobKind)
    {
        // A kind that is not gated skips the clock and the pass read entirely.
        if (!EntitlementPolicy.IsGated(jobKind))
        {
            return;
        }

        // The trusted clock wins when supplied; otherwise the TimeProvider's time is used to read
        // the pass.
        var utcNow = (_trustedClock?.UtcNow ?? _clock.GetUtcNow());
        var reading = _paidPass.Read(utcNow);
        if (!reading.CanPresent)
        {
            // The pass reading's own refusal is carried into the exception so the caller sees why
            // it was refused.
            throw new EntitlementRefusedException(EntitlementDecision.Refused(reading.Refusal));
        }
    }

    /// <summary>
    /// Checks that the chosen card is in stock in the chosen data centres before anything is charged,
    /// and returns its catalogue entry. Returns null when there is no choice, no placement rule, or no
    /// readable catalogue; throws <see cref="RentedCardNotPlaceableException"/> when the card is out of
    /// stock there.
    /// </summary>
    private async Task<GpuPoolMember?> EnsurePlaceableAsync(
        RentedCardSnapshot chosenCard, CancellationToken cancellationToken)
    {
        var chosen = chosenCard.Chosen;
        if (chosen is null)
        {
            // Without a chosen card there is nothing to place, so nothing is refused.
            return null;
        }

        RunPlaceResult placed;
        GpuCatalogueResult read;
        try
        {
            placed = await RunPlaceRule.ResolveAsync(_dataCentres, _places, cancellationToken)
                .ConfigureAwait(false);
            // When no data centre rule applies, the card is not checked against stock.
            if (!placed.IsPlaced || placed.Rule is null)
            {
                return null;
            }

            // The catalogue is read with no client argument.
            read = await _catalogue.ReadAsync(excludedTypes: null, cancellationToken).ConfigureAwait(false);
        }
        // An unreadable catalogue refuses nothing.
        catch (RunPodException)
        {
            return null;
        }

        // Any status other than Reading, or a missing reading, is treated like an unreadable
        // catalogue and refuses nothing.
        if (read.Status is not GpuCatalogueStatus.Ready || read.Reading is not { } reading)
        {
            return null;
        }

        // The catalogue entry is looked up before the stock test so it can be both returned for
        // memory sizing and used to name alternative centres.
        var member = CatalogueGpuOffers.TickedMember(reading, chosen);
        // The pinned data centre ids come from the resolved rule, which this method has already
        // checked is non-null.
        var pin = placed.Rule.DataCenterIds;
        var stock = CatalogueGpuOffers.PinnedStock(reading, chosen, pin);
        // In stock within the pin returns the entry, which may still be null when the card has no
        // ticked catalogue entry.
        if (CatalogueGpuOffers.IsInStock(stock))
        {
            return member;
        }

        // Data centres outside the pin that stock the card are named in the exception, and the
        // list is empty when the card has no catalogue entry.
        var displaced = member is null
            ? (IReadOnlyList<string>)Array.Empty<string>()
            : CatalogueGpuOffers.StockedOutsideThePin(member, pin);
        throw new RentedCardNotPlaceableException(chosen, pin, displaced);
    }

    /// <summary>
    /// Carries the memory of the card a training run will get, in MiB: the chosen card's catalogue
    /// memory when it is in stock, else the memory of the chosen pool. Without either the request is
    /// left unchanged, so the remote handler detects the memory itself. Other kinds are untouched.
    /// </summary>
    internal static JobRequest WithCardMemory(
        JobRequest request, RentedGpuChoice? choice, GpuPoolMember? member)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only a train-pipeline request with a card choice gets memory; other kinds and a missing
        // choice return the same instance.
        if (choice is null || !string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal))
        {
            return request;
        }

        int? memoryMb;
        if (member is null)
        {
            // Without a catalogue entry the pool's memory is used; a pool with no known memory
            // leaves memoryMb null and the request unchanged.
            var poolGb = RentedSubmissionEstimate.PoolMemoryGb(choice.Pool);
            memoryMb = poolGb is { } gb ? HardwareMath.CatalogueMemoryMb(gb) : null;
        }
        else
        {
            // The catalogue's decimal memory is converted to double before being turned into MiB.
            memoryMb = HardwareMath.CatalogueMemoryMb((double)member.MemoryGb);
        }

        // The parameters are copied into a new ordinal dictionary so the caller's dictionary is
        // not changed, and the indexer overwrites any existing rentedGpuMemoryMb. Invariant
        // culture writes 24576 as "24576", with no group separators.
        return memoryMb is { } mb
            ? request with
            {
                Parameters = new Dictionary<string, string>(request.Parameters, StringComparer.Ordinal)
                {
                    ["rentedGpuMemoryMb"] = mb.ToString(System.Globalization.CultureInfo.InvariantCulture),
                },
            }
            : request;
    }

    /// <summary>
    /// Hands the files of the requested base model to a run on a standing store, unless the request
    /// already names them.
    /// </summary>
    internal static JobRequest WithModelFiles(JobRequest request, IBaseModelCatalogue? models)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A request that already names store model files, or a missing catalogue, leaves the
        // request as it is.
        if (models is null || request.Parameters.ContainsKey("rented.storeModelFiles"))
        {
            return request;
        }

        // Training reads baseModelKey and resolves for training; any other kind reads baseModel
        // and resolves for generation.
        var isTraining = string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal);
        var use = isTraining ? BaseModelUse.Training : BaseModelUse.Rendering;
        string? key;
        if (isTraining)
        {
            key = request.Parameters.TryGetValue("baseModelKey", out var trained) ? trained : null;
        }
        else
        {
            key = request.Parameters.TryGetValue("baseModel", out var generated) ? generated : null;
        }
        // A blank or whitespace key is passed to Resolve as null rather than as the blank string.
        var files = StandingStoreModel.FilesFor(
            models.Resolve(string.IsNullOrWhiteSpace(key) ? null : key, use), use);
        // When the resolved model has no files, the request is returned unchanged.
        return files.Count == 0
            ? request
            : request with { Parameters = StandingStoreModel.WriteInto(request.Parameters, files) };
    }

    /// <inheritdoc/>
    public async Task<JobSnapshotModel?> GetStatusAsync(JobId id, CancellationToken cancellationToken = default)
    {
        await RecoverAsync(cancellationToken).ConfigureAwait(false);
        // Transports are asked in turn, and the first one that returns a snapshot answers; null
        // means no transport knows the id.
        foreach (var transport in Transports())
        {
            var snapshot = await transport.GetStatusAsync(id, cancellationToken).ConfigureAwait(false);
            if (snapshot is null)
            {
                continue;
            }

            // A job that is over hands its endpoint back.
            if (snapshot.State.IsTerminal())
            {
                // ReleaseAsync does nothing for a job that is no longer held, so repeated polls of
                // a finished job do not release twice.
                await ReleaseAsync(id).ConfigureAwait(false);
            }

            var progress = snapshot.Progress;
            // Status uses the last stored observation and does not read workers, so polling status
            // never calls the observability seam.
            return progress is null
                ? snapshot
                : snapshot with { Progress = Stamp(progress, LastObservation(id, snapshot.State), QueuedAtRunPodMs(transport, id)) };
        }

        return null;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<JobSnapshotModel>> ListAsync(CancellationToken cancellationToken = default)
    {
        await RecoverAsync(cancellationToken).ConfigureAwait(false);
        var all = new List<JobSnapshotModel>();
        // Each transport's snapshots are appended in turn, without the worker overlay.
        foreach (var transport in Transports())
        {
            all.AddRange(await transport.ListAsync(cancellationToken).ConfigureAwait(false));
        }

        return all;
    }

    /// <summary>
    /// Streams the transport's progress for a job, stamped with what is observed of the endpoint's
    /// workers, and pauses the job when the credit monitor finds its credit depleted. The endpoint is
    /// handed back when the stream ends, unless it was cancelled while the job is still running.
    /// </summary>
    public async IAsyncEnumerable<JobProgressModel> WatchProgressAsync(
        JobId id, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await RecoverAsync(cancellationToken).ConfigureAwait(false);
        // An id no transport knows yields an empty stream, with nothing released.
        if (!TryFind(id, out var transport))
        {
            yield break;
        }

        try
        {
            await foreach (var progress in transport.WatchProgressAsync(id, cancellationToken).ConfigureAwait(false))
            {
                // Runs for every progress item, and ObserveAsync decides whether the workers are
                // actually read.
                var reading = await ObserveAsync(transport, id, cancellationToken).ConfigureAwait(false);
                var stamped = Stamp(progress, reading, QueuedAtRunPodMs(transport, id));
                // The credit check sees the stamped progress, and a pause result replaces that
                // item in the stream.
                var paused = _creditMonitor is null
                    ? null
                    : await TryPauseForCreditAsync(transport, id, stamped, cancellationToken).ConfigureAwait(false);
                yield return paused ?? stamped;
            }
        }
        finally
        {
            // Release is skipped only when the caller cancelled and the last recorded state is not
            // terminal, so a watcher that leaves early keeps the lease for later status polls or
            // watchers.
            if (!cancellationToken.IsCancellationRequested || IsOver(transport, id))
            {
                await ReleaseAsync(id).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Pauses the job when the credit monitor, on its own cadence, finds the remaining credit no longer
    /// covers it. Returns the progress of the pause, or null when nothing was done.
    /// </summary>
    private async Task<JobProgressModel?> TryPauseForCreditAsync(
        RemoteJobApi transport,
        JobId id,
        JobProgressModel progress,
        CancellationToken cancellationToken)
    {
        // Without a monitor or a ledger record for the job, no credit check is made.
        if (_creditMonitor is null || !transport.Ledger.TryGet(id, out var remote))
        {
            return null;
        }

        // The cheap due check runs first so the hourly rate, which may need costing, is fetched
        // only when a poll is due.
        if (!_creditMonitor.IsBalancePollDue(id, progress))
        {
            return null;
        }

        var hourlyRate = await HourlyRateForAsync(id, remote, cancellationToken).ConfigureAwait(false);
        var depleted = await _creditMonitor.ReadIfDueAsync(id, progress, hourlyRate, cancellationToken)
            .ConfigureAwait(false);
        // A null reading means credit still covers the job; otherwise the transport pauses the job
        // and its progress is returned.
        return depleted is null
            ? null
            : await transport.PauseForCreditDepletionAsync(id, depleted, cancellationToken).ConfigureAwait(false);
    }

    private async Task<decimal> HourlyRateForAsync(JobId id, RemoteJob job, CancellationToken cancellationToken)
    {
        if (_hourlyRateByJob.TryGetValue(id, out var cached))
        {
            return cached;
        }

        // The request is rebuilt from the ledger's kind and parameters to price the worker's rate;
        // an empty dictionary stands in when none were recorded.
        var request = new JobRequest(job.Kind) { Parameters = job.Parameters ?? new Dictionary<string, string>() };
        var costing = await _costing.CostingForAsync(request, cancellationToken).ConfigureAwait(false);
        // Stored so later polls of this job use this rate without asking costing again.
        _hourlyRateByJob[id] = costing.HourlyRateUsd;
        return costing.HourlyRateUsd;
    }

    /// <summary>A job is over when its last recorded state is terminal.</summary>
    private static bool IsOver(RemoteJobApi transport, JobId id) =>
        transport.Ledger.LastSnapshot(id) is { State: var state } && state.IsTerminal();

    /// <summary>
    /// Cancels the job through the endpoint it ran on, then hands that endpoint back.
    /// </summary>
    public async Task<bool> CancelAsync(JobId id, CancellationToken cancellationToken = default)
    {
        await RecoverAsync(cancellationToken).ConfigureAwait(false);
        if (!TryFind(id, out var transport))
        {
            return false;
        }

        // The endpoint is released whatever the cancel returned, and that result is passed back.
        var cancelled = await transport.CancelAsync(id, cancellationToken).ConfigureAwait(false);
        await ReleaseAsync(id).ConfigureAwait(false);
        return cancelled;
    }

    /// <inheritdoc/>
    /// <remarks>Pausing a rented run is not supported.</remarks>
    public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    /// <inheritdoc/>
    public async ValueTask<bool> OwnsAsync(JobId id, CancellationToken cancellationToken = default)
    {
        await RecoverAsync(cancellationToken).ConfigureAwait(false);
        // Ownership is the same lookup TryFind does: held here or known to a transport's ledger.
        return TryFind(id, out _);
    }

    /// <inheritdoc/>
    /// <remarks>Resuming a rented run is not supported.</remarks>
    public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    /// <summary>Hands every held endpoint back.</summary>
    public async ValueTask DisposeAsync()
    {
        // Keys are enumerated while ReleaseAsync removes them, which ConcurrentDictionary allows
        // without throwing.
        foreach (var id in _held.Keys)
        {
            await ReleaseAsync(id).ConfigureAwait(false);
        }

        // The recovery gate is disposed only after every held lease has been awaited.
        _recovery.Dispose();
    }

    /// <summary>Hands every held endpoint back, waiting at most <see cref="StandDownBudget"/>.</summary>
    public void Dispose()
    {
        try
        {
            // Wait returns after StandDownBudget whether or not the handback has finished; the
            // rest keeps running in the background. A faulted disposal surfaces as the
            // AggregateException caught below.
            Task.Run(async () => await DisposeAsync().ConfigureAwait(false)).Wait(StandDownBudget);
        }
        catch (AggregateException)
        {
            // Disposal does not throw; an endpoint that was not handed back stands down on its own.
        }
    }

    /// <summary>
    /// Reads the endpoint's workers for a running job when no card is known yet or the known one is
    /// due for a refresh; otherwise, or when the read fails, derives the observation from the state alone.
    /// </summary>
    private async ValueTask<RentedRunObservation> ObserveAsync(
        RemoteJobApi transport, JobId id, CancellationToken cancellationToken)
    {
        // A job with no recorded snapshot is treated as queued.
        var state = transport.Ledger.LastSnapshot(id)?.State ?? JobState.Queued;
        // A missing entry leaves the default struct: a null reading and a default ReadAt.
        _observed.TryGetValue(id, out var last);
        var previous = last.Reading;
        var now = _clock.GetUtcNow();
        // Workers are read only for a non-terminal job, and only when there is no earlier reading,
        // the earlier one has no card, or KnownCardRefresh has passed since the last read.
        // Example: a card read at t is read again only from t plus KnownCardRefresh.
        if (_observability is { } observability && !state.IsTerminal() &&
            (previous is null || !previous.HasCard || now - last.ReadAt >= RentedRunObservation.KnownCardRefresh))
        {
            try
            {
                var workers = await observability.ReadWorkersAsync(transport.EndpointId, cancellationToken)
                    .ConfigureAwait(false);
                var derived = RentedRunObservation.Derive(state, workers, previous);
                _observed[id] = new Observed(derived, now);
                return derived;
            }
            catch (RunPodException)
            {
                // Falls back to the state alone below.
            }
            catch (HttpRequestException)
            {
                // Falls back to the state alone below.
            }
        }

        var fromState = RentedRunObservation.FromStateAlone(state, previous);
        // The earlier ReadAt is kept, or MinValue when there is none, so a fallback does not push
        // back the next worker read.
        _observed[id] = new Observed(fromState, previous is null ? DateTimeOffset.MinValue : last.ReadAt);
        return fromState;
    }

    /// <summary>
    /// Derives from the stored reading and the given state without reading workers; used where no
    /// await on observability is wanted.
    /// </summary>
    private RentedRunObservation LastObservation(JobId id, JobState state)
    {
        _observed.TryGetValue(id, out var last);
        return RentedRunObservation.FromStateAlone(state, last.Reading);
    }

    /// <summary>
    /// Overlays the observation on the transport's progress. A stage the transport itself reports is
    /// kept; the time queued at RunPod is counted while the job is still queued.
    /// </summary>
    private static JobProgressModel Stamp(JobProgressModel progress, RentedRunObservation reading, long queuedAtRunPodMs)
    {
        // A stage the transport reports from Sending through RemovingStore is kept; this range
        // test relies on the order of RentedRunStage's members.
        var keepsStage = progress.RentedStage is >= RentedRunStage.Sending and <= RentedRunStage.RemovingStore;
        return progress with
        {
            RentedStage = keepsStage ? progress.RentedStage : reading.Stage,
            RentedCard = reading.Card,
            RentedDataCentre = reading.DataCentre,
            WorkerId = reading.WorkerId ?? progress.WorkerId,
            RentedNoWorkerConfirmed = reading.NoWorkerConfirmed,
            QueuedMilliseconds = reading.Stage == RentedRunStage.Queued && progress.Error is null &&
                                 !progress.Done && !progress.Cancelled
                ? Math.Max(progress.QueuedMilliseconds, queuedAtRunPodMs)
                : progress.QueuedMilliseconds,
        };
    }

    private long QueuedAtRunPodMs(RemoteJobApi transport, JobId id)
    {
        // Example: submitted 3.5 s ago gives 3500. No ledger record, or a now not after the submit
        // time, gives 0.
        var now = _clock.GetUtcNow();
        if (!transport.Ledger.TryGet(id, out var remote) || !(now > remote.SubmittedUtc))
        {
            return 0;
        }

        return (long)(now - remote.SubmittedUtc).TotalMilliseconds;
    }

    /// <summary>The endpoint-bound transport a job was submitted through (keyed by its recorded endpoint).</summary>
    private RemoteJobApi TransportFor(string endpointId) => _byEndpoint.GetOrAdd(endpointId, _transportFor);

    private IEnumerable<RemoteJobApi> Transports() => _byEndpoint.Values;

    /// <summary>Finds the transport a job is known to — held by this instance or recorded on a
    /// transport's ledger.</summary>
    private bool TryFind(JobId id, out RemoteJobApi transport)
    {
        // Held jobs are found first; otherwise the first transport whose ledger records the id is
        // used.
        if (_held.TryGetValue(id, out var held))
        {
            transport = held.Transport;
            return true;
        }

        foreach (var candidate in Transports())
        {
            if (candidate.Ledger.TryGet(id, out _))
            {
                transport = candidate;
                return true;
            }
        }

        // Only read when false is returned; callers leave the method before touching it.
        transport = null!;
        return false;
    }

    /// <summary>
    /// Hands the held endpoint back, settles the job's store, and releases the ownership of a store the
    /// job reserved once the job is over.
    /// </summary>
    private async ValueTask ReleaseAsync(JobId id)
    {
        // Only the caller that removes the entry releases, so concurrent finishes, cancels and
        // disposal hand a lease back once.
        if (_held.TryRemove(id, out var held))
        {
            // The lease is handed back before the job's store is settled on the transport.
            await held.Lease.ReleaseAsync().ConfigureAwait(false);
            await held.Transport.SettleStoreAsync(id).ConfigureAwait(false);
            // A store reserved because the submission did not land is released only once the job
            // is over; otherwise its reservation stays.
            if (held.Unrecorded is { } unrecorded && IsOver(held.Transport, id))
            {
                _ownership?.Release(unrecorded.VolumeId);
            }
        }
    }

    /// <summary>
    /// Once per instance, reaches the transport of every rented submission recorded in the journal, so a
    /// job submitted before a restart is still found under its id.
    /// </summary>
    private async ValueTask RecoverAsync(CancellationToken cancellationToken)
    {
        // Fast path after success, taken without waiting on the semaphore.
        if (_recovered)
        {
            return;
        }

        await _recovery.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate, because another caller may have finished recovery
            // while this one waited.
            if (_recovered)
            {
                return;
            }

            // An unreadable journal is tried again on the next call.
            var settled = _journal.RentedSubmissions();
            // Returns without setting _recovered, so the next call reads the journal again.
            if (settled.Unreadable)
            {
                return;
            }

            foreach (var record in settled.Value)
            {
                // Reaching a transport adds it to _byEndpoint, which Transports and TryFind scan
                // for the job's id.
                TransportFor(record.EndpointId);
            }

            _recovered = true;
        }
        finally
        {
            _recovery.Release();
        }
    }

    /// <summary>
    /// Unrecorded is set only when the submission did not land and ownership reserved the store.
    /// </summary>
    private readonly record struct Held(RemoteJobApi Transport, RentedEndpointLease Lease, RentedRunStore? Unrecorded = null);

    /// <summary>
    /// ReadAt is MinValue when no worker read has happened yet.
    /// </summary>
    private readonly record struct Observed(RentedRunObservation? Reading, DateTimeOffset ReadAt);
}
