/*
 * Stands between the update check and the installer. ProveAsync fetches the index and its
 * signature, has ReleaseIndexVerifier decide on the offered full release and its deltas, and
 * records what it proved. Demand later accepts only a manifest for that same full release and
 * applies the stored decision again without network access. The two calls share the mutable fields
 * _provedFile and _decision, so ProveAsync must complete before Demand, and a later ProveAsync
 * replaces what an earlier one proved.
 */
using Calletec.Core.Licensing.Ed25519;
using Velopack;

namespace DradeDor.Update;

/// <summary>
/// The release index pass, the one component between the feed and the installer.
/// ProveAsync proves everything that needs only the index, and Demand demands the same proof again
/// before install.
/// </summary>
internal sealed class ReleaseIndexGate : IReleaseIndexGate
{
    private readonly IReleaseIndexFeed _feed;
    private readonly IEd25519SignatureAlgorithm _algorithm;
    /// <summary>
    /// Read through a delegate on each ProveAsync, so the key list is taken when a proof runs, not
    /// when the gate is built.
    /// </summary>
    private readonly Func<IReadOnlyList<byte[]>> _trustedKeys;
    private readonly string _platform;

    /// <summary>
    /// Null means nothing is proved, and Demand refuses every manifest until ProveAsync sets it.
    /// </summary>
    private string? _provedFile;
    private string[] _provedDeltas = [];
    private ReleaseIndexDecision _decision;

    /// <summary>
    /// A gate on the product's own Ed25519 primitive, the trust anchors the binary embeds, and the
    /// platform this copy runs on.
    /// </summary>
    /// <param name="feed">Fetches only the index and its signature.</param>
    public ReleaseIndexGate(IReleaseIndexFeed feed)
        : this(
            feed,
            new BouncyCastleEd25519SignatureAlgorithm(),
            static () => EmbeddedReleaseIndexKey.TrustedPublicKeys,
            ReleaseIndexVerifier.CurrentPlatform)
    {
    }

    /// <summary>A gate on the given collaborators.</summary>
    /// <param name="feed">Fetches only the index and its signature.</param>
    /// <param name="algorithm">The Ed25519 primitive.</param>
    /// <param name="trustedKeys">The trust anchors.</param>
    /// <param name="platform">The feed this copy installs from.</param>
    internal ReleaseIndexGate(
        IReleaseIndexFeed feed,
        IEd25519SignatureAlgorithm algorithm,
        Func<IReadOnlyList<byte[]>> trustedKeys,
        string platform)
    {
        ArgumentNullException.ThrowIfNull(feed);
        ArgumentNullException.ThrowIfNull(algorithm);
        ArgumentNullException.ThrowIfNull(trustedKeys);
        _feed = feed;
        _algorithm = algorithm;
        _trustedKeys = trustedKeys;
        _platform = platform;
    }

    ///<inheritdoc/>
    public async Task<UpdateInfo> ProveAsync(
        string installedVersion, UpdateInfo info, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Cleared first so that a proof which throws at any later step leaves the gate refusing,
        // instead of vouching for the previous attempt's file.
        _provedFile = null;

        ReleaseIndexFetch fetch = await _feed.FetchAsync(cancellationToken).ConfigureAwait(false);
        // Both bodies are needed: a fetch that kept the index but lost the signature is refused
        // the same way, with the feed's failure text.
        if (fetch.Index is null || fetch.Signature is null)
        {
            throw new UpdateRefusedException(
                UpdateRefusal.IndexUnreadable,
                fetch.Failure ?? "The index or its signature could not be fetched.");
        }

        ReleaseIndexDecision decision = ReleaseIndexVerifier.Decide(
            fetch.Index,
            fetch.Signature,
            installedVersion,
            _platform,
            ReleaseIndexAsset.From(info.TargetFullRelease),
            [.. info.DeltasToTarget.Select(ReleaseIndexAsset.From)],
            _trustedKeys(),
            _algorithm);

        // _decision and _provedFile are assigned only after this returns, so a decision that
        // throws here is never stored and Demand keeps refusing.
        ReleaseIndexVerifier.ApplyOrThrow(decision, static () => { });
        _decision = decision;

        _provedDeltas = decision.DeltasVouched ? [.. info.DeltasToTarget.Select(AssetIdentity)] : [];
        _provedFile = AssetIdentity(info.TargetFullRelease);

        // Deltas the index cannot vouch for are dropped, so the full release is installed instead.
        return decision.DeltasVouched || info.DeltasToTarget.Length == 0
            ? info
            : new UpdateInfo(info.TargetFullRelease, info.IsDowngrade, null, null);
    }

    /// <inheritdoc />
    public void Demand(UpdateInfo info)
    {
        // Demand matches on the full release's file name, digests and size, compared ordinally, and
        // accepts only deltas that ProveAsync vouched for, so a manifest whose deltas were dropped
        // by ProveAsync still passes.
        ArgumentNullException.ThrowIfNull(info);

        // A manifest that was not proved is never installed: a caller that bypassed ProveAsync, or a
        // feed that served a different manifest the second time it was asked.
        if (_provedFile is null || !string.Equals(_provedFile, AssetIdentity(info.TargetFullRelease), StringComparison.Ordinal)
            || !(info.DeltasToTarget ?? []).All(d => _provedDeltas.Contains(AssetIdentity(d), StringComparer.Ordinal)))
        {
            throw new UpdateRefusedException(UpdateRefusal.NotProven);
        }

        // No I/O: the decision already made is applied again.
        ReleaseIndexVerifier.ApplyOrThrow(_decision, static () => { });
    }

    private static string AssetIdentity(VelopackAsset asset) =>
        $"{asset.FileName}|{asset.SHA1}|{asset.SHA256}|{asset.Size}";
}
