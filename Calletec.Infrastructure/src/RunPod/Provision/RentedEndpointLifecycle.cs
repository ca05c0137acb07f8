/*
 * Shares one rented endpoint per role among overlapping holders, using reference counts kept under
 * a single semaphore gate. An acquire enters the gate only when no stand-down is in flight for its
 * role. It then either joins the warm endpoint, re-judging the training card floor first, or runs
 * the key, plan, placement and floor checks and asks the resolved provisioner to reuse or create
 * an endpoint. Each acquisition hands out a lease whose release and unpause delegates call back
 * into this class. The last release clears the role's slot and publishes a stand-down task under
 * the gate, then zeroes the worker bounds and deletes the run's store outside it. CheckAsync
 * ensures both roles exist and probes the restricted key against each.
 */
using System.Collections.Generic;
using System.Threading;
using inf = Calletec.Infrastructure.RunPod.Model;
using core = Calletec.Core.Training;
using CalletecRuntime = Calletec.Runtime.Manifest.RuntimeManifest;

namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>
/// Holds and releases rented endpoints, with one endpoint per role shared by every holder
/// that is registered on it at the same time.
/// <para>
/// A rented endpoint is a paid, long-lived piece of infrastructure, and holders
/// arrive and depart at different times over the same account - a render triggered from
/// a host while a headless process awaits its completion notice, say. Tearing the endpoint
/// down when the first holder departs leaves the next one without infrastructure, which
/// makes that failure depend on arrival order and on timing rather than on the endpoint's
/// configuration. The endpoint is therefore stood down only at the end of the last holder's
/// lifetime.
/// </para>
/// </summary>
public sealed class RentedEndpointLifecycle : IRentedEndpointLifecycle, IDisposable
{
    /// <summary>
    /// Refusal given when the provider lists no card of 32 GB or more for the pool ticked for
    /// a training run. No substitute is chosen - the run names its pool, and quietly buying a
    /// different card is the thing the ticked pool exists to prevent.
    /// </summary>
    public const string TrainingCardUnderFloorSentence =
        "RunPod lists no card of 32 GB or more for the card ticked for this run, so the "
        + "training run is not sent. Choose another card on the Cloud GPU screen.";

    /// <summary>
    /// Refusal given when the store made for a run lies outside the places a rented run may
    /// go. Such a run is refused before anything is created.
    /// </summary>
    public const string StoreOutsidePlaceSentence =
        "The store made for this run, one that exists only for the length of the run and "
        + "is deleted when your likeness has arrived, is in a place you no longer allow "
        + "a rented run to go, so no run can be placed there.";

    /// <summary>How long an unpause waits for RunPod to take the endpoint off the paused state before a submit is let through.</summary>
    public static readonly TimeSpan UnpauseSettle = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Both roles in a fixed order. CheckAsync ensures the endpoints in this order, and
    /// EnterAfterStandDownAsync waits on the first of them it finds standing down.
    /// </summary>
    static readonly EndpointRole[] BothRoles =
    [
        EndpointRole.Training, EndpointRole.Rendering,
    ];

    readonly IEndpointProvisionerResolver _resolver;
    readonly IProviderKeyStore _keys;
    readonly IDataCenterCatalogueFeed _dataCentres;
    readonly IRunPlaceChoiceStore _places;
    /// <summary>
    /// Called with the provisioning key to get a control client for each operation. Every caller
    /// disposes that client in a finally when it implements IDisposable.
    /// </summary>
    readonly ProvisioningControlFactory _control;
    readonly RentedDataFactory _data;
    readonly IEndpointProvisionPlanSource _plan;
    readonly core.IBaseModelCatalogue _models;
    readonly CalletecRuntime _manifest;
    /// <summary>
    /// The delay UnpauseAsync waits after raising the bounds. The constructor keeps it zero or
    /// positive, and zero skips the wait.
    /// </summary>
    readonly TimeSpan _unpauseSettle;
    /// <summary>
    /// Optional. When it is null, StandDownAsync deletes no run store after a stand-down.
    /// </summary>
    readonly IRentedRunStores? _stores;
    /// <summary>
    /// Optional. When it is null, rendering workers carry no idle timeout and have no warm window,
    /// so every rendering endpoint is stood down on its last release.
    /// </summary>
    readonly IRenderSessionSettingsStore? _renderSettings;
    /// <summary>
    /// A single-entry gate that guards every RoleState. Acquire and check hold it across their
    /// provider calls; a stand-down's provider calls run without it.
    /// </summary>
    readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The per-endpoint-name reference-count state for each role the lifecycle governs.</summary>
    readonly Dictionary<EndpointRole, RoleState> _roles = new()
    {
        [EndpointRole.Training] = new RoleState(),
        [EndpointRole.Rendering] = new RoleState(),
    };

    /// <summary>
    /// Null required collaborators throw. The manifest falls back to
    /// CalletecRuntime.CreateDefault() and the settle falls back to UnpauseSettle (5 seconds). A
    /// negative settle is rejected, so the delay in UnpauseAsync is never negative.
    /// </summary>
    public RentedEndpointLifecycle(
        IEndpointProvisionerResolver resolver,
        IProviderKeyStore keys,
        IDataCenterCatalogueFeed dataCentres,
        IRunPlaceChoiceStore places,
        ProvisioningControlFactory control,
        RentedDataFactory data,
        IEndpointProvisionPlanSource plan,
        core.IBaseModelCatalogue models,
        CalletecRuntime? manifest = null,
        TimeSpan? unpauseSettle = null,
        IRentedRunStores? stores = null,
        IRenderSessionSettingsStore? renderSettings = null)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(dataCentres);
        ArgumentNullException.ThrowIfNull(places);
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(models);
        if (unpauseSettle is { } settle && settle < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(unpauseSettle), settle, "A settle cannot be negative.");
        }
        _resolver = resolver;
        _keys = keys;
        _dataCentres = dataCentres;
        _places = places;
        _control = control;
        _data = data;
        _plan = plan;
        _models = models;
        _manifest = manifest ?? CalletecRuntime.CreateDefault();
        _unpauseSettle = unpauseSettle ?? UnpauseSettle;
        _stores = stores;
        _renderSettings = renderSettings;
    }

    /// <summary>How many holders a role currently has. Mostly for the tests.</summary>
    public int HoldersOf(EndpointRole role) => _roles[role].Holders;

    /// <summary>The endpoint a role is currently held on, or <c>null</c> when it is not held. Mostly for the tests.</summary>
    public string? HeldEndpointId(EndpointRole role) => _roles[role].EndpointId;

    /// <inheritdoc />
    public Task<RentedEndpointAcquisition> AcquireAsync(EndpointRole role, CancellationToken cancellationToken = default)
        => AcquireCoreAsync(role, placement: null, cancellationToken);

    /// <inheritdoc />
    public Task<RentedEndpointAcquisition> AcquirePlacedAsync(
        EndpointRole role,
        RentedRunPlacement placement,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(placement);
        return AcquireCoreAsync(role, placement, cancellationToken);
    }

    async Task<RentedEndpointAcquisition> AcquireCoreAsync(
        EndpointRole role, RentedRunPlacement? placement, CancellationToken cancellationToken)
    {
        // Returns while holding the gate. The outer finally releases it on every path, including
        // the early refusals below, and a cancelled wait throws before the try is entered.
        await EnterAfterStandDownAsync(cancellationToken, role).ConfigureAwait(false);
        try
        {
            var state = _roles[role];

            // A second holder of a role already active joins it rather than building
            // another. A placed holder whose placement differs from the held one is
            // turned away: the restricted credential scopes one volume per endpoint.
            if (state.Holders > 0 && state.EndpointId is { Length: > 0 } warm)
            {
                // An unplaced joiner takes whatever placement is held. A placed joiner must equal
                // the held placement or it is told the endpoint is busy.
                if (placement is not null && !placement.Equals(state.Placement))
                {
                    return new RentedEndpointAcquisition(RentedEndpointStatus.EndpointBusy, null);
                }

                if (role == EndpointRole.Training)
                {
                    // Runs before the count is raised. A refusal or a thrown fault therefore
                    // leaves Holders unchanged, and the caller gets no lease.
                    var reconciled = await ReconcileWarmTrainingFloorAsync(state, warm, cancellationToken).ConfigureAwait(false);
                    if (reconciled is not null)
                    {
                        return reconciled;
                    }
                }

                // A joiner's lease reports WasCreated and WasRestored as false, because only the
                // first holder's acquisition built or restored the endpoint.
                state.Holders++;
                return new RentedEndpointAcquisition(RentedEndpointStatus.Ready, NewLease(warm, role, false, false));
            }

            // Cold path. The key and plan checks come first and make no provider request, and a
            // refusal here leaves the role's slot untouched.
            if (Prepare() is { } refused)
            {
                return new RentedEndpointAcquisition(refused.Status, null, refused.Detail);
            }

            var placed = await RunPlaceRule.ResolveAsync(_dataCentres, _places, cancellationToken)
                .ConfigureAwait(false);
            if (!placed.IsPlaced || placed.Rule is null)
            {
                return new RentedEndpointAcquisition(RentedEndpointStatus.PlaceRefused, null, Refusal(placed));
            }

            // BuildRequest reads the plan again, and ReadPlan throws InvalidOperationException if
            // Read returns null even though Prepare passed.
            var request = BuildRequest(placed.Rule);

            // A rendering worker carries the emptiness duration the render-session
            // settings hold; a training worker carries none.
            if (IdleTimeoutFor(role) is { } idleTimeout)
            {
                request = request.WithIdleTimeout(idleTimeout);
            }

            if (placement is not null)
            {
                if (!placement.IsInside(placed.Rule))
                {
                    // A store outside the allowed places cannot host the run.
                    return new RentedEndpointAcquisition(
                        RentedEndpointStatus.PlaceRefused, null, StoreOutsidePlaceSentence);
                }

                // The worker is placed beside the store made for the run.
                request = request.WithPlacement(placement);
            }

            // One control client serves both the card listing and the resolve. The finally below
            // disposes it whether they succeed, refuse or throw.
            var control = _control(_keys.GetRunPod(ProviderKeyKind.Provisioning));
            try
            {
                if (role == EndpointRole.Training)
                {
                    // Judges the listed card types against the plan's ticked training pools. If
                    // nothing can be placed, the run is refused. Otherwise the types the judgement
                    // reports as excluded are added to the request.
                    var floor = TrainingPoolFloor.Judge(
                        await control.ListGpuTypesAsync(includeAvailability: true, cancellationToken)
                            .ConfigureAwait(false),
                        request.TrainingPools);
                    if (!floor.CanPlace)
                    {
                        return new RentedEndpointAcquisition(
                            RentedEndpointStatus.PlaceRefused, null, TrainingCardUnderFloorSentence);
                    }
                    request = request.WithTrainingExclusions(floor.ExcludedTypes);
                }

                // Reuse-or-create runs while the gate is held, so two first holders arriving
                // together cannot both build an endpoint for the same role.
                var endpoint = await _resolver.Resolve(control, _keys)
                    .TryReuseOrCreateAsync(request, role, cancellationToken)
                    .ConfigureAwait(false);
                // The slot is filled only once the endpoint exists. If the resolve throws, Holders
                // stays at 0 and the next acquire starts cold again.
                state.EndpointId = endpoint.Id;
                state.Placement = placement;
                state.Holders = 1;
                state.TrainingPools = role == EndpointRole.Training
                    ? request.TrainingPools
                    : Array.Empty<string>();
                // Stored so a later warm join can tell whether the floor's exclusions have
                // changed. A null from ExcludedTypesFor is stored as an empty list.
                state.TrainingExclusions = request.ExcludedTypesFor(role) ?? Array.Empty<string>();
                return new RentedEndpointAcquisition(
                    RentedEndpointStatus.Ready,
                    NewLease(endpoint.Id, role, endpoint.WasCreated, endpoint.WasRestored));
            }
            catch (RunPodException fault)
            {
                // Provider faults leave as one of three acquisition exceptions, chosen by
                // AcquisitionFault.
                throw AcquisitionFault(role, fault);
            }
            finally
            {
                (control as IDisposable)?.Dispose();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Keeps a warm training endpoint's ticked pools floored the same way as initial
    /// acquisition. A warm reuse skips creation, so without this a worker created before
    /// the floor was sampled could keep serving under an under-floor ticked pool. When the
    /// effective exclusion set changed, the endpoint's GPU selection is updated.
    /// </summary>
    async Task<RentedEndpointAcquisition?> ReconcileWarmTrainingFloorAsync(
        RoleState state,
        string endpointId,
        CancellationToken cancellationToken)
    {
        // The key is read afresh for each joiner. A provisioning key removed since the endpoint
        // was built refuses the joiner with NoProvisioningKey before any client is made.
        var keys = _keys.GetRunPod(ProviderKeyKind.Provisioning);
        if (!keys.HasValue)
        {
            return new RentedEndpointAcquisition(RentedEndpointStatus.NoProvisioningKey, null);
        }

        var control = _control(keys);
        try
        {
            // Judged against the pools stored when the endpoint was built, not the plan's current
            // pools, so a changed plan does not retarget a warm endpoint.
            var floor = TrainingPoolFloor.Judge(
                await control.ListGpuTypesAsync(includeAvailability: true, cancellationToken)
                    .ConfigureAwait(false),
                state.TrainingPools);
            if (!floor.CanPlace)
            {
                return new RentedEndpointAcquisition(
                    RentedEndpointStatus.PlaceRefused, null, TrainingCardUnderFloorSentence);
            }

            // The comparison is ordinal and ignores order and duplicates. A stored [A, B] against
            // a reported [B, A] sends no update, while a stored [A] against [A, B] sends one.
            if (!new HashSet<string>(state.TrainingExclusions, StringComparer.Ordinal)
                    .SetEquals(floor.ExcludedTypes))
            {
                // Sends only the GPU selection, built from the stored pools and the newly reported
                // exclusions. The other fields of the update are passed as null.
                await control.UpdateEndpointAsync(
                    endpointId,
                    new inf.RunPodUpdateEndpoint(
                        null,
                        CudaConstraint.FromManifest(_manifest).ToGpuUpdate(
                            state.TrainingPools,
                            floor.ExcludedTypes),
                        null,
                        null,
                        null,
                        null),
                    cancellationToken).ConfigureAwait(false);
                // Recorded only after the update has returned. A failed update throws past this
                // line, keeps the old set, and lets the next joiner try again.
                state.TrainingExclusions = floor.ExcludedTypes;
            }
            // A null result tells AcquireCoreAsync to go on and count the joiner in.
            return null;
        }
        catch (RunPodException fault)
        {
            throw AcquisitionFault(EndpointRole.Training, fault);
        }
        finally
        {
            (control as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Classifies an acquisition fault: a provider that signals no GPU supply is a conflict,
    /// any other transient fault is unavailability, and everything else is a hard refusal.
    /// </summary>
    static Exception AcquisitionFault(EndpointRole role, RunPodException fault)
    {
        // Checked first, so a no-supply fault that is also transient is still classed as a
        // conflict.
        if (fault.SignalsNoGpuSupply())
        {
            return new RentedAcquisitionConflictException(role, fault);
        }
        if (fault.IsTransient)
        {
            return new RentedAcquisitionUnavailableException(role, fault);
        }
        return new RentedAcquisitionRefusedException(role, fault);
    }

    /// <inheritdoc />
    public async Task<RentedEndpointReadiness> CheckAsync(CancellationToken cancellationToken = default)
    {
        // The refusals that need nothing from the provider run first and make
        // no request at all: configuring is the one way out of them, so they have
        // to be refused before a poll that could not complete is tried.
        if (PrepareControl() is { } missing)
        {
            return new RentedEndpointReadiness(missing.Status, [], missing.Detail);
        }

        // The place rule is resolved before the gate is entered, so a place refusal returns
        // without waiting on any stand-down.
        var placed = await RunPlaceRule.ResolveAsync(_dataCentres, _places, cancellationToken)
            .ConfigureAwait(false);
        if (!placed.IsPlaced || placed.Rule is null)
        {
            return new RentedEndpointReadiness(RentedEndpointStatus.PlaceRefused, [], Refusal(placed));
        }

        var existing = new List<EndpointRole>();
        var created = new List<EndpointRole>();
        var ids = new Dictionary<EndpointRole, string>();
        // Built outside the gate. ReadPlan throws InvalidOperationException if the plan has gone
        // since PrepareControl checked it.
        var request = BuildProvisionRequest(placed.Rule);

        // Waits out any stand-down in flight for either role, so the provision
        // never races a worker that is being torn down.
        await EnterAfterStandDownAsync(cancellationToken, BothRoles).ConfigureAwait(false);
        try
        {
            var control = _control(_keys.GetRunPod(ProviderKeyKind.Provisioning));
            try
            {
                // Roles are ensured in BothRoles order, and the lists fill as each role succeeds.
                // If rendering faults, training is still reported in existing or created.
                var provisioner = _resolver.Resolve(control, _keys);
                foreach (var role in BothRoles)
                {
                    var endpoint = await provisioner.EnsureExistsAsync(request, role, cancellationToken)
                        .ConfigureAwait(false);
                    ids[role] = endpoint.Id;
                    (endpoint.WasCreated ? created : existing).Add(role);
                }
            }
            catch (RunPodException refused)
            {
                // Only key-rejected and key-not-permitted faults get their own provisioning-key
                // statuses. The partial lists tell the caller which roles were already in place.
                return new RentedEndpointReadiness(
                    AccountKeyOrProviderRefused(refused), existing, refused.Detail, created);
            }
            finally
            {
                (control as IDisposable)?.Dispose();
            }
        }
        finally
        {
            // The gate is released before the probes, so probing the restricted key never blocks
            // acquires or releases.
            _gate.Release();
        }

        // Both roles' endpoints exist and carry the current contract. Only now is the
        // restricted credential demanded. Both roles carry the same credential, so the
        // first to refuse decides the reading and names the role whose probe was refused.
        if (!_keys.GetRunPod(ProviderKeyKind.Restricted).HasValue)
        {
            return new RentedEndpointReadiness(
                RentedEndpointStatus.NoRestrictedKey, existing, null, created);
        }

        // Reached only when both roles were ensured. The first verdict other than MaySubmit
        // returns at once; the two restricted-key refusals also name the role whose probe gave it.
        foreach (var (role, endpointId) in ids)
        {
            // A data client per endpoint, disposed right after its probe whether the probe returns
            // or throws.
            var data = _data(endpointId);
            RestrictedKeySubmitProbeResult probe;
            try
            {
                probe = await RestrictedKeySubmitProbe.ProbeAsync(data, cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                (data as IDisposable)?.Dispose();
            }
            switch (probe.Verdict)
            {
                case RestrictedKeySubmitVerdict.NotPermitted:
                    return new RentedEndpointReadiness(
                        RentedEndpointStatus.RestrictedKeyCannotSubmit, existing, probe.Detail, created, role);
                case RestrictedKeySubmitVerdict.KeyRejected:
                    return new RentedEndpointReadiness(
                        RentedEndpointStatus.RestrictedKeyRejected, existing, probe.Detail, created, role);
                // NoKey reads the same as the missing restricted key checked above, with no detail
                // and no role.
                case RestrictedKeySubmitVerdict.NoKey:
                    return new RentedEndpointReadiness(
                        RentedEndpointStatus.NoRestrictedKey, existing, null, created);
                case RestrictedKeySubmitVerdict.MaySubmit:
                    break;
                default:
                    // Any verdict not listed above is reported as the provider's refusal, naming
                    // the role.
                    return new RentedEndpointReadiness(
                        RentedEndpointStatus.ProviderRefused, existing, probe.Detail, created, role);
            }
        }

        // Reached only when every probed endpoint may accept submits.
        return new RentedEndpointReadiness(RentedEndpointStatus.Ready, existing, null, created);
    }

    /// <inheritdoc />
    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// Enters the gate once no stand-down is in flight for any of the given roles, so a
    /// newcomer never joins an endpoint that is being torn down. Returns holding the gate.
    /// </summary>
    /// <param name="roles">The roles a subsequent acquire or check will decide over.</param>
    /// <remarks>
    /// The stand-down clears its own slot under the gate, so after waiting the slots are
    /// read again: a newer stand-down may have taken the place of the one waited for.
    /// </remarks>
    async Task EnterAfterStandDownAsync(CancellationToken cancellationToken, params EndpointRole[] roles)
    {
        while (true)
        {
            // A cancelled wait throws before the gate is taken. That is why both callers enter
            // before their try, so they never release a gate they do not hold.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Resolved under the gate in one pass over the roles.
            Task? standingDown = null;
            foreach (var role in roles)
            {
                // The ??= keeps the first role found standing down. Another role's stand-down is
                // caught on the next pass, after the first one finishes.
                standingDown ??= _roles[role].StandingDown;
            }
            if (standingDown is null)
            {
                return;
            }
            // Released so the holder can clear its slot; re-taken by the next
            // iteration before the slot is read again.
            _gate.Release();
            // Waits for the stand-down to finish, or for the caller to give up.
            await standingDown.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Wraps an endpoint name in a lease whose release and unpause go straight to that holder.</summary>
    RentedEndpointLease NewLease(string id, EndpointRole role, bool wasCreated, bool wasRestored)
        => new(
            id, role, wasCreated, wasRestored,
            () => ReleaseAsync(role),
            cancellationToken => UnpauseAsync(role, id, cancellationToken));

    /// <summary>
    /// Raises a paused endpoint's worker bounds so the next submit is taken, then waits for
    /// the provider to settle the unpause.
    /// </summary>
    /// <remarks>
    /// Only the endpoint still held for this role is raised; one since released or handed
    /// to a different holder answers <see cref="RentedEndpointUnpause.AlreadyReleased"/>.
    /// </remarks>
    async ValueTask<RentedEndpointUnpause> UnpauseAsync(
        EndpointRole role, string endpointId, CancellationToken cancellationToken)
    {
        // The gate is held only for the slot check. The bounds request and the settle wait run
        // without it.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var slot = _roles[role];
            // Matching the id as well as requiring a nonzero count turns away a lease whose
            // endpoint was released and then replaced by a new one for the same role.
            if (slot.Holders == 0 || !string.Equals(slot.EndpointId, endpointId, StringComparison.Ordinal))
            {
                return RentedEndpointUnpause.AlreadyReleased;
            }
        }
        finally
        {
            _gate.Release();
        }

        var keys = _keys.GetRunPod(ProviderKeyKind.Provisioning);
        if (!keys.HasValue)
        {
            return RentedEndpointUnpause.NoAuthority;
        }

        var control = _control(keys);
        try
        {
            // Sets the worker bounds to 0 and 1 and carries the role's idle timeout, so a
            // rendering endpoint keeps its emptiness duration after it is unpaused.
            await control.SetWorkerBoundsAsync(
                endpointId, new inf.RunPodWorkerBounds(0, 1, IdleTimeoutFor(role)), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (RunPodException fault)
        {
            throw AcquisitionFault(role, fault);
        }
        finally
        {
            (control as IDisposable)?.Dispose();
        }

        // A zero settle, which the constructor allows, skips the delay.
        if (_unpauseSettle > TimeSpan.Zero)
        {
            // RunPod records the unpause and brings the endpoint back on its own
            // schedule; submitting into that window fails the precondition again.
            await Task.Delay(_unpauseSettle, cancellationToken).ConfigureAwait(false);
        }
        return RentedEndpointUnpause.Raised;
    }

    /// <summary>
    /// Counts one holder away and, when that was the last, takes the endpoint down.
    /// </summary>
    /// <remarks>
    /// The decrement and the clearing of the held id happen under the gate, so a fresh
    /// acquisition after the last release builds a new endpoint rather than joining one
    /// about to be torn down. The teardown itself runs after the gate is released, because
    /// a request to a provider has no business blocking other roles.
    /// </remarks>
    async ValueTask<RentedEndpointStandDown> ReleaseAsync(EndpointRole role)
    {
        // The wait takes no token, so a release cannot be cancelled and the count always goes
        // down.
        await _gate.WaitAsync().ConfigureAwait(false);
        var state = _roles[role];
        // The in-flight stand-down is published while the gate is still held, so a
        // newcomer that enters the gate afterwards already sees this wait rather than
        // being handed the endpoint this release is about to take down.
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        string? id;
        RentedRunPlacement? placed;
        try
        {
            // A release when the count is already zero changes nothing and reports
            // AlreadyReleased.
            if (state.Holders == 0)
            {
                return RentedEndpointStandDown.AlreadyReleased;
            }

            state.Holders--;
            // For example, with three holders one release takes Holders from 3 to 2, and the
            // endpoint stays up as StillNeeded.
            if (state.Holders > 0)
            {
                return RentedEndpointStandDown.StillNeeded;
            }
            if (state.EndpointId is not { Length: > 0 } standing)
            {
                return RentedEndpointStandDown.AlreadyReleased;
            }

            // Clearing the slot here means the next acquire first waits on StandingDown and then
            // goes cold through the resolver.
            state.EndpointId = null;
            placed = state.Placement;
            state.Placement = null;
            state.TrainingPools = Array.Empty<string>();
            state.TrainingExclusions = Array.Empty<string>();
            id = standing;
            state.StandingDown = finished.Task;
        }
        finally
        {
            _gate.Release();
        }

        try
        {
            // Runs outside the gate. A throw from it still passes through the finally below, which
            // clears the slot.
            return await StandDownAsync(id, placed, role).ConfigureAwait(false);
        }
        finally
        {
            // Cleared on every path, including the one that throws: a failed
            // stand-down has to let the next newcomer in too, or every acquire
            // behind it would wait forever.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Cleared only while it is still this release's task, so a newer stand-down
                // published in the meantime is not erased.
                if (ReferenceEquals(state.StandingDown, finished.Task))
                {
                    state.StandingDown = null;
                }
            }
            finally
            {
                _gate.Release();
            }
            // Completed after the slot is cleared, so a woken waiter re-reads an empty slot.
            // RunContinuationsAsynchronously keeps the waiters' continuations off this thread.
            finished.TrySetResult();
        }
    }

    /// <summary>
    /// Stands the endpoint down by setting its capacity to nothing, then deletes the run's
    /// store unless it outlives the run.
    /// </summary>
    /// <remarks>
    /// Every provider fault is swallowed: a release runs with no caller waiting on it, so
    /// the worst case is an endpoint billed while idle.
    /// </remarks>
    async ValueTask<RentedEndpointStandDown> StandDownAsync(
        string endpointId, RentedRunPlacement? placed, EndpointRole role)
    {
        // With no provisioning key, nothing is stood down and no store is deleted, whatever the
        // placement.
        var keys = _keys.GetRunPod(ProviderKeyKind.Provisioning);
        if (!keys.HasValue)
        {
            return RentedEndpointStandDown.NoAuthority;
        }

        // An unmounted rendering endpoint with a warm window is left ready for a
        // superseding job; every other endpoint is stood down.
        var leftWarm = role == EndpointRole.Rendering
            && placed?.Mounted != true
            && WarmWindowFor(role) > TimeSpan.Zero;

        // LeftReady survives only when the endpoint is left warm. Otherwise it is overwritten with
        // StoodDown or ProviderRefused.
        var outcome = RentedEndpointStandDown.LeftReady;
        if (!leftWarm)
        {
            var control = _control(keys);
            try
            {
                // A mounted store is taken off the endpoint's volume list first.
                if (placed?.Mounted == true)
                {
                    try
                    {
                        // Sends an empty volume list with null in every other field.
                        // CancellationToken.None is used because no caller can cancel a release. A
                        // fault is ignored, and the bounds are still zeroed.
                        await control.UpdateEndpointAsync(
                                endpointId,
                                new inf.RunPodUpdateEndpoint(
                                    null, null, null, null, Array.Empty<string>(), null),
                                CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (RunPodException)
                    {
                    }
                }

                try
                {
                    // Bounds of 0 and 0 with no idle timeout stand the endpoint down. Only a
                    // RunPodException becomes ProviderRefused; any other exception propagates to
                    // ReleaseAsync.
                    await control.SetWorkerBoundsAsync(
                            endpointId, new inf.RunPodWorkerBounds(0, 0, null), CancellationToken.None)
                        .ConfigureAwait(false);
                    outcome = RentedEndpointStandDown.StoodDown;
                }
                catch (RunPodException)
                {
                    outcome = RentedEndpointStandDown.ProviderRefused;
                }
            }
            finally
            {
                (control as IDisposable)?.Dispose();
            }
        }

        // A store that outlives the run keeps its volume after the run's worker is torn
        // down, so the next run reads it from there instead of uploading it again.
        if (placed?.OutlivesTheRun == true)
        {
            return outcome;
        }

        // Deletion needs both a placement and a store service; an unplaced run, or a lifecycle
        // built without stores, deletes nothing. Store faults are swallowed, so the outcome
        // reports only the stand-down.
        if (placed is not null && _stores is not null)
        {
            try
            {
                await _stores.DeleteAsync(
                        new RentedRunStore(placed.VolumeId, placed.DataCentre, placed.Mounted, false, false),
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (RunPodException)
            {
            }
            catch (System.Net.Http.HttpRequestException)
            {
            }
        }
        return outcome;
    }

    /// <summary>A refused placement's sentence, back through the stable seam the port already carries.</summary>
    internal static string? Refusal(RunPlaceResult placed) => placed.Refusal;

    /// <summary>
    /// The status reading for a refusal that fired under the account key's own reach. Keeps
    /// the account key's rejections apart from the restricted key's, because the key the
    /// operator has to fix is a different one. Anything else is the provider's refusal.
    /// </summary>
    static RentedEndpointStatus AccountKeyOrProviderRefused(RunPodException refused) => refused.Failure switch
    {
        RunPodFailure.KeyRejected => RentedEndpointStatus.ProvisioningKeyRejected,
        RunPodFailure.KeyNotPermitted => RentedEndpointStatus.ProvisioningKeyNotPermitted,
        _ => RentedEndpointStatus.ProviderRefused,
    };

    /// <summary>
    /// Everything an acquisition needs that settles without a request: the account key,
    /// then the restricted key, then the provisioning plan.
    /// </summary>
    /// <remarks>
    /// The check alone uses <see cref="PrepareControl"/>, which leaves the restricted key
    /// out because only the submit path uses it.
    /// </remarks>
    (RentedEndpointStatus Status, string? Detail)? Prepare()
    {
        // The order matters. A missing provisioning key is reported before a missing restricted
        // key, and both are reported before the plan's state.
        if (!_keys.GetRunPod(ProviderKeyKind.Provisioning).HasValue)
        {
            return (RentedEndpointStatus.NoProvisioningKey, null);
        }
        if (!_keys.GetRunPod(ProviderKeyKind.Restricted).HasValue)
        {
            return (RentedEndpointStatus.NoRestrictedKey, null);
        }
        return PrepareControl();
    }

    /// <summary>
    /// The preconditions the provision side needs and that settle without a request.
    /// </summary>
    (RentedEndpointStatus Status, string? Detail)? PrepareControl()
    {
        if (!_keys.GetRunPod(ProviderKeyKind.Provisioning).HasValue)
        {
            return (RentedEndpointStatus.NoProvisioningKey, null);
        }
        // Any other absence value maps to null, which lets the caller proceed.
        return _plan.Absence() switch
        {
            EndpointProvisionPlanAbsence.NoImage => (RentedEndpointStatus.NotConfigured, null),
            EndpointProvisionPlanAbsence.NoPoolChosen => (RentedEndpointStatus.NoPoolChosen, null),
            _ => null,
        };
    }

    /// <summary>
    /// The acquire form carries the restricted key. The check's form in BuildProvisionRequest
    /// leaves it out.
    /// </summary>
    EndpointProvisionRequest BuildRequest(RunPlaceRule place)
    {
        var plan = ReadPlan();
        return EndpointProvisionRequest.App(
            _keys.GetRunPod(ProviderKeyKind.Restricted), plan.Image,
            plan.TrainingPools, plan.RenderingPools, CudaConstraint.FromManifest(_manifest), place,
            WorkerContainerDisk.GigabytesFor(_models), plan.Registry);
    }

    /// <summary>
    /// The emptiness duration a role's workers carry; only a rendering worker has one.
    /// </summary>
    int? IdleTimeoutFor(EndpointRole role) => role == EndpointRole.Rendering
        ? _renderSettings?.Settings.IdleTimeoutSeconds
        : null;

    /// <summary>
    /// How long a role's workers stay warm after a job - the warm window the render-session
    /// settings record. A training worker, or one without settings, has no window.
    /// </summary>
    TimeSpan WarmWindowFor(EndpointRole role) => role == EndpointRole.Rendering
        ? _renderSettings?.Settings.WarmWindowSpan ?? TimeSpan.Zero
        : TimeSpan.Zero;

    /// <summary>The wait-form request, with the same fixed name and policy.</summary>
    EndpointProvisionRequest BuildProvisionRequest(RunPlaceRule place)
    {
        var plan = ReadPlan();
        return EndpointProvisionRequest.Provision(
            plan.Image, plan.TrainingPools, plan.RenderingPools, CudaConstraint.FromManifest(_manifest), place,
            WorkerContainerDisk.GigabytesFor(_models), plan.Registry);
    }

    /// <summary>
    /// Prepare and PrepareControl consult only Absence. This read throws InvalidOperationException
    /// if Read nonetheless returns null.
    /// </summary>
    EndpointProvisionPlan ReadPlan()
        => _plan.Read() ?? throw new InvalidOperationException(
            "The provisioning plan disappeared between reads.");

    /// <summary>Reference-count state for one named endpoint role's active holders.</summary>
    sealed class RoleState
    {
        /// <summary>The unique endpoint name this role is held on, or <c>null</c> when released.</summary>
        public string? EndpointId { get; set; }

        /// <summary>How many lease holders are sharing the held endpoint right now.</summary>
        public int Holders { get; set; }

        /// <summary>The placement the held endpoint was acquired with.</summary>
        public RentedRunPlacement? Placement { get; set; }

        /// <summary>Training pool selectors in effect for the held endpoint.</summary>
        public IReadOnlyList<string> TrainingPools { get; set; } = Array.Empty<string>();

        /// <summary>Provider GPU class ids excluded on the held training endpoint.</summary>
        public IReadOnlyList<string> TrainingExclusions { get; set; } = Array.Empty<string>();

        /// <summary>
        /// The stand-down the last holder started, published before that holder leaves the gate.
        /// A newcomer captures the task it must wait for under that same gate, and the stand-down
        /// clears the slot under it too, so a waiter can never join a stand-down that has already
        /// cleared the slot.
        /// </summary>
        public Task? StandingDown { get; set; }
    }
}
