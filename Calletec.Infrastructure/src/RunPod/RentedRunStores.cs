/*
 * Creates, lists and deletes this install's network volumes on RunPod, and hands out S3 transports
 * and subprocess handles for them. Each volume call reads the provisioning key when it runs,
 * builds a control client from it through the control factory, makes one call, and disposes the
 * client if it is disposable. New volume names join the install tag with a fresh token. The
 * install tag is computed once per instance on first use and then reused for every create and
 * sweep. The S3 key is read when a transport copies or when a handle is made, never at
 * construction.
 */
using System.Globalization;
using Calletec.Infrastructure.Transfer;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The real <see cref="IRentedRunStores"/>: three network-volume calls behind a key read
/// when asked, with the control, transport and token seams defaulting to the production
/// answer for each when the constructor is given none.
/// </summary>
/// <remarks>
/// The <strong>provisioning</strong> key is read per call, deliberately: it is the only one
/// that can create the volume, list it, or delete it. The transfer's S3 key is read per
/// transfer for the same reason: the one in play at the moment of the copy, never one
/// captured for the run's life.
/// </remarks>
public sealed class RentedRunStores(
    IProviderKeyStore keys,
    NetworkVolumeControlFactory? control = null,
    RentedStoreTransportFactory? transports = null,
    Func<string>? tokens = null,
    Func<string>? install = null) : IRentedRunStores
{
    /// <summary>
    /// Reads the key store on every access, so a key saved or removed after construction is
    /// reflected at once.
    /// </summary>
    public bool HasS3Key => _keys.GetS3().HasValue;

    /// <summary>
    /// The install's tag, drawn once per instance. <c>Lazy</c> keeps the mint off instances
    /// that never create or sweep a store, and off callers who supply their own tag.
    /// </summary>
    private readonly Lazy<string> _install = new(
        install ?? RentedStoreInstall.Mint,
        System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// A null key store fails at construction rather than at the first volume call.
    /// </summary>
    private readonly IProviderKeyStore _keys = keys ?? throw new ArgumentNullException(nameof(keys));

    /// <summary>
    /// The default client is given a closure over the one key read for this call, so the client
    /// always uses that key.
    /// </summary>
    private readonly NetworkVolumeControlFactory _control =
        control ?? (key => new RunPodNetworkVolumeClient(() => key));
    private readonly RentedStoreTransportFactory _transports =
        transports
        ?? ((store, key) => new RunPodVolumeAssetTransport(store, key));
    /// <summary>
    /// The default token is a GUID as 32 hex digits with no hyphens, so two stores from one install
    /// get different names.
    /// </summary>
    private readonly Func<string> _tokens = tokens
        ?? (() => Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture));

    /// <summary>
    /// The first access runs the tag source; ExecutionAndPublication makes concurrent first callers
    /// wait for that one run and share its value.
    /// </summary>
    public string ThisInstall => _install.Value;

    public async System.Threading.Tasks.Task<RentedRunStore> CreateAsync(
        string dataCentre,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataCentre);
        // Short-lived stores always ask for 10 GB, the same floor the standing store enforces.
        var volume = await CreateVolumeAsync(
            RentedRunStore.NameFor(ThisInstall, _tokens()),
            10,
            dataCentre.Trim(),
            cancellationToken).ConfigureAwait(false);
        // The place the model trains in, so the store is anchored beside it from the
        // first moment; the volume's own data centre is preferred over the asked one.
        return new RentedRunStore(volume.Id, volume.DataCenter ?? dataCentre.Trim(), mounted: false, adopted: false, standing: false);
    }

    /// <summary>
    /// The standing store: created under the standing name with the sized capacity, so
    /// the model can be left on it between runs and a later run is warm about the weights.
    /// </summary>
    public async System.Threading.Tasks.Task<RentedRunStore> CreateStandingAsync(
        string dataCentre,
        int gigabytes,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataCentre);
        // The accepted range is 10 to 4096 inclusive: 9 or 4097 throws before any key is read or
        // client is built.
        ArgumentOutOfRangeException.ThrowIfLessThan(
            gigabytes, 10, nameof(gigabytes));
        // The ceiling is refused here rather than passed on to the account.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            gigabytes, 4096, nameof(gigabytes));
        var volume = await CreateVolumeAsync(
            RentedRunStore.StandingNameFor(ThisInstall, _tokens()),
            gigabytes,
            dataCentre.Trim(),
            cancellationToken).ConfigureAwait(false);
        return new RentedRunStore(volume.Id, volume.DataCenter ?? dataCentre.Trim(), mounted: false, adopted: false, standing: true);
    }

    private async System.Threading.Tasks.Task<RunPodNetworkVolume> CreateVolumeAsync(
        string name,
        int gigabytes,
        string dataCentre,
        System.Threading.CancellationToken cancellationToken)
    {
        // A fresh client per call means a key changed between calls is the one used, and nothing
        // holds a client across calls.
        var client = _control(_keys.GetRunPod(ProviderKeyKind.Provisioning));
        try
        {
            return await client.CreateAsync(
                    new RunPodCreateNetworkVolume(name, gigabytes, dataCentre),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // One sentence for the ledger and the toast, recognisable as this refusal; the
        // exception carries the cause and its fault.
        catch (RunPodException refused)
        {
            // Only RunPodException is reworded; HTTP failures and cancellation reach the caller
            // unwrapped.
            throw new RentedStoreNotCreatedException(refused);
        }
        finally
        {
            // Disposal happens whether the create succeeded, was refused or threw.
            if (client is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }

    public async System.Threading.Tasks.Task<IReadOnlyList<RentedRunStoreListing>> ListOursAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        var client = _control(_keys.GetRunPod(ProviderKeyKind.Provisioning));
        try
        {
            // The account's whole list comes back; the filter below keeps volumes by name alone,
            // and choosing among installs is left to RentedRunStoreSweep.ThisInstalls.
            var listed = await client.ListAsync(cancellationToken).ConfigureAwait(false);
            var ours = new List<RentedRunStoreListing>();
            foreach (var volume in listed)
            {
                // A listed volume without an ID is dropped, because without one it could never be
                // deleted or kept by ID.
                if (RentedRunStore.IsOurs(volume.Name) && !string.IsNullOrWhiteSpace(volume.Id))
                {
                    // Standing stores are told apart by their name, so the screen and the
                    // sweep can tell them from the stores of a single run.
                    ours.Add(new RentedRunStoreListing(
                        new RentedRunStore(
                            volume.Id,
                            volume.DataCenter ?? string.Empty,
                            mounted: false,
                            adopted: false,
                            standing: RentedRunStore.IsAStandingName(volume.Name)),
                        volume.Name,
                        volume.Size));
                }
            }

            return ours;
        }
        finally
        {
            if (client is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }

    /// <summary>
    /// The client's boolean is returned as is, and a RunPodException is not wrapped here; the sweep
    /// counts only true results and absorbs those exceptions.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> DeleteAsync(
        RentedRunStore store,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        var client = _control(_keys.GetRunPod(ProviderKeyKind.Provisioning));
        try
        {
            return await client.DeleteAsync(store.VolumeId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (client is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }

    /// <summary>
    /// The transport receives a function, not a key, so every copy calls the key store afresh.
    /// </summary>
    public IAssetTransport TransportFor(RentedRunStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // The S3 key is read per transfer, so a key taken during the run is the one the
        // copy uses.
        return _transports(store, () => _keys.GetS3());
    }

    public RentedStoreHandle HandleFor(RentedRunStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Unlike the transport, the handle captures the S3 key once at this call; a later key
        // change does not reach a handle already made.
        return RentedStoreHandle.For(store, _keys.GetS3());
    }
}
