/*
 * Sends training and render jobs to a rented endpoint through an execution plane and keeps a
 * RemoteJobLedger in front of it, so each run can still be answered after the endpoint stops
 * reporting it. A submission is checked, built into a size-checked JSON input, costed and guarded,
 * sent, and recorded. Status reads, cancels and credit pauses reserve a slot from the shared
 * pacer, map the remote status onto the last snapshot, pass it through the optional likeness
 * collector and observe it in the ledger. Each terminal snapshot then settles the run's store.
 * _removals, _refusalsNoted and ledger notes keep that work and its notes from repeating.
 */
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calletec.Core.Licensing;
using Calletec.Core.Licensing.Clock;
using Calletec.Core.Jobs;
using Calletec.Core.Training;
using Calletec.Core.Workers;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Serialization;
using Calletec.Core.Capabilities;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Billing;
using Calletec.Infrastructure.RunPod.Model;
using Calletec.Infrastructure.RunPod.Observability;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.Transport;

/// <summary>
/// Reaches the rented GPU on RunPod through <see cref="IJobApi"/>. Every
/// submission is recorded in a ledger that sits in front of RunPod, because
/// RunPod forgets results some time after a run ends; a run it no longer knows
/// is answered from the ledger.
///
/// <para><b>Rented runs never read the local filesystem.</b> A request naming a
/// local path that was not shipped is refused, and a render batch is refused
/// before RunPod sees it.</para>
///
/// <para><b>No pause or resume.</b> Both calls return <c>false</c>.</para>
/// </summary>
public sealed partial class RemoteJobApi : IJobApi, PolyType.IShapeable<IJobApi>, IExecutionBackend
{
    /// <summary>
    /// The ledger wording for a run the endpoint no longer has a record of.
    /// </summary>
    public const string ForgottenMessage =
        "The rented endpoint no longer has a record of this run. Either its time limit expired, or it finished " +
        "more than thirty minutes ago and the result window has closed. Anything it wrote to the artifact volume is " +
        "unaffected.";

    private readonly JobKindTable _kinds;
    private readonly ICloudExecutionPlane _execution;
    private readonly RemoteJobLedger _ledger;
    private readonly IEntitlementGate _entitlementGate;
    private readonly IWorkerCompatibilityGate _workerCompatibilityGate;
    /// <summary>
    /// Prepares the policy each submission is sent under, from the costing that _policySource
    /// supplies for the request.
    /// </summary>
    private readonly IRunPodJobSubmissionGuard _submissionGuard;
    private readonly IRemoteSubmissionCostingSource _policySource;
    /// <summary>
    /// Read by PassToPresent at the trusted time when _trustedClock is set, otherwise at _clock's
    /// time.
    /// </summary>
    private readonly IPaidPassSource _paidPass;
    private readonly ITrustedClock? _trustedClock;
    private readonly IEndpointObservability? _observability;
    /// <summary>
    /// Shared by direct reads, cancels and the progress watcher, so all of this endpoint's traffic
    /// draws from one set of slots.
    /// </summary>
    private readonly PollPacer _pacer;
    private readonly PolledProgressWatcher _watcher;
    private readonly TimeProvider _clock;
    private readonly JobMetrics? _metrics;
    /// <summary>
    /// Called on every submission and recorded with the job. Without one, every job is recorded
    /// with RunPodApiKey.None.
    /// </summary>
    private readonly Func<RunPodApiKey> _restrictedKey;
    /// <summary>
    /// Null when no model catalogue was given. Otherwise it resolves a key for training use.
    /// </summary>
    private readonly Func<string, IBaseModelProfile>? _resolveProfile;
    /// <summary>
    /// Ships photographs out and removes them once a run is over. Defaults to
    /// TrainingSetShipper.Unavailable.
    /// </summary>
    private readonly ITrainingSetShipper _shipper;

    /// <summary>
    /// Collects the likeness while the run holds it, or null when no stores
    /// were given to collect with.
    /// </summary>
    private readonly RentedLikenessCollector? _collector;
    /// <summary>
    /// When null, StoreHandleFor yields no handle, so the job input carries no store section.
    /// </summary>
    private readonly IRentedRunStores? _stores;
    /// <summary>
    /// Told when a session run succeeds and its frame has landed.
    /// </summary>
    private readonly IRenderSessionStore? _sessions;

    /// <summary>
    /// What a render batch is refused with: a batch of pictures is made on this
    /// computer only.
    /// </summary>
    public const string BatchOfRendersStaysHereSentence =
        "A batch of pictures is made on this computer only, because each picture belongs in a folder on this computer. Nothing was sent.";

    /// <summary>
    /// Per-job claim on store settlement. TryAdd with false claims it while work is under way, true
    /// marks it settled, and removal after a failure lets a later terminal read try again.
    /// </summary>
    private readonly ConcurrentDictionary<JobId, bool> _removals = new();

    /// <summary>
    /// Jobs whose failure to remove their store has already been noted in the
    /// ledger, so a settled snapshot read again and again does not note it twice.
    /// </summary>
    private readonly ConcurrentDictionary<JobId, byte> _refusalsNoted = new();

    /// <summary>
    /// The presence of either key marks a render request as a batch, whatever the value.
    /// </summary>
    private const string BatchPromptsKey = "prompts";
    private const string BatchOutDirsKey = "outDirs";
    /// <summary>
    /// Filled into a note template in place of the cause, so SettledBefore can cut the fixed text
    /// that comes before any cause.
    /// </summary>
    private const string CauseMarker = "CAUSEMARKER";

    /// <summary>
    /// Whether the ledger recorded the last submission.
    /// </summary>
    public bool LastSubmissionLanded { get; private set; } = true;

    /// <param name="pacer">
    /// Serializes this endpoint's read traffic. The default builds a private one
    /// so a directly-constructed instance still paces itself.
    /// </param>
    /// <param name="workerCompatibilityGate">
    /// Checks worker compatibility before submit. The default is permissive.
    /// </param>
    public RemoteJobApi(ICloudExecutionPlane execution, RemoteJobLedger ledger,
        IEntitlementGate entitlementGate, IRunPodJobSubmissionGuard submissionGuard,
        IRemoteSubmissionCostingSource policySource, TimeProvider clock, IPaidPassSource paidPass,
        PollPacer? pacer = null, IWorkerCompatibilityGate? workerCompatibilityGate = null,
        IEndpointObservability? observability = null, JobMetrics? metrics = null,
        Func<RunPodApiKey>? restrictedKey = null, IBaseModelCatalogue? models = null,
        ITrainingSetShipper? shipper = null, IRentedRunStores? stores = null,
        IRenderSessionStore? sessions = null, IStandingStoreRecord? standing = null,
        ITrustedClock? trustedClock = null, JobKindTable? kinds = null)
    {
        // Required collaborators. The optional ones get defaults or stay null below.
        ArgumentNullException.ThrowIfNull(execution);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(entitlementGate);
        ArgumentNullException.ThrowIfNull(submissionGuard);
        ArgumentNullException.ThrowIfNull(policySource);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(paidPass);

        // The ledger attributes every job it recovers to one endpoint, so a ledger
        // holding some other endpoint's jobs would ask this one about runs it never
        // heard of. One is derived from the other, so a mismatch is a wiring fault.
        if (!string.Equals(ledger.EndpointId, execution.EndpointId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The ledger records submissions to a different endpoint than this execution plane serves, "
                + "so every job it recovered would be asked about at the wrong address.",
                nameof(ledger));
        }

        _kinds = kinds ?? JobKindTable.Shipped;
        _execution = execution;
        _ledger = ledger;
        _entitlementGate = entitlementGate;
        _clock = clock;
        _pacer = pacer ?? new PollPacer(clock);
        _submissionGuard = submissionGuard;
        _policySource = policySource;
        _paidPass = paidPass;
        _trustedClock = trustedClock;
        _workerCompatibilityGate = workerCompatibilityGate ?? new PermissiveWorkerCompatibilityGate();
        _observability = observability;
        _metrics = metrics;
        // The default key is RunPodApiKey.None, and it is read on each submission rather than once
        // here.
        _restrictedKey = restrictedKey ?? (() => RunPodApiKey.None);
        // Captures the catalogue, so a later Resolve reaches the same instance.
        _resolveProfile = models is null ? null : key => models.Resolve(key, BaseModelUse.Training);
        _shipper = shipper ?? TrainingSetShipper.Unavailable;
        // The collector exists only when stores are given. CollectsTheLikeness and every collector
        // path depend on this.
        _collector = stores is null ? null : new RentedLikenessCollector(stores, clock, standing);
        _stores = stores;
        _sessions = sessions;
        // The watcher polls through LedgerBackedStatus with the same pacer and clock, so watched
        // runs and direct reads share one pace.
        _watcher = new PolledProgressWatcher(new LedgerBackedStatus(this), _pacer, clock);
    }

    public bool CollectsTheLikeness => _collector is not null;

    public BackendDeclaration Declaration => Declared;

    public string EndpointId => _execution.EndpointId;

    public RemoteJobLedger Ledger => _ledger;

    /// <summary>
    /// A plain submission picks no card. SubmitForCardAsync is the path that ties a run to one.
    /// </summary>
    public Task<JobId> SubmitAsync(JobRequest request, CancellationToken cancellationToken = default)
        => SubmitCoreAsync(request, null, cancellationToken);

    internal Task<JobRequest> ShipPhotographsAsync(JobRequest request, CancellationToken cancellationToken)
        => _shipper.ShipAsync(request, null, cancellationToken);

    /// <summary>
    /// Removal failures are swallowed here. IO, access and HTTP failures end quietly and the
    /// Removal result is dropped.
    /// </summary>
    internal Task RemovePhotographsAsync(IReadOnlyDictionary<string, string> parameters)
        => RemoveQuietlyAsync(parameters);

    /// <summary>
    /// A null card is refused here, so only SubmitAsync submits without one.
    /// </summary>
    internal Task<JobId> SubmitForCardAsync(JobRequest request, RentedCardSnapshot chosenCard,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(chosenCard);
        return SubmitCoreAsync(request, chosenCard, cancellationToken);
    }

    private async Task<JobId> SubmitShippedAsync(JobRequest request, string? entitlementPass,
        RentedCardSnapshot? chosenCard, CancellationToken cancellationToken)
    {
        // The input is built before costing, so a local path, a render batch, a missing store key
        // or an oversized payload throws before any guard or remote call.
        var input = BuildInput(request, entitlementPass, StoreHandleFor(request));

        var costing = await _policySource.CostingForAsync(request, cancellationToken).ConfigureAwait(false);
        // The chosen card must be priced on the same basis the costing estimated with. The
        // request's own balance ceiling then replaces the costing's.
        chosenCard?.EnsurePricedFor(costing.EstimateBasis);
        costing = costing with { BalanceCeiling = RemoteRunRecord.BalanceCeilingOf(request) };

        var plan = await _submissionGuard
            .PrepareAsync(_execution.EndpointId, costing, 0.5, null, null, cancellationToken)
            .ConfigureAwait(false);
        // The card is checked again after the guard's await, right before the job is sent.
        chosenCard?.EnsureStillChosen();

        RunPodJobSubmission submission;
        try
        {
            // Two failures are translated: a key without permission becomes
            // RestrictedKeyCannotSubmitException, and no GPU supply becomes
            // RentedSubmitConflictException. Any other exception propagates.
            submission = await _execution.SubmitAsync(input, plan.Policy, cancellationToken).ConfigureAwait(false);
        }
        catch (RunPodException ex) when (ex.Failure == RunPodFailure.KeyNotPermitted)
        {
            throw new RestrictedKeyCannotSubmitException(_execution.EndpointId, ex);
        }
        catch (RunPodException ex) when (ex.SignalsNoGpuSupply())
        {
            throw new RentedSubmitConflictException(_execution.EndpointId, ex);
        }

        // A fresh local JobId is paired with the remote id. Callers only ever see the local one,
        // and the submit time comes from _clock.
        var job = new RemoteJob(JobId.New(), submission.Id, request.Kind, _execution.EndpointId,
            _clock.GetUtcNow(), request.Parameters);
        // The id is returned even when the ledger did not record the job. That outcome is visible
        // only through LastSubmissionLanded.
        LastSubmissionLanded = _ledger.Record(job, _restrictedKey(),
            RemoteRunRecord.WithCard(request.Parameters, chosenCard?.Chosen));
        return job.Id;
    }

    /// <summary>
    /// Unknown ids answer null. A terminal snapshot is answered from the ledger with no remote
    /// call, but store settlement is retried in case an earlier attempt failed. Anything else is
    /// read remotely and spends a pacer slot.
    /// </summary>
    public async Task<JobSnapshot?> GetStatusAsync(JobId id, CancellationToken cancellationToken = default)
    {
        if (!_ledger.TryGet(id, out var job))
        {
            return null;
        }

        var settled = _ledger.LastSnapshot(id);
        if (settled is not null && settled.State.IsTerminal())
        {
            await RemovePhotographsIfOverAsync(job, settled).ConfigureAwait(false);
            return settled;
        }

        return await ReadAsync(job, spendASlot: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Answered from the ledger alone. No remote call is made and no slot is spent.
    /// </summary>
    public Task<IReadOnlyList<JobSnapshot>> ListAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<JobSnapshot>>(_ledger.Snapshots());

    public IAsyncEnumerable<JobProgress> WatchProgressAsync(JobId id, CancellationToken cancellationToken = default)
        => WatchProgressAsync(id, PollAttention.Attended, cancellationToken);

    public IAsyncEnumerable<JobProgress> WatchProgressAsync(JobId id, PollAttention attention,
        CancellationToken cancellationToken = default)
        => _watcher.WatchAsync(id, attention, cancellationToken);

    /// <summary>
    /// Returns true only when this call leaves the run cancelled. An unknown or already ended run
    /// gives false, and a run RunPod no longer knows is recorded as forgotten and also gives false.
    /// </summary>
    public async Task<bool> CancelAsync(JobId id, CancellationToken cancellationToken = default)
    {
        if (!_ledger.TryGet(id, out var job))
        {
            return false;
        }

        var last = _ledger.LastSnapshot(id);
        if (last is not null && last.State.IsTerminal())
        {
            await RemovePhotographsIfOverAsync(job, last).ConfigureAwait(false);
            return false;
        }

        // A run the collector is holding is stopped locally, and RunPod is not called.
        if (await CancelCollectionAsync(job).ConfigureAwait(false) is not null)
        {
            return true;
        }

        RunPodJobStatus status;
        try
        {
            await SpendAsync(cancellationToken).ConfigureAwait(false);
            status = await _execution.CancelAsync(job.RemoteId, cancellationToken).ConfigureAwait(false);
        }
        catch (RunPodException ex) when (ex.Failure == RunPodFailure.NotFound)
        {
            // Forgotten keeps an earlier terminal snapshot if there is one. Otherwise it records
            // the run as failed with ForgottenMessage.
            var forgotten = _ledger.Observe(
                await HeldForCollectionAsync(job, null, Forgotten(job)).ConfigureAwait(false));
            await RemovePhotographsIfOverAsync(job, forgotten).ConfigureAwait(false);
            return false;
        }

        // The cancel reply is mapped onto the last snapshot. If the run had already completed or
        // failed, the result is not Cancelled and false is returned.
        var snapshot = _ledger.Observe(await HeldForCollectionAsync(job, status,
            RunPodJobStatusMap.SnapshotOf(job, status, _clock.GetUtcNow(), _ledger.LastSnapshot(id)))
            .ConfigureAwait(false));
        await RemovePhotographsIfOverAsync(job, snapshot).ConfigureAwait(false);
        return snapshot.State == JobState.Cancelled;
    }

    /// <summary>
    /// Throws for a job this ledger does not hold. A NotFound from the cancel is swallowed, which
    /// leaves status null, so a forgotten run is still recorded as paused for credit.
    /// </summary>
    internal async Task<JobProgress> PauseForCreditDepletionAsync(JobId id, CreditDepletionReading reading,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reading);
        if (!_ledger.TryGet(id, out var job))
        {
            throw new InvalidOperationException("The job is not recorded on this endpoint.");
        }

        // Captured before the cancel, so the pause builds on the progress the run had reached.
        var held = _ledger.LastSnapshot(id);
        RunPodJobStatus? status = null;
        try
        {
            await SpendAsync(cancellationToken).ConfigureAwait(false);
            status = await _execution.CancelAsync(job.RemoteId, cancellationToken).ConfigureAwait(false);
        }
        catch (RunPodException ex) when (ex.Failure == RunPodFailure.NotFound)
        {
        }

        // A run that ended on its own before the cancel reached it keeps its own
        // ending; anything else is recorded as paused for credit.
        if (status is { State: RunPodJobState.Completed or RunPodJobState.Failed or RunPodJobState.TimedOut })
        {
            var ended = _ledger.Observe(await HeldForCollectionAsync(job, status,
                RunPodJobStatusMap.SnapshotOf(job, status, _clock.GetUtcNow(), held)).ConfigureAwait(false));
            await RemovePhotographsIfOverAsync(job, ended).ConfigureAwait(false);
            // Falls back from the new progress, to the held progress, to an empty one.
            return ended.Progress ?? held?.Progress ?? new JobProgress();
        }

        // The checkpoint is the reading's, else the recommended one, else the last listed. With
        // Checkpoints [a, b, c] and neither of the others set, it is c. With no checkpoints at all
        // it is null.
        var progress = held?.Progress ?? new JobProgress();
        var paused = progress with
        {
            CreditPaused = true,
            CreditPauseShortfallUsd = reading.ShortfallUsd,
            CreditPauseCheckpoint = reading.Checkpoint
                ?? progress.RecommendedCheckpoint
                ?? (progress.Checkpoints.Count > 0 ? progress.Checkpoints[progress.Checkpoints.Count - 1] : null),
            Cancelled = false,
            Done = false,
            Error = null,
            RentedStage = null,
            Message = RentedCreditPauseCopy.PauseNotice(reading.ShortfallUsd, reading.AvailableBalanceUsd)
        };

        // Recorded as Cancelled with CreditPaused set. RemovePhotographsIfOverAsync returns early
        // on CreditPaused, so the store is left in place.
        _ledger.Observe(new JobSnapshot
        {
            Id = id,
            Kind = job.Kind,
            State = JobState.Cancelled,
            Progress = paused,
            SubmittedUtc = job.SubmittedUtc,
            StartedUtc = held?.StartedUtc,
            CompletedUtc = _clock.GetUtcNow()
        });
        return paused;
    }

    /// <summary>
    /// Returns null when there is no collector, the run is not being collected, or StopAsync yields
    /// nothing. CancelAsync then goes on to cancel at RunPod.
    /// </summary>
    private async Task<JobSnapshot?> CancelCollectionAsync(RemoteJob job)
    {
        if (_collector is null || !_collector.IsCollecting(job.Id))
        {
            return null;
        }

        var held = _ledger.LastSnapshot(job.Id);
        var stopped = await _collector.StopAsync(job.Id).ConfigureAwait(false);
        if (stopped is null)
        {
            return null;
        }

        var now = _clock.GetUtcNow();
        // The stopped progress is marked cancelled and cleared of stage, done and error, so the
        // ledger shows a plain cancel.
        var progress = stopped.Progress with { RentedStage = null, Cancelled = true, Done = false, Error = null };
        var cancelled = _ledger.Observe(new JobSnapshot
        {
            Id = job.Id,
            Kind = job.Kind,
            State = JobState.Cancelled,
            Progress = progress,
            SubmittedUtc = job.SubmittedUtc,
            StartedUtc = held?.StartedUtc,
            CompletedUtc = now
        });
        await RemovePhotographsIfOverAsync(job, cancelled).ConfigureAwait(false);
        return cancelled;
    }

    /// <summary>
    /// Every remote reading passes through here before the ledger sees it, so the collector can
    /// replace it while it holds the run. Without a collector the reading goes through unchanged.
    /// </summary>
    private Task<JobSnapshot> HeldForCollectionAsync(RemoteJob job, RunPodJobStatus? status, JobSnapshot reading)
    {
        if (_collector is not null)
        {
            return _collector.HoldAsync(job, status, reading);
        }

        return Task.FromResult(reading);
    }

    /// <summary>
    /// Both always answer false. Credit pauses go through PauseForCreditDepletionAsync instead.
    /// </summary>
    public Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    public Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    public static JsonElement BuildInput(JobRequest request)
        => BuildInput(request, (string?)null);

    public static JsonElement BuildInput(JobRequest request, string? entitlementPass)
        => BuildInput(request, entitlementPass, (RentedStoreHandle?)null);

    /// <summary>
    /// A store section is added only when a handle is given. A mounted store sends no key, and an
    /// unmounted one must have a key or the call throws PhotographsNotSentException.
    /// </summary>
    public static JsonElement BuildInput(JobRequest request, string? entitlementPass, RentedStoreHandle? store)
    {
        ArgumentNullException.ThrowIfNull(request);

        RemoteStoreInput? storeInput = null;
        if (store is not null)
        {
            var carriesKey = !store.Mounted;
            if (carriesKey && !store.Key.HasValue)
            {
                throw new PhotographsNotSentException(
                    "A rented run needs the S3 key that carries your photographs to the card and your likeness back, and none is stored on this computer.");
            }

            storeInput = new RemoteStoreInput(store.Endpoint.ToString(), store.Bucket, store.Region, store.Prefix,
                store.Mounted,
                carriesKey ? store.Key.AccessKeyId : null,
                carriesKey ? store.Key.SecretAccessKey : null);
        }

        // The size check runs on the exact serialized bytes. Those same bytes are parsed back into
        // the returned JsonElement, so what was measured is what gets sent.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new RemoteJobInput(request.Kind, WireParameters(request), entitlementPass, storeInput),
            InfrastructureJsonContext.Default.RemoteJobInput);

        if (!RunPodLimits.PayloadFits(bytes.Length, false))
        {
            throw new RunPodException(RunPodFailure.PayloadTooLarge,
                $"A job description of {bytes.Length} bytes exceeds the 10485760-byte ceiling RunPod accepts. Files travel out "
                + "of band and are named by reference.");
        }

        return JsonSerializer.Deserialize(bytes, InfrastructureJsonContext.Default.JsonElement);
    }

    /// <summary>
    /// Ungated kinds present no pass. For gated kinds the paid pass is read, a refusal is recorded
    /// in metrics and then thrown, and otherwise the certificate text is returned.
    /// </summary>
    private string? PassToPresent(string jobKind)
    {
        if (!EntitlementPolicy.IsGated(jobKind))
        {
            return null;
        }

        var reading = _paidPass.Read(_trustedClock?.UtcNow ?? _clock.GetUtcNow());
        if (!reading.CanPresent)
        {
            var decision = EntitlementDecision.Refused(reading.Refusal);
            _metrics?.RecordEntitlement(jobKind, decision);
            throw new EntitlementRefusedException(decision);
        }

        return reading.CertificateText;
    }

    /// <summary>
    /// Null when there are no stores or the parameters name no store. Only then does the input go
    /// without a store section.
    /// </summary>
    private RentedStoreHandle? StoreHandleFor(JobRequest request)
    {
        if (_stores is null || !RentedRunStore.TryRead(request.Parameters, out var store))
        {
            return null;
        }

        return _stores.HandleFor(store);
    }

    /// <summary>
    /// Only "render" requests are refused, and only when one of the batch keys is present. A render
    /// carrying just "prompts" throws, while a "train-pipeline" request with the same keys passes.
    /// </summary>
    public static void RefuseABatchOfRenders(JobRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.Equals(request.Kind, "render", StringComparison.Ordinal)
            && (request.Parameters.ContainsKey(BatchPromptsKey) || request.Parameters.ContainsKey(BatchOutDirsKey)))
        {
            throw new InvalidOperationException(BatchOfRendersStaysHereSentence);
        }
    }

    private static IReadOnlyDictionary<string, string> WireParameters(JobRequest request)
    {
        // A training request that names a local path must already be shipped or it is refused.
        // Local paths are then stripped, so the rented run receives none.
        if (string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal))
        {
            if (TrainingSetParameters.NamesALocalPath(request.Parameters)
                && !TrainingSetParameters.IsShipped(request.Parameters))
            {
                throw new PhotographsNotSentException(
                    "This copy of Calletec cannot yet send your photographs to a rented card.");
            }

            return TrainingSetParameters.WithoutLocalPaths(request.Parameters);
        }

        if (string.Equals(request.Kind, "render", StringComparison.Ordinal))
        {
            // For renders, the batch check comes first, then merged files are refused, then
            // unshipped local paths are refused, before local paths are stripped.
            RefuseABatchOfRenders(request);
            if (RenderShipmentParameters.NamesMergedFiles(request.Parameters))
            {
                throw new PhotographsNotSentException(
                    "A rented render can merge only your likeness. Render on this computer to merge further trained files.");
            }

            if (RenderShipmentParameters.NamesALocalPath(request.Parameters)
                && !RenderShipmentParameters.IsShipped(request.Parameters))
            {
                throw new PhotographsNotSentException(
                    "This copy of Calletec cannot yet send your likeness to a rented card.");
            }

            return RenderShipmentParameters.WithoutLocalPaths(request.Parameters);
        }

        // Other kinds are sent with their parameters unchanged.
        return request.Parameters;
    }

    /// <summary>
    /// Acts only on a known job whose last snapshot is terminal. Otherwise it does nothing.
    /// </summary>
    internal async Task SettleStoreAsync(JobId id)
    {
        if (_ledger.TryGet(id, out var job))
        {
            var last = _ledger.LastSnapshot(id);
            if (last is not null && last.State.IsTerminal())
            {
                await RemovePhotographsIfOverAsync(job, last).ConfigureAwait(false);
            }
        }
    }

    private async Task RemovePhotographsIfOverAsync(RemoteJob job, JobSnapshot snapshot)
    {
        // A run paused for credit keeps its store, even though its snapshot state is terminal.
        if (snapshot.Progress is { CreditPaused: true })
        {
            return;
        }

        // Only a terminal snapshot of a job with parameters proceeds, and only the caller that
        // wins the TryAdd claim does. Concurrent or repeated reads return here.
        if (!snapshot.State.IsTerminal() || job.Parameters is null || !_removals.TryAdd(job.Id, false))
        {
            return;
        }

        var named = RentedRunStore.TryRead(job.Parameters, out var store);
        // Notes are non-null for a run recovered after it ended. They show whether an earlier
        // process already settled or refused this store.
        var notes = _ledger.NotesOfRecoveredEnd(job.Id);
        if (named && notes is not null)
        {
            // An earlier settling note means there is nothing left to do, and the claim is marked
            // settled without calling the shipper.
            if (SettledBefore(store, notes, out var refused))
            {
                _removals[job.Id] = true;
                return;
            }

            // An earlier refusal note is counted as already written, so a new failure does not add
            // a second one.
            if (refused)
            {
                _refusalsNoted.TryAdd(job.Id, 0);
            }
        }

        if (named && store.Standing)
        {
            // For a standing store, an answered call is noted as standing because it was asked
            // for. A failed call is noted once, and the claim is released so a later read retries.
            var kept = await RemoveQuietlyAsync(job.Parameters).ConfigureAwait(false);
            if (kept.Answered)
            {
                _ledger.Note(job.Id, RentedStoreJournalNotes.StandsBecauseYouAsked(store.VolumeId));
                _removals[job.Id] = true;
            }
            else
            {
                if (_refusalsNoted.TryAdd(job.Id, 0))
                {
                    _ledger.Note(job.Id,
                        RentedStoreJournalNotes.PhotographsLeftOnTheStandingStore(store.VolumeId, kept.Cause ?? string.Empty));
                }

                _removals.TryRemove(job.Id, out _);
            }

            return;
        }

        if (named && store.Session)
        {
            // A session store is never removed here. FrameLanded fires only on success for a run
            // not recovered from notes, and either outcome settles the claim.
            if (snapshot.State == JobState.Succeeded)
            {
                if (notes is null)
                {
                    _sessions?.FrameLanded(job.Id);
                }

                _ledger.Note(job.Id, RentedStoreJournalNotes.StandsForTheSession(store.VolumeId));
            }
            else
            {
                _ledger.Note(job.Id, RentedStoreJournalNotes.StandsForTheSessionNoFrames(store.VolumeId));
            }

            _removals[job.Id] = true;
            return;
        }

        // Any other store is removed. An answer is noted as deleted or already gone, and a failure
        // is noted once and released for retry. With no store named, nothing is noted, though an
        // answered call still settles the claim.
        var removal = await RemoveQuietlyAsync(job.Parameters).ConfigureAwait(false);
        if (named && removal.Answered)
        {
            _ledger.Note(job.Id, removal.Removed
                ? RentedStoreJournalNotes.Deleted(store.VolumeId)
                : RentedStoreJournalNotes.AlreadyGone(store.VolumeId));
        }
        else if (named && _refusalsNoted.TryAdd(job.Id, 0))
        {
            _ledger.Note(job.Id, RentedStoreJournalNotes.NotDeleted(store.VolumeId, removal.Cause ?? string.Empty));
        }

        if (removal.Answered)
        {
            _removals[job.Id] = true;
        }
        else
        {
            _removals.TryRemove(job.Id, out _);
        }
    }

    /// <summary>
    /// Settled means some note exactly matches a settling note for this store type. Refused means
    /// some note starts with the refusal template's text before CauseMarker, whatever cause follows
    /// it.
    /// </summary>
    private static bool SettledBefore(RentedRunStore store, IReadOnlyList<string> notes, out bool refused)
    {
        var volume = store.VolumeId;
        string[] settled = store switch
        {
            { Standing: true } => [RentedStoreJournalNotes.StandsBecauseYouAsked(volume)],
            { Session: true } =>
            [
                RentedStoreJournalNotes.StandsForTheSession(volume),
                RentedStoreJournalNotes.StandsForTheSessionNoFrames(volume)
            ],
            _ => [RentedStoreJournalNotes.Deleted(volume), RentedStoreJournalNotes.AlreadyGone(volume)]
        };

        // With a template such as "Not deleted: CAUSEMARKER", the prefix is "Not deleted: ", which
        // matches a note with any cause after it.
        var refusal = PrefixOf(store.Standing
            ? RentedStoreJournalNotes.PhotographsLeftOnTheStandingStore(volume, CauseMarker)
            : RentedStoreJournalNotes.NotDeleted(volume, CauseMarker));

        refused = notes.Any(note => note.StartsWith(refusal, StringComparison.Ordinal));
        return notes.Any(note => settled.Contains(note, StringComparer.Ordinal));

        static string PrefixOf(string template)
            => template.Substring(0, template.IndexOf(CauseMarker, StringComparison.Ordinal));
    }

    /// <summary>
    /// The removal ignores the caller's cancellation. Only IO, access and HTTP failures become a
    /// failed Removal, and other exceptions propagate.
    /// </summary>
    private async Task<Removal> RemoveQuietlyAsync(IReadOnlyDictionary<string, string> parameters)
    {
        try
        {
            return Removal.AnsweredNow(
                await _shipper.RemoveAsync(parameters, CancellationToken.None).ConfigureAwait(false));
        }
        catch (IOException ex)
        {
            return Removal.Failed(ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            return Removal.Failed(ex);
        }
        catch (HttpRequestException ex)
        {
            return Removal.Failed(ex);
        }
    }

    /// <summary>
    /// An earlier terminal snapshot wins, so a run that really ended is never rewritten as
    /// forgotten. Otherwise the run fails with ForgottenMessage as both its error and its progress
    /// error.
    /// </summary>
    private JobSnapshot Forgotten(RemoteJob job)
    {
        var last = _ledger.LastSnapshot(job.Id);
        if (last is not null && last.State.IsTerminal())
        {
            return last;
        }

        var now = _clock.GetUtcNow();
        return new JobSnapshot
        {
            Id = job.Id,
            Kind = job.Kind,
            State = JobState.Failed,
            Progress = (last?.Progress ?? new JobProgress { Phase = job.Kind }) with { Error = ForgottenMessage },
            Error = ForgottenMessage,
            SubmittedUtc = job.SubmittedUtc,
            StartedUtc = last?.StartedUtc,
            CompletedUtc = now
        };
    }

    /// <summary>
    /// spendASlot is false only for the watcher's polls. Direct reads reserve a pacer slot first.
    /// </summary>
    private async Task<JobSnapshot> ReadAsync(RemoteJob job, bool spendASlot, CancellationToken cancellationToken)
    {
        RunPodJobStatus status;
        try
        {
            if (spendASlot)
            {
                await SpendAsync(cancellationToken).ConfigureAwait(false);
            }

            status = await _execution.GetStatusAsync(job.RemoteId, cancellationToken).ConfigureAwait(false);
        }
        catch (RunPodException ex) when (ex.Failure == RunPodFailure.RateLimited)
        {
            // A rate limit pushes the pacer back by the given delay. The caller then gets the last
            // snapshot, or a recorded InQueue snapshot if none exists yet, rather than an error.
            if (ex.RetryAfter is { } retryAfter)
            {
                _pacer.Defer(retryAfter);
            }

            var last = _ledger.LastSnapshot(job.Id);
            if (last is not null)
            {
                return last;
            }

            var queued = RunPodJobStatusMap.SnapshotOf(job,
                new RunPodJobStatus(job.RemoteId, RunPodJobState.InQueue, null, null, null, null),
                _clock.GetUtcNow(), null);
            return _ledger.Observe(queued);
        }
        catch (RunPodException ex) when (ex.Failure == RunPodFailure.NotFound)
        {
            // A run RunPod has forgotten is resolved through the collector and the ledger, then
            // its store is settled.
            var forgotten = _ledger.Observe(
                await HeldForCollectionAsync(job, null, Forgotten(job)).ConfigureAwait(false));
            await RemovePhotographsIfOverAsync(job, forgotten).ConfigureAwait(false);
            return forgotten;
        }

        // The previous snapshot is passed so the mapping can carry earlier progress forward.
        var snapshot = _ledger.Observe(await HeldForCollectionAsync(job, status,
            RunPodJobStatusMap.SnapshotOf(job, status, _clock.GetUtcNow(), _ledger.LastSnapshot(job.Id)))
            .ConfigureAwait(false));
        await RemovePhotographsIfOverAsync(job, snapshot).ConfigureAwait(false);
        return snapshot;
    }

    private async Task SpendAsync(CancellationToken cancellationToken)
    {
        // Reserve returns how long to wait for this caller's slot. The delay runs on _clock, so an
        // injected TimeProvider governs it.
        var wait = _pacer.Reserve();
        if (wait > TimeSpan.Zero)
        {
            await Task.Delay(wait, _clock, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RefreshWorkerObservationAsync(CancellationToken cancellationToken)
    {
        // Acts only when observability is set and the gate is an ObservedWorkerCompatibilityGate.
        // A permissive gate is never refreshed.
        if (_observability is null || _workerCompatibilityGate is not ObservedWorkerCompatibilityGate gate)
        {
            return;
        }

        try
        {
            var listing = await _observability.ReadWorkersAsync(_execution.EndpointId, cancellationToken)
                .ConfigureAwait(false);
            gate.Observe(listing);
        }
        catch (RunPodException)
        {
            // An unreadable listing leaves the gate as it was.
        }
        catch (HttpRequestException)
        {
            // An unreachable endpoint leaves the gate as it was.
        }
    }

    /// <summary>
    /// The one declaration shared by every instance and returned by Declaration. Its payload
    /// ceiling matches the byte limit named in BuildInput's error.
    /// </summary>
    public static BackendDeclaration Declared { get; } = new BackendDeclaration
    {
        BackendId = "runpod.serverless",
        Capabilities = new HashSet<Capability> { Capability.TrainAdapter, Capability.RenderImage },
        Cost = BackendCost.PerSecond(RunPodCost.PerSecondRate(1.10m)),
        Limits = new BackendLimits
        {
            PayloadCeilingBytes = 10_485_760L,
            ExecutionTimeout = RunPodLimits.CalletecExecutionTimeout,
            ResultExpiry = RunPodLimits.AsyncResultRetention
        },
        Privacy = PrivacyPosture.RentedHardwareInTheOwnersAccount
    };

    /// <summary>
    /// Answered means the shipper replied, whether or not anything was removed. Cause is set only
    /// when the call failed.
    /// </summary>
    private readonly record struct Removal(bool Answered, bool Removed, string? Cause)
    {
        public static Removal AnsweredNow(bool removed) => new(true, removed, null);

        public static Removal Failed(Exception cause) => new(false, false, CauseOf(cause));

        /// <summary>
        /// The first RunPodException in the inner-exception chain wins, with its wire text
        /// stripped. If nothing is left it falls back to Describe, and with no RunPodException the
        /// outer message is used.
        /// </summary>
        private static string CauseOf(Exception cause)
        {
            for (var current = cause; current is not null; current = current.InnerException)
            {
                if (current is RunPodException runPod)
                {
                    var plain = RunPodFault.WithoutWire(runPod.Message).Trim();
                    return plain.Length > 0 ? plain : runPod.Describe();
                }
            }

            return cause.Message;
        }
    }

    /// <summary>
    /// Feeds the watcher by reading through the owner, so every poll also settles stores and
    /// updates the ledger.
    /// </summary>
    private sealed class LedgerBackedStatus : IPollableJobStatus
    {
        private RemoteJobApi _owner;
        public LedgerBackedStatus(RemoteJobApi owner) => _owner = owner;

        public async Task<JobProgress?> PollAsync(JobId id, CancellationToken cancellationToken = default)
        {
            if (!_owner._ledger.TryGet(id, out var job))
            {
                return null;
            }
            // Polled through the ledger so a run that vanished after its window
            // (e.g. RunPod forgetting an errored run) resolves to the ledger's
            // retained terminal answer rather than repeating NOT_FOUND forever.
            var snapshot = await _owner.ReadAsync(job, spendASlot: false, cancellationToken).ConfigureAwait(false);
            // A terminal snapshot's progress is marked as ended, so the watcher sees the run
            // finish even when RunPod's progress never said so.
            return snapshot.State.IsTerminal() ? Ended(snapshot) : snapshot.Progress;
        }

        /// <summary>
        /// Makes a terminal snapshot's ending visible in its progress: unless the
        /// progress already says it ended, or is paused for credit, it is marked
        /// done, cancelled or failed after the snapshot's state.
        /// </summary>
        private static JobProgress Ended(JobSnapshot snapshot)
        {
            var progress = snapshot.Progress ?? new JobProgress { Phase = snapshot.Kind };

            if (PolledProgressWatcher.IsTerminal(progress) || progress.CreditPaused)
            {
                return progress;
            }

            // Anything other than success or cancel counts as failure. It takes the snapshot's
            // error, or a fixed sentence when there is none.
            return snapshot.State switch
            {
                JobState.Succeeded => progress with { Done = true },
                JobState.Cancelled => progress with { Cancelled = true },
                _ => progress with { Error = snapshot.Error ?? "The rented run failed, and RunPod gave no reason." }
            };
        }
    }

    /// <summary>
    /// The wire shape of a job input, serialized through InfrastructureJsonContext. EntitlementPass
    /// and Store are null when not needed.
    /// </summary>
    internal sealed record RemoteJobInput(
        string Kind,
        IReadOnlyDictionary<string, string> Parameters,
        string? EntitlementPass = null,
        RemoteStoreInput? Store = null);

    /// <summary>
    /// AccessKeyId and SecretAccessKey are set only for a store that is not mounted.
    /// </summary>
    internal sealed record RemoteStoreInput(
        string Endpoint,
        string Bucket,
        string Region,
        string Prefix,
        bool Mounted,
        string? AccessKeyId = null,
        string? SecretAccessKey = null);
}
