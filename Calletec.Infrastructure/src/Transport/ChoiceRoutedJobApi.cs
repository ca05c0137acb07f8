/*
 * Routes every job call to exactly one backend. A submission passes MayLeaveThisComputer and the
 * remote-execution choice, then goes by kind (training, render or other) to the local engine or a
 * rented backend. Status, cancel, pause, resume and progress first find the job's owner through
 * OwnerOfAsync. Each backend is built lazily from its factory under one lock. Rented backends are
 * also appended to a copy-on-write array that is read without the lock, so ownership lookups and
 * listing see every rented backend built so far. Listing joins the results of the vendor cloud,
 * the rented backends and the local engine, in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Calletec.Core.Capabilities;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Hostinger;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.Transport;

/// <summary>
/// The one <see cref="IJobApi"/> the engine and the app ask. It holds the remote-execution choice, the journal of rented submissions and
/// the backends, and answers every call with whichever single <see cref="IJobApi"/> the choice selects or the job is owned by.
/// </summary>
/// <remarks>
/// With remote execution off, or with a kind that may not leave this computer, every call goes straight to the local engine. A job already
/// handed to a rented backend stays with it after the choice changes, found by asking each built backend whether it owns the job.
/// <para>
/// Whether a kind may leave is not decided by branching on the kind: <see cref="MayLeaveThisComputer"/> looks up the capability the kind
/// needs and asks the declarations of the rented backends whether they can supply it when bytes may leave the owner's machine.
/// </para>
/// </remarks>
public sealed class ChoiceRoutedJobApi : IJobApi, IExecutionBackend
{
    /// <summary>
    /// Only the kinds listed here can ever leave. Any other kind, and a null kind, runs locally.
    /// Keys compare ordinally, so "Render" does not match "render".
    /// </summary>
    private static readonly FrozenDictionary<string, Capability> NeedOfAKindThatMayLeave =
        new Dictionary<string, Capability>(StringComparer.Ordinal)
        {
            ["train-pipeline"] = Capability.TrainAdapter,
            ["render"] = Capability.RenderImage,
            ["sittings-run"] = Capability.RenderImage,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Wraps only the declarations of the two rented backends, so capability questions are answered
    /// without building a real backend.
    /// </summary>
    private static readonly CapabilityResolver RentedSuppliers = new(
        [new DeclaredOnly(RemoteJobApi.Declared), new DeclaredOnly(Calletec.Infrastructure.Hostinger.HostingerCloudProvider.Declared)]);

    /// <summary>
    /// Every leave check uses this one context, which judges the rented case as if bytes may leave
    /// the owner's machine.
    /// </summary>
    private static readonly CapabilityContext WhatARentedChoiceAllows = new() { BytesMayLeaveTheOwnersMachine = true };

    /// <summary>
    /// The declaration reported when the selected backend does not declare one itself: the local engine's.
    /// </summary>
    public static BackendDeclaration Declared => LocalJobApi.Declared;

    /// <summary>
    /// Who is signed in, evaluated at the moment a training road is chosen rather than when the engine is built.
    /// </summary>
    /// <remarks>
    /// Optional; a <c>null</c> here means "not signed in".
    /// </remarks>
    public Func<string?>? SignedInAccount { get; init; }

    private readonly IRemoteExecutionChoiceStore _choice;
    private readonly IJobJournal _journal;
    private readonly Func<IJobApi> _local;
    private readonly Func<string, IJobApi> _rentedForProvider;
    private readonly ICloudGpuProviderChoiceStore? _providerChoice;
    private readonly bool _refusesTheOwnKeyRoad;
    private readonly IRenderRoad? _renderRoad;
    private readonly ITrainingSetShipper? _shipper;
    /// <summary>
    /// Cached local backend. It is set once under _resolving and compared by reference in
    /// SubmitAsync.
    /// </summary>
    private IJobApi? _localBackend;
    /// <summary>
    /// One lock guards the building of the local, vendor cloud and rented backends, so each factory
    /// runs at most once per backend.
    /// </summary>
    private readonly System.Threading.Lock _resolving = new();
    private readonly Func<IJobApi>? _calletecCloud;
    private IJobApi? _calletecCloudBackend;
    /// <summary>
    /// A separate flag makes the vendor factory run only once, even when its result is null.
    /// </summary>
    private bool _calletecCloudResolved;

    /// <summary>Whether a job was recorded as rented, cached per job once known.</summary>
    private readonly ConcurrentDictionary<JobId, bool> _recordedAsRented = new();

    /// <summary>
    /// The rented backends already built, one per cloud provider.
    /// </summary>
    private readonly Dictionary<string, IJobApi> _rentedByProvider = new(StringComparer.Ordinal);
    /// <summary>
    /// Copy-on-write list of the rented backends in build order. It is replaced, never mutated, so
    /// readers can take it with Volatile.Read outside the lock.
    /// </summary>
    private IJobApi[] _rentedBuilt = Array.Empty<IJobApi>();

    /// <param name="choice">The one decision: this computer's own GPU, or the remote engine. Read on every call so a change while running is honoured.</param>
    /// <param name="journal">The journal that records which submissions were rented.</param>
    /// <param name="local">The local backend, resolved the first time it is needed.</param>
    /// <param name="rentedForProvider">Builds the rented backend for a cloud provider; each is built once and kept for the life of the process.</param>
    /// <param name="renderRoad">Decides where a <c>render</c> runs. Optional, for test compositions.</param>
    /// <param name="shipper">Removes what a previous submission shipped. Optional, for test compositions.</param>
    /// <param name="providerChoice">The cloud provider the person chose. Optional, for test compositions.</param>
    /// <param name="refusesTheOwnKeyRoad">Whether a rented submission is refused when the own-key RunPod road is the one chosen.</param>
    /// <param name="calletecCloud">The vendor cloud backend, asked first about job ownership. Optional.</param>
    public ChoiceRoutedJobApi(
        IRemoteExecutionChoiceStore choice,
        IJobJournal journal,
        Func<IJobApi> local,
        Func<string, IJobApi> rentedForProvider,
        IRenderRoad? renderRoad = null,
        ITrainingSetShipper? shipper = null,
        ICloudGpuProviderChoiceStore? providerChoice = null,
        bool refusesTheOwnKeyRoad = false,
        Func<IJobApi>? calletecCloud = null)
    {
        // The four required dependencies throw when null. The optional ones may stay null, which
        // switches off the road, shipment or vendor-cloud steps that use them.
        ArgumentNullException.ThrowIfNull(choice);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(rentedForProvider);
        _choice = choice;
        _journal = journal;
        _local = local;
        _rentedForProvider = rentedForProvider;
        _renderRoad = renderRoad;
        _shipper = shipper;
        _providerChoice = providerChoice;
        _refusesTheOwnKeyRoad = refusesTheOwnKeyRoad;
        _calletecCloud = calletecCloud;
    }

    /// <summary>
    /// The road the most recent render submission decided on, so the app can say where it will run. Null before any such submission.
    /// </summary>
    public RenderRoadDecision? LastRenderRoad { get; private set; }

    /// <summary>
    /// The kinds that may leave this computer, in ordinal order.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> KindsThatMayLeave { get; } =
        NeedOfAKindThatMayLeave.Keys.Where(MayLeaveThisComputer).OrderBy(static kind => kind, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Whether a kind may leave this computer: it needs a known capability, and a rented backend declares it can supply that capability
    /// when bytes may leave the owner's machine.
    /// </summary>
    public static bool MayLeaveThisComputer(string kind) =>
        kind is not null
        && NeedOfAKindThatMayLeave.TryGetValue(kind, out var need)
        && RentedSuppliers.Resolve(need, WhatARentedChoiceAllows).IsResolved;

    /// <summary>
    /// Follows the current choice, so reading it may build the local or a rented backend. A backend
    /// that is not an IExecutionBackend reports the local declaration.
    /// </summary>
    public BackendDeclaration Declaration => ForSwitch() is IExecutionBackend backend ? backend.Declaration : Declared;

    public async Task<JobId> SubmitAsync(JobRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // ForSubmitAsync may throw a refusal of the own-key road before anything is sent. It may
        // also rewrite the request, and the rewritten request is the one submitted.
        var (backend, submitted) = await ForSubmitAsync(request, cancellationToken).ConfigureAwait(false);
        var id = await backend.SubmitAsync(submitted, cancellationToken).ConfigureAwait(false);
        // Only jobs sent to the local backend are cached as not rented, so RecordedAsRented skips
        // the journal for them. Local() has already set _localBackend on that path, which lets the
        // reference check match.
        if (ReferenceEquals(backend, _localBackend))
        {
            _recordedAsRented.TryAdd(id, false);
        }

        return id;
    }

    /// <summary>
    /// Local is the fallback owner, so an id no backend claims is asked of the local engine.
    /// </summary>
    public async Task<JobSnapshot?> GetStatusAsync(JobId id, CancellationToken cancellationToken = default) =>
        await (await OwnerOfAsync(id, cancellationToken).ConfigureAwait(false)).GetStatusAsync(id, cancellationToken).ConfigureAwait(false);

    public async Task<IReadOnlyList<JobSnapshot>> ListAsync(CancellationToken cancellationToken = default)
    {
        var all = new List<JobSnapshot>();
        // Vendor cloud jobs come first. The lists are concatenated with no removal of duplicates
        // across backends.
        if (CalletecCloud() is { } cloud)
        {
            all.AddRange(await cloud.ListAsync(cancellationToken).ConfigureAwait(false));
        }

        // A job already with a rented backend stays visible after the user switches back to local.
        foreach (var backend in RentedBackendsReachableForListing())
        {
            all.AddRange(await backend.ListAsync(cancellationToken).ConfigureAwait(false));
        }

        // Local jobs come last, and listing always builds the local backend.
        all.AddRange(await Local().ListAsync(cancellationToken).ConfigureAwait(false));
        return all;
    }

    public async Task<bool> CancelAsync(JobId id, CancellationToken cancellationToken = default) =>
        await (await OwnerOfAsync(id, cancellationToken).ConfigureAwait(false)).CancelAsync(id, cancellationToken).ConfigureAwait(false);

    public async Task<bool> PauseAsync(JobId id, CancellationToken cancellationToken = default) =>
        await (await OwnerOfAsync(id, cancellationToken).ConfigureAwait(false)).PauseAsync(id, cancellationToken).ConfigureAwait(false);

    public async Task<bool> ResumeAsync(JobId id, CancellationToken cancellationToken = default) =>
        await (await OwnerOfAsync(id, cancellationToken).ConfigureAwait(false)).ResumeAsync(id, cancellationToken).ConfigureAwait(false);

    public async IAsyncEnumerable<JobProgress> WatchProgressAsync(JobId id, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var owner = await OwnerOfAsync(id, cancellationToken).ConfigureAwait(false);
        // The owner is fixed once before streaming, so a change of choice mid-stream does not move
        // the watch.
        await foreach (var progress in owner.WatchProgressAsync(id, cancellationToken).ConfigureAwait(false))
        {
            yield return progress;
        }
    }

    /// <summary>Where a submission is sent, and the request to send there.</summary>
    private async ValueTask<(IJobApi Backend, JobRequest Request)> ForSubmitAsync(JobRequest request, CancellationToken cancellationToken)
    {
        // Either check failing keeps the job local. For example, kind "render" with the choice on
        // local goes to Local(), and any earlier shipment is released first.
        if (!MayLeaveThisComputer(request.Kind) || _choice.Choice != RemoteExecutionChoice.OnARentedGpu)
        {
            return (Local(), await ReleaseShipmentIfAnyAsync(request).ConfigureAwait(false));
        }

        // Training has its own road rules, so it is handled before the render check.
        if (TrainingRoadParameters.IsTraining(request.Kind))
        {
            return await ForTrainingAsync(request).ConfigureAwait(false);
        }

        // Kinds that may leave but are neither training nor render go to the rented backend with
        // the request unchanged.
        if (!IsRender(request.Kind))
        {
            return (RentedForSubmit(), request);
        }

        // The road a render runs on travels on the request: a stated road is used as is, otherwise the render road decides.
        RenderRoadDecision road;
        if (RenderRoadParameters.TryRead(request.Parameters, out var stated))
        {
            road = stated;
        }
        else
        {
            // Without a render road, NoRule is the decision.
            road = _renderRoad is null
                ? RenderRoadDecision.NoRule
                : await _renderRoad.DecideAsync(cancellationToken).ConfigureAwait(false);
        }

        // Set before the local or remote split, so the property reflects both outcomes.
        LastRenderRoad = road;
        if (road.IsLocal)
        {
            // A render still run here carries its road, and any shipment left from an earlier submission is released.
            var local = RenderRoadParameters.With(request, road);
            return (Local(), await ReleaseShipmentIfAnyAsync(local).ConfigureAwait(false));
        }

        // A remote render is sent without the road parameters.
        return (RentedForSubmit(), RenderRoadParameters.Without(request));
    }

    /// <summary>
    /// Reached only when remote is chosen and the kind may leave. An absent road, or one stated as
    /// leaving, sends the job to the rented backend.
    /// </summary>
    private async ValueTask<(IJobApi Backend, JobRequest Request)> ForTrainingAsync(JobRequest request)
    {
        // A training submission that states it stays here keeps running on the local engine.
        if (TrainingRoadParameters.TryReadRoad(request.Parameters, out var leavesHere) && !leavesHere)
        {
            return (Local(), await ReleaseShipmentIfAnyAsync(request).ConfigureAwait(false));
        }

        // The agreement is carried on the request for the receiving engine.
        TrainingRoadParameters.EnsureAgreementCarried(request, SignedInAccount?.Invoke());
        // The signed-in account is read at this moment, and the road parameters are stripped from
        // the request that is sent.
        return (RentedForSubmit(), TrainingRoadParameters.Without(request));
    }

    /// <summary>
    /// Removes what a previous submission of this request shipped, best-effort, and returns the request unchanged.
    /// </summary>
    private async ValueTask<JobRequest> ReleaseShipmentIfAnyAsync(JobRequest request)
    {
        // There is nothing to release without a shipper, or when neither a training set nor a
        // render shipment is marked as shipped.
        if (_shipper is null || (!TrainingSetParameters.IsShipped(request.Parameters) && !RenderShipmentParameters.IsShipped(request.Parameters)))
        {
            return request;
        }

        try
        {
            // The caller's token is not passed, so cancelling the submission cannot cut a removal
            // short. The removal's result is discarded.
            _ = await _shipper.RemoveAsync(request.Parameters, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or System.Net.Http.HttpRequestException)
        {
            // Best-effort clearance: a failed removal never fails the submission.
        }

        return request;
    }

    /// <summary>The backend the current choice selects.</summary>
    private IJobApi ForSwitch() => _choice.Choice == RemoteExecutionChoice.OnARentedGpu ? Rented() : Local();

    /// <summary>
    /// Matches only the exact ordinal "render".
    /// </summary>
    private static bool IsRender(string kind) => string.Equals(kind, "render", StringComparison.Ordinal);

    /// <summary>The one backend that holds this job: the vendor cloud if it owns it, then any built rented backend that owns it, then the rented backend if the job was recorded as rented, else the local engine.</summary>
    private async ValueTask<IJobApi> OwnerOfAsync(JobId id, CancellationToken cancellationToken)
    {
        // The vendor cloud is asked only when it implements IJobOwnership. Otherwise this step
        // never selects it.
        var cloud = CalletecCloud();
        if (cloud is IJobOwnership cloudOwns && await cloudOwns.OwnsAsync(id, cancellationToken).ConfigureAwait(false))
        {
            return cloud;
        }

        // A rented backend already built is asked regardless of the current choice, so a job sent there stays found after the choice changes.
        var built = Volatile.Read(ref _rentedBuilt);
        // The snapshot is read once, so a backend built during this loop is not asked here.
        foreach (var backend in built)
        {
            if (await OwnsAsync(backend, id, cancellationToken).ConfigureAwait(false))
            {
                return backend;
            }
        }

        // The rented backend for the current provider is built and asked only when none exists yet
        // and remote is chosen, or when the journal records the job as rented. An unreadable
        // journal also counts as rented. For example, a fresh process with the choice on local and
        // an unrecorded id goes straight to local without building anything.
        if ((built.Length == 0 && _choice.Choice == RemoteExecutionChoice.OnARentedGpu) || RecordedAsRented(id))
        {
            var rented = Rented();
            if (await OwnsAsync(rented, id, cancellationToken).ConfigureAwait(false))
            {
                return rented;
            }
        }

        // Fallback for every id that no other backend claimed.
        return Local();
    }

    private static async ValueTask<bool> OwnsAsync(IJobApi backend, JobId id, CancellationToken cancellationToken)
    {
        if (backend is IJobOwnership owns)
        {
            return await owns.OwnsAsync(id, cancellationToken).ConfigureAwait(false);
        }

        // Without IJobOwnership, a non-null status counts as ownership.
        return await backend.GetStatusAsync(id, cancellationToken).ConfigureAwait(false) is not null;
    }

    private IEnumerable<IJobApi> RentedBackendsReachableForListing()
    {
        // Deduplicates by reference, so the selected backend is not listed twice when it is
        // already built.
        var seen = new HashSet<IJobApi>();
        foreach (var backend in Volatile.Read(ref _rentedBuilt))
        {
            if (seen.Add(backend))
            {
                yield return backend;
            }
        }

        // An unreadable journal makes AnyRecordedAsRented true, so listing still reaches the
        // rented backend.
        if (_choice.Choice != RemoteExecutionChoice.OnARentedGpu && !AnyRecordedAsRented())
        {
            // Nothing chosen and nothing recorded as rented: no rented backend is built just to list it.
            yield break;
        }

        // May build the selected provider's backend, for example when jobs are recorded as rented
        // but no backend has been built yet.
        var switched = Rented();
        if (seen.Add(switched))
        {
            yield return switched;
        }
    }

    /// <summary>Whether the journal records this job as rented; a journal that cannot be read counts as rented.</summary>
    private bool RecordedAsRented(JobId id)
    {
        // A cached answer skips the journal. Entries come from local submissions or from earlier
        // readable lookups.
        if (_recordedAsRented.TryGetValue(id, out var previously))
        {
            return previously;
        }

        var read = _journal.RentedSubmissionOf(id);
        if (read.Unreadable)
        {
            // An unreadable result is not cached, so a later call reads the journal again.
            return true;
        }

        // GetOrAdd keeps the first value if another thread cached this id in the meantime.
        return _recordedAsRented.GetOrAdd(id, read.Value is not null);
    }

    /// <summary>Whether any submission is recorded as rented; a journal that cannot be read is never reported as empty.</summary>
    private bool AnyRecordedAsRented()
    {
        var read = _journal.RentedSubmissions();
        // Counts as non-empty when the journal cannot be read, so rented jobs are not hidden by a
        // read failure.
        return read.Unreadable || read.Value.Count > 0;
    }

    /// <summary>
    /// The fast path reads the field without the lock, and Resolve checks again under it.
    /// </summary>
    private IJobApi Local() => _localBackend ?? Resolve(ref _localBackend, _local);

    private IJobApi? CalletecCloud()
    {
        if (_calletecCloud is null)
        {
            return null;
        }

        // Holding the lock across the factory call and the flag makes the vendor factory run at
        // most once.
        using (_resolving.EnterScope())
        {
            if (!_calletecCloudResolved)
            {
                _calletecCloudBackend = _calletecCloud();
                _calletecCloudResolved = true;
            }

            return _calletecCloudBackend;
        }
    }

    private IJobApi Rented() => RentedFor(SelectedProviderId());

    private IJobApi RentedForSubmit()
    {
        // Throws before any backend is built when refusal is on and the own-key road is the chosen
        // one.
        if (_refusesTheOwnKeyRoad && OwnKeyRunPodRoad.IsTheRoad(_providerChoice))
        {
            throw new OwnKeyRunPodRoadRetiredException();
        }

        return Rented();
    }

    /// <summary>
    /// The backend for the chosen cloud, built at most once per cloud. Until Hostinger is chosen, this is the RunPod backend.
    /// </summary>
    private IJobApi RentedFor(string? providerId)
    {
        // A null id and any unrecognised id share the default key, so they reuse one backend. The
        // factory receives the id as given, which is null for the default.
        var key = ProviderKey(providerId);
        using (_resolving.EnterScope())
        {
            if (!_rentedByProvider.TryGetValue(key, out var backend))
            {
                // The factory runs inside the lock. If it throws, neither the dictionary nor the
                // array records anything.
                backend = _rentedForProvider(providerId);
                _rentedByProvider[key] = backend;
                ref var built = ref _rentedBuilt;
                // Builds a new array with the backend appended and publishes it with
                // Volatile.Write, so lock-free readers always see a fully filled array. For
                // example, [A] becomes [A, B].
                var prior = _rentedBuilt;
                var next = new IJobApi[prior.Length + 1];
                prior.AsSpan().CopyTo(next.AsSpan(0, prior.Length));
                next[prior.Length] = backend;
                Volatile.Write(ref built, next);
            }

            return backend;
        }
    }

    /// <summary>
    /// Only an exact ordinal match of the one recognised id selects that provider. Any other
    /// selection, or a missing provider store, yields null, the default provider.
    /// </summary>
    private string? SelectedProviderId() => string.Equals(_providerChoice?.SelectedProviderId, "hostinger", StringComparison.Ordinal) ? "hostinger" : null;

    private static string ProviderKey(string? providerId) => string.Equals(providerId, "hostinger", StringComparison.Ordinal) ? "hostinger" : "runpod";

    private IJobApi Resolve(ref IJobApi? backend, Func<IJobApi> factory)
    {
        using (_resolving.EnterScope())
        {
            // Because ??= runs under the lock, the factory runs only once even when two callers
            // both missed the fast path.
            return backend ??= factory();
        }
    }

    /// <summary>
    /// Carries only a declaration, which is all the capability resolver needs from a backend.
    /// </summary>
    private sealed class DeclaredOnly : IExecutionBackend
    {
        public DeclaredOnly(BackendDeclaration declaration)
        {
            Declaration = declaration;
        }

        public BackendDeclaration Declaration { get; }
    }
}
