/*
 * The sending half of TrainingSetShipper. Over a fixed store, the object goes under its run
 * token's folder there. Over rented run stores, a render's likeness goes to the render session's
 * store when one stands and a training set to the standing store when there is one; otherwise a
 * store of the run's own is made where the placer puts it, reserved for this install, and named in
 * the request so the run and its clean-up find it. The object is uploaded (resumed, verified,
 * retried) unless the store already holds it whole, and the request comes back naming the key,
 * digest and length. A store made for the run is deleted again when sending fails. RemoveAsync
 * takes a sent object off its store once the run no longer needs it, and a run's own store with
 * it.
 */
using System.Globalization;
using Calletec.Core.Plans;
using Calletec.Core.Transfer;
using Calletec.Infrastructure.Hostinger;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Transfer;

public sealed partial class TrainingSetShipper
{
    public TrainingSetShipper(
        IRentedRunStores stores,
        IRentedStorePlacer placer,
        IRentedRunStoreOwnership ownership,
        string stagingRoot,
        TimeProvider? clock = null,
        IRenderSessionStore? sessions = null,
        IStandingStoreRecord? standing = null,
        IHostingerRunStores? runs = null)
        : this(
            store: null!,
            stores ?? throw new ArgumentNullException(nameof(stores)),
            runs,
            placer ?? throw new ArgumentNullException(nameof(placer)),
            ownership ?? throw new ArgumentNullException(nameof(ownership)),
            sessions,
            standing,
            stagingRoot,
            clock,
            tokens: null,
            uploadAttempts: UploadAttempts,
            retryDelay: RetryDelay)
    {
    }

    private async Task<JobRequest> ShipObjectAsync(
        JobRequest request,
        Freight freight,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken)
    {
        var token = _tokens();
        Directory.CreateDirectory(_stagingRoot);
        RentedRunStore? made = null;
        try
        {
            var asset = await freight.PrepareAsync(_stagingRoot, token, cancellationToken).ConfigureAwait(false);
            var parameters = request.Parameters;
            IAssetTransport store;
            string prefix;
            if (_stores is null)
            {
                store = _fixed;
                prefix = freight.PrefixFor(token);
            }
            else
            {
                if (!_stores.HasS3Key)
                    throw new PhotographsNotSentException(freight.NoS3KeySentence);

                RentedRunStore rented;
                if (freight.IsForASession && _sessions?.Current is { } session)
                {
                    rented = session.Store;
                    prefix = freight.SessionPrefix;
                }
                else if (!freight.IsForASession && _standing?.Current is { } standingStore)
                {
                    rented = standingStore.Store;
                    prefix = freight.PrefixFor(token);
                }
                else
                {
                    progress?.Report(new JobProgress { Phase = freight.PhaseName, RentedStage = RentedRunStage.Sending, Message = freight.PreparingStoreMessage });
                    var place = await _placer!.PlaceAsync(cancellationToken).ConfigureAwait(false);
                    rented = made = await _stores.CreateAsync(place.DataCentre, cancellationToken).ConfigureAwait(false);
                    _ownership!.Reserve(made);
                    if (freight.IsForASession)
                        _sessions?.Begin(made);
                    prefix = freight.IsForASession && _sessions is not null ? freight.SessionPrefix : freight.PrefixFor(token);
                }

                store = _stores.TransportFor(rented);
                parameters = new Dictionary<string, string>(parameters, StringComparer.Ordinal)
                {
                    [RentedRunStore.VolumeKey] = rented.VolumeId,
                    [RentedRunStore.DataCentreKey] = rented.DataCentre,
                    [RentedRunStore.StandingKey] = rented.Standing ? "true" : "false",
                };
            }

            var transfer = new VerifiedAssetTransfer(store, new LocatorStagingArea(), TransferDirection.Up, prefix, timeProvider: _clock);
            var key = transfer.RemoteKeyFor(asset);
            if (!await AlreadyOnTheStoreAsync(store, key, asset, cancellationToken).ConfigureAwait(false))
            {
                var sink = freight.SinkFor(progress, static () => { });
                await UploadWithRetriesAsync(transfer, asset, sink, cancellationToken).ConfigureAwait(false);
            }

            return request with { Parameters = freight.WriteInto(parameters, key, asset) };
        }
        catch (Exception failed) when (made is not null && failed is not OperationCanceledException)
        {
            await DeleteStoreQuietlyAsync(made).ConfigureAwait(false);
            _ownership!.Release(made.VolumeId);
            throw;
        }
        catch (OperationCanceledException) when (made is not null)
        {
            await DeleteStoreQuietlyAsync(made).ConfigureAwait(false);
            _ownership!.Release(made.VolumeId);
            throw;
        }
        finally
        {
            if (freight.Scratch is { } scratch)
                TryDelete(scratch);
        }
    }

    public async Task<bool> RemoveAsync(IReadOnlyDictionary<string, string> parameters, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        string? key = TrainingSetParameters.TryRead(parameters, out var set) && set is not null
            ? set.StoreKey
            : RenderShipmentParameters.TryRead(parameters, out var likeness) ? likeness.StoreKey : null;
        if (key is null)
            return false;

        if (_stores is null)
            return await DeleteQuietlyAsync(_fixed, key).ConfigureAwait(false);
        if (!RentedRunStore.TryRead(parameters, out var rented))
            return false;

        // A store that outlives the run (the standing store, a render session's) keeps standing;
        // only the object leaves it. A run's own store goes with its object.
        var outlives = rented.Standing
            || string.Equals(_sessions?.Current?.Store.VolumeId, rented.VolumeId, StringComparison.Ordinal);
        if (outlives)
            return await DeleteQuietlyAsync(_stores.TransportFor(rented), key).ConfigureAwait(false);

        await DeleteStoreQuietlyAsync(rented).ConfigureAwait(false);
        _ownership?.Release(rented.VolumeId);
        return true;
    }

    /// <summary>The object to send is the file its reference names.</summary>
    private sealed class LocatorStagingArea : IAssetStagingArea
    {
        public string LocalPathFor(AssetReference asset) => asset.Locator;
    }
}
