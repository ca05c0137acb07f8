/*
 * Caches decoded thumbnails per file and decode width in front of another loader, within a byte
 * budget and an entry cap. LoadAsync publishes one lazy decode per key before starting it, so
 * concurrent asks share one inner load; each waits under its own cancellation. DecodeAsync takes a
 * present image into the recency list and size total, and drops an absent or failed answer from
 * the map. Remember evicts least-recent entries from both the recency structures and the map. The
 * recency list, slot table and byte total change only under one lock, while the map is a
 * concurrent dictionary used outside it.
 */
using System.Collections.Concurrent;
using Avalonia.Media;

namespace DradeDor.Wizard.FolderBrowsing;

/// <summary>
/// A byte-budgeted, evicting decode cache over the gallery's thumbnails, keyed by file and the
/// width the image was decoded for.
///
/// <para>The map holds the live decodes and the answers still wanted: concurrent asks for the same
/// key share one decode through the inner loader, and each observes the result under its own
/// cancellation. An absent answer or a failed decode is removed from the map when it settles; a
/// present one is held under a recency list and evicted, least recent first, when the byte budget
/// or the entry cap is exceeded.</para>
/// </summary>
public sealed class CachingThumbnailLoader : IThumbnailLoader
{
    /// <summary>The default byte budget for held images: 256 MiB.</summary>
    public const long DefaultBudgetBytes = 256L * 1024 * 1024;

    /// <summary>The default cap on the number of held images.</summary>
    public const int DefaultEntryCap = 1024;

    private readonly IThumbnailLoader _inner;
    private readonly long _budgetBytes;
    private readonly int _entryCap;
    private readonly ConcurrentDictionary<ThumbnailKey, Lazy<Task<IImage?>>> _entries;

    // Size and recency, under one gate: small synchronous sections, never held across an await.
    private readonly Lock _gate = new();
    private readonly Dictionary<ThumbnailKey, Slot> _slots;
    private readonly LinkedList<ThumbnailKey> _recency = new();
    private long _bytes;

    /// <summary>The production cache; path keys fold case where the platform's file system
    /// does.</summary>
    public CachingThumbnailLoader(IThumbnailLoader inner, long budgetBytes = DefaultBudgetBytes, int entryCap = DefaultEntryCap)
        : this(inner, budgetBytes, entryCap, BackendPhotographReader.PlatformFoldsCase)
    {
    }

    /// <summary>Seam for the tests: the case-folding verdict is an argument.</summary>
    internal CachingThumbnailLoader(IThumbnailLoader inner, long budgetBytes, int entryCap, bool foldCase)
    {
        ArgumentNullException.ThrowIfNull(inner);
        // Both bounds must be positive; zero or a negative value throws.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(budgetBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(entryCap);
        _inner = inner;
        _budgetBytes = budgetBytes;
        _entryCap = entryCap;
        FoldsCase = foldCase;
        // Both tables use the key's comparer, so case-folded paths land on the same entry in each.
        _entries = new ConcurrentDictionary<ThumbnailKey, Lazy<Task<IImage?>>>(ThumbnailKey.Comparer);
        _slots = new Dictionary<ThumbnailKey, Slot>(ThumbnailKey.Comparer);
    }

    /// <summary>Whether path keys fold case.</summary>
    internal bool FoldsCase { get; }

    /// <inheritdoc />
    public Task<IImage?> LoadAsync(string file, int width, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        var key = new ThumbnailKey(file, width, FoldsCase);
        if (_entries.TryGetValue(key, out var existing))
        {
            // Touch only moves an entry that already has a slot; a decode still pending has none
            // yet.
            Touch(key);
            return existing.Value.WaitAsync(cancellationToken);
        }

        // Inserted before the decode starts, so a concurrent ask finds the delegate instead of
        // starting its own. The caller's cancellation abandons its own wait, never the shared decode.
        Lazy<Task<IImage?>>? mine = null;
        // The Lazy hands itself to DecodeAsync, so a settled decode can remove exactly its own map
        // entry and never a newer one.
        mine = new Lazy<Task<IImage?>>(() => DecodeAsync(key, mine!), LazyThreadSafetyMode.ExecutionAndPublication);
        var published = _entries.GetOrAdd(key, mine);
        if (!ReferenceEquals(published, mine))
        {
            // A caller that loses the race moves an already-held image to the most-recent end.
            Touch(key); // refresh recency
        }

        return published.Value.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// A present answer enters the budget under recency; an absent one, or a failed decode, is
    /// removed from the map — but only if the entry is still the one this decode belongs to.
    /// </summary>
    private async Task<IImage?> DecodeAsync(ThumbnailKey key, Lazy<Task<IImage?>> mine)
    {
        try
        {
            // The shared decode ignores every caller's cancellation, because it serves all of
            // them.
            var image = await _inner.LoadAsync(key.File, key.Width, CancellationToken.None).ConfigureAwait(false);
            if (image is not null)
            {
                Remember(key, image);
            }
            else
            {
                // An absent image is not held, so the next ask for this key decodes again.
                Forget(key, mine);
            }

            return image;
        }
        catch
        {
            // The entry is removed before rethrowing, so every waiter sees the fault and a later
            // ask retries.
            Forget(key, mine);
            throw;
        }
    }

    private void Forget(ThumbnailKey key, Lazy<Task<IImage?>> mine) =>
        _entries.TryRemove(new KeyValuePair<ThumbnailKey, Lazy<Task<IImage?>>>(key, mine));

    private void Touch(ThumbnailKey key)
    {
        lock (_gate)
        {
            if (_slots.TryGetValue(key, out var slot))
            {
                // Moving the stored node to the tail costs constant time, with no search of the
                // list.
                _recency.Remove(slot.Node);
                _recency.AddLast(slot.Node);
            }
        }
    }

    /// <summary>
    /// Registers a present answer, then settles both bounds. Eviction drops from the recency list's
    /// head (least recently asked) until both fit — but never the last remaining entry: one answer
    /// larger than the whole budget is still kept.
    /// </summary>
    private void Remember(ThumbnailKey key, IImage image)
    {
        var bytes = Approximate(image);
        List<ThumbnailKey>? evicted = null;
        lock (_gate)
        {
            // A key remembered again gives back its old bytes and node before being re-added.
            if (_slots.Remove(key, out var prior))
            {
                _bytes -= prior.Bytes;
                _recency.Remove(prior.Node);
            }

            var node = _recency.AddLast(key);
            _slots[key] = new Slot(bytes, node);
            _bytes += bytes;

            // Example: with a 100 MiB budget and three 40 MiB images, the total is 120 MiB, so the
            // oldest is evicted and 80 MiB remains. A single 300 MiB image stays, because the loop
            // stops at one entry.
            while ((_bytes > _budgetBytes || _slots.Count > _entryCap) && _slots.Count > 1)
            {
                var head = _recency.First;
                if (head is null)
                {
                    break;
                }

                var victim = head.Value;
                _recency.RemoveFirst();
                if (_slots.Remove(victim, out var slot))
                {
                    _bytes -= slot.Bytes;
                }

                (evicted ??= new()).Add(victim);
            }
        }

        // An evicted answer's map entry is dropped too.
        if (evicted is not null)
        {
            foreach (var stale in evicted)
            {
                _entries.TryRemove(stale, out _);
            }
        }
    }

    /// <summary>
    /// RGBA bytes for the image's logical size — the closest public approximation to its retained
    /// memory.
    /// </summary>
    private static long Approximate(IImage image)
    {
        // Example: a 200×150 size gives 200·150·4 = 120,000 bytes. A non-finite or non-positive
        // area counts as 0, so that image still counts toward the entry cap but costs nothing
        // against the budget.
        var size = image.Size;
        var area = size.Width * size.Height * 4d;
        return double.IsFinite(area) && area > 0 ? (long)area : 0L;
    }

    // ── nested types (nested-after-members convention) ────────────────────────

    private sealed class Slot(long bytes, LinkedListNode<ThumbnailKey> node)
    {
        public long Bytes { get; } = bytes;
        public LinkedListNode<ThumbnailKey> Node { get; } = node;
    }
}

/// <summary>
/// One cached decode's identity: the file and the width the image was decoded for. The path is
/// compared case-folded where the platform folds
/// (<see cref="BackendPhotographReader.PlatformFoldsCase"/>), everywhere else ordinally.
/// </summary>
readonly record struct ThumbnailKey : IEquatable<ThumbnailKey>
{
    public ThumbnailKey(string File, int Width, bool FoldsCase)
    {
        this.File = File;
        this.Width = Width;
        this.FoldsCase = FoldsCase;
    }

    public string File { get; init; }

    public int Width { get; init; }

    public bool FoldsCase { get; init; }

    public static IEqualityComparer<ThumbnailKey> Comparer { get; } = new KeyComparer();

    /// <summary>
    /// The comparer is picked from the key's own flag, so Equals and GetHashCode always fold the
    /// same way.
    /// </summary>
    private StringComparer Paths => FoldsCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private sealed class KeyComparer : IEqualityComparer<ThumbnailKey>
    {
        /// <summary>
        /// The comparer defers to the struct's own Equals and GetHashCode, so the dictionaries use
        /// the case rule each key carries.
        /// </summary>
        public bool Equals(ThumbnailKey x, ThumbnailKey y) => x.Equals(y);

        public int GetHashCode(ThumbnailKey obj) => obj.GetHashCode();
    }

    /// <summary>
    /// Keys with different folding flags never match, even when their paths and widths are
    /// identical.
    /// </summary>
    public bool Equals(ThumbnailKey other) =>
        Width == other.Width && FoldsCase == other.FoldsCase && Paths.Equals(File, other.File);

    /// <summary>
    /// The path is hashed with the same comparer Equals uses, so "A.jpg" and "a.jpg" hash alike
    /// when folding. Without that, equal keys could miss each other in the maps.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Paths.GetHashCode(File), Width, FoldsCase);
}
