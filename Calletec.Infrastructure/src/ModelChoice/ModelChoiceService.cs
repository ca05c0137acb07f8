/*
 * Keeps one persisted state record and the catalogue verified from it, and works out each
 * feature's model decision from them on demand through ModelChoicePolicy. A user-triggered check
 * fetches a signed catalogue outside the lock and adopts it only when the verifier accepts it.
 * Following a recommendation can install a model and then point the feature's active pick at it.
 * Sweeps delete the models no decision, follow or pin retains. Every change replaces the state
 * under `_gate` and saves it before the lock is released, so the store and memory always match.
 */
namespace Calletec.Infrastructure.ModelChoice;

using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using Calletec.Core.Licensing.Ed25519;
using Calletec.Core.ModelChoice;
using Calletec.Infrastructure.Jobs;

/// <summary>The model choice service: holds the saved catalogue, computes each feature's decision from it, checks for a newer one on
/// a user action, installs and removes models, and switches a feature's model. Thread-safe: one lock guards the state.</summary>
public sealed class ModelChoiceService : IModelChoiceService, IDisposable
{
    private readonly IModelCatalogueSource? _source;
    private readonly IModelChoiceStateStore _store;
    private readonly IModelRecipeInstaller _installer;
    private readonly ModelFamilies _families;
    private readonly IReadOnlyList<ModelRecipe> _shipped;
    private readonly IReadOnlyList<byte[]> _trustedKeys;
    private readonly IEd25519SignatureAlgorithm _ed25519;
    private readonly Version _appVersion;
    /// <summary>
    /// Invoked on every decision built by InputsFor, so a GPU change is seen without rebuilding the
    /// service.
    /// </summary>
    private readonly Func<int?> _gpuVramMb;
    private readonly Lock _gate = new();

    /// <summary>
    /// Replaced as a whole with `with` copies, never edited in place, and only while `_gate` is
    /// held.
    /// </summary>
    private ModelChoiceState _state;
    /// <summary>
    /// Derived from `_state.Catalogue` through the verifier, and null when there is none or the
    /// verifier returns none; decisions only ever see this verified form.
    /// </summary>
    private ModelCatalogue? _catalogue;

    // One follow at a time: while a switch downloads, a second one must not start at the same
    // feature and install it twice.
    private readonly SemaphoreSlim _followGate = new(1, 1);

    // The model the in-flight follow is installing, so a sweep spares it even before its install
    // report has a home.
    private string? _following;

    /// <param name="gpuVramMb">How much VRAM the usable GPU has, or null when there is none, re-read per decision.</param>
    /// <param name="source">Who serves the gallery's model catalogue; null when the catalogue source is turned off, so the
    /// gallery shows the shipped choices and never checks.</param>
    public ModelChoiceService(
        IModelCatalogueSource? source,
        IModelChoiceStateStore store,
        IModelRecipeInstaller installer,
        ModelFamilies families,
        IReadOnlyList<ModelRecipe> shipped,
        IReadOnlyList<byte[]> trustedKeys,
        IEd25519SignatureAlgorithm ed25519,
        Version appVersion,
        Func<int?> gpuVramMb)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(installer);
        ArgumentNullException.ThrowIfNull(families);
        ArgumentNullException.ThrowIfNull(shipped);
        ArgumentNullException.ThrowIfNull(trustedKeys);
        ArgumentNullException.ThrowIfNull(ed25519);
        ArgumentNullException.ThrowIfNull(appVersion);
        ArgumentNullException.ThrowIfNull(gpuVramMb);
        _source = source;
        _store = store;
        _installer = installer;
        _families = families;
        _shipped = shipped;
        _trustedKeys = trustedKeys;
        _ed25519 = ed25519;
        _appVersion = appVersion;
        _gpuVramMb = gpuVramMb;

        // The saved catalogue is verified again on load against the saved highest sequence, so
        // only the verifier's result reaches decisions, not the stored body itself.
        _state = store.Load();
        SignedCatalogue? saved = _state.Catalogue;
        _catalogue = saved is null ? null
            : ModelCatalogueVerifier.Verify(saved.Body, saved.Signature, _trustedKeys, _state.HighestSequence, _ed25519).Catalogue;
    }

    public bool OptedIn
    {
        get { using (_gate.EnterScope()) { return _state.OptedIn; } }
    }

    public void SetOptedIn(bool optedIn)
    {
        using (_gate.EnterScope())
        {
            // The change is saved straight away, and later decisions and checks read the new
            // value.
            _state = _state with { OptedIn = optedIn };
            _store.Save(_state);
        }
    }

    /// <summary>When opted in and a source exists, fetches the signed catalogue, verifies it against the trusted keys and the highest
    /// sequence seen, and keeps it when accepted. A network or I/O failure is reported in the result rather than thrown.</summary>
    public async Task<CatalogueCheck> CheckAsync(CancellationToken cancellationToken)
    {
        // Returns without any network call; the first false tells the caller no check was made.
        if (!OptedIn || _source is null) return new CatalogueCheck(false, null, null);

        SignedCatalogue fetched;
        try
        {
            // The fetch runs outside `_gate`, so decisions and sweeps are not blocked while it
            // waits.
            fetched = await _source.FetchAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or IOException or OperationCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            return new CatalogueCheck(true, null, ex.Message);
        }

        using (_gate.EnterScope())
        {
            // Verification and adoption happen under one lock hold, so two concurrent checks
            // compare against a HighestSequence that the other cannot change halfway.
            CatalogueDecision decision = ModelCatalogueVerifier.Verify(fetched.Body, fetched.Signature, _trustedKeys, _state.HighestSequence, _ed25519);
            if (decision.Accepted)
            {
                _catalogue = decision.Catalogue;
                // Both the raw signed form and its sequence are kept, so the next load can verify
                // it again and reject anything with a lower sequence.
                _state = _state with { HighestSequence = decision.Catalogue!.Sequence, Catalogue = fetched };
                _store.Save(_state);
            }
            // A rejected catalogue is still returned in the decision so the caller can show why,
            // but nothing is kept.
            return new CatalogueCheck(true, decision, null);
        }
    }

    public FeatureModelChoice GetChoice(string feature)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(feature);
        // Recomputed on every call rather than cached, so opt-in, catalogue, installs and VRAM
        // changes all apply at once.
        using (_gate.EnterScope()) return ModelChoicePolicy.Decide(InputsFor(feature), _families);
    }

    /// <summary>Follows a feature's recommendation: when an update is available, the recommended model is installed and recorded
    /// first; when the recommended model supersedes the current one, the feature's pick is switched to it. One follow runs at a
    /// time. Returns the feature's choice afterwards.</summary>
    public async Task<FeatureModelChoice> FollowRecommendationAsync(string feature, IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(feature);
        // Waiting happens before the try, so a cancellation here throws without releasing a slot
        // it never took.
        await _followGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Claimed before the install starts, so a removal that lands mid-download spares the
            // model being followed.
            var choice = GetChoice(feature);
            // Only the two statuses that lead to a change claim the recommended key; a feature
            // that is already current leaves `_following` null.
            if (choice is { Status: ModelChoiceStatus.ReadyToSwitch or ModelChoiceStatus.ReadyToDownload } and { Recommended: { } headed })
                using (_gate.EnterScope()) _following = headed.Key;
            if (choice is { Status: ModelChoiceStatus.ReadyToDownload, Recommended: { } toInstall })
            {
                // The install runs without `_gate`, so a long download does not block other calls;
                // `_following` covers the sweep meanwhile.
                await _installer.InstallAsync(toInstall, progress, cancellationToken).ConfigureAwait(false);
                using (_gate.EnterScope())
                {
                    // Skipped when the key is already installed, which keeps Installed free of
                    // duplicates if another call installed it first.
                    if (!_state.Installed.Any(r => r.Key == toInstall.Key))
                    {
                        // Dropping the key from Undeleted stops a scheduled removal from deleting
                        // the model that was just installed.
                        _state = _state with { Installed = [.. _state.Installed, toInstall], Undeleted = [.. _state.Undeleted.Where(r => r.Key != toInstall.Key)] };
                        _store.Save(_state);
                    }
                }
                // Decided again because the new install usually changes the status, e.g.
                // UpdateAvailable turns into Superseded, which the next step then switches to.
                choice = GetChoice(feature);
            }
            if (choice?.Status is ModelChoiceStatus.ReadyToSwitch && choice.Recommended is { } recommended)
            {
                using (_gate.EnterScope())
                {
                    // A new dictionary replaces Active rather than editing the one the current
                    // state already holds.
                    Dictionary<string, string> switched = new(_state.Active, StringComparer.Ordinal) { [feature] = recommended.Key };
                    _state = _state with { Active = switched };
                    _store.Save(_state);
                }
                choice = GetChoice(feature);
            }
            return choice;
        }
        finally
        {
            // The claim is cleared before the slot is released, so the next follow never sees a
            // stale key.
            using (_gate.EnterScope()) _following = null;
            _followGate.Release();
        }
    }

    /// <summary>Resolves the model a feature pins to by its key from the shipped and installed recipes. When neither holds it, the
    /// state is read again (another process, such as the settings window, may have installed it) and the lookup is tried once more.</summary>
    public bool TryResolvePinned(string key, [NotNullWhen(true)] out ModelRecipe? recipe)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        using (_gate.EnterScope())
        {
            // The second lookup runs only on a miss, so a hit costs no store read.
            if (ModelChoicePolicy.ResolvePinned(key, _shipped, _state.Installed, out recipe)) return true;
            ReloadUnlocked();
            return ModelChoicePolicy.ResolvePinned(key, _shipped, _state.Installed, out recipe);
        }
    }

    /// <summary>
    /// Expects the caller to hold `_gate`; when the store has nothing new, the current state and
    /// catalogue stay as they are.
    /// </summary>
    private void ReloadUnlocked()
    {
        if (!_store.TryReadAgain(out ModelChoiceState fresh)) return;
        _state = fresh;
        // Rebuilt from the fresh state with the same verification the constructor uses.
        _catalogue = fresh.Catalogue is { } saved
            ? ModelCatalogueVerifier.Verify(saved.Body, saved.Signature, _trustedKeys, fresh.HighestSequence, _ed25519).Catalogue
            : null;
    }

    public string FolderOf(ModelRecipe recipe) => _installer.FolderOf(recipe);

    /// <summary>
    /// Disposes only the follow semaphore; no follow should be running or start afterwards.
    /// </summary>
    public void Dispose() => _followGate.Dispose();

    /// <summary>Removes the installed and scheduled models that no feature's active choice, the in-flight follow or the given
    /// pinned keys retain. The state is saved with the plan before any file goes; a model whose files cannot be deleted yet
    /// stays scheduled for a later sweep. The deleted models are returned so the caller can release the memory they pinned.
    /// Call after closing everything loaded from those models (on Windows an open file cannot be deleted).</summary>
    public IReadOnlyList<ModelRecipe> RemoveUnreferenced(IEnumerable<string> pinnedKeys)
    {
        ArgumentNullException.ThrowIfNull(pinnedKeys);
        using (_gate.EnterScope())
        {
            // Every feature with an installed recipe or an active pick gets a fresh decision; a
            // feature with no active model adds a null, as `_following` may too.
            IEnumerable<string?> picks = _state.Installed.Select(r => r.Feature).Concat(_state.Active.Keys)
                .Distinct(StringComparer.Ordinal)
                .Select(feature => ModelChoicePolicy.Decide(InputsFor(feature), _families).Active?.Key);

            IReadOnlySet<string> retained = ModelChoicePolicy.RetainedKeys(picks.Append(_following), pinnedKeys);
            // These are scheduled models that are retained and not installed; they are carried
            // over into Undeleted after the sweep.
            var remove = _state.Undeleted.Where(r => retained.Contains(r.Key) && !_state.Installed.Any(i => string.Equals(i.Key, r.Key, StringComparison.Ordinal))).ToList();
            var toInstall = new List<ModelRecipe>();
            // The removal plan: installed recipes nothing retains, then scheduled ones not
            // retained and not also installed.
            toInstall.AddRange(_state.Installed.Where(r => !retained.Contains(r.Key)));
            toInstall.AddRange(_state.Undeleted.Where(r => !retained.Contains(r.Key) && !_state.Installed.Any(i => string.Equals(i.Key, r.Key, StringComparison.Ordinal))));
            // An empty plan returns without saving the state.
            if (toInstall.Count is 0) return [];

            // Report and schedule before any file goes: a crash mid-removal leaves the plan
            // recorded, so the next sweep finishes it.
            _state = _state with { Installed = [.. _state.Installed.Where(r => retained.Contains(r.Key))], Undeleted = [.. toInstall, .. remove] };
            _store.Save(_state);

            var removed = new List<ModelRecipe>();
            var kept = new List<ModelRecipe>();
            // Each removal is tried on its own, in plan order.
            foreach (ModelRecipe recipe in toInstall)
            {
                try { _installer.Remove(recipe); removed.Add(recipe); }
                // One model's files locked by Windows must not abort the rest of the plan or the
                // state save below: the model stays recorded and goes on the next sweep.
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { kept.Add(recipe); }
            }
            // Only the recipes that failed stay scheduled. In the example, if C's files are
            // locked, Undeleted ends as [C] and the method returns [B].
            _state = _state with { Undeleted = [.. kept, .. remove] };
            _store.Save(_state);
            return removed;
        }
    }

    /// <summary>
    /// Reads `_state`, so callers must hold `_gate`.
    /// </summary>
    private ModelChoiceInputs InputsFor(string feature) => new(
        feature, _state.OptedIn, _catalogue, _shipped, _state.Installed,
        _state.Active.TryGetValue(feature, out string? pick) ? pick : null, _appVersion, _gpuVramMb());
}
