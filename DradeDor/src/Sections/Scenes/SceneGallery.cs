/*
 * Holds the scene pictures shown in the gallery in arrival order and exposes them as a read-only
 * observable collection for binding. SceneGallery forwards every change to a private
 * ObservableCollection subclass that adds batch operations: AddRange and Rewrite change the
 * underlying list directly and then raise a single Reset notification instead of one per item.
 * Single-item Add, Remove and Replace use the ordinary per-item notifications.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace DradeDor.Sections.Scenes;

/// <summary>
/// The scenes currently loaded for a collection, in arrival order.
///
/// Everything here is a candidate for the trajectory the user is rebuilding:
/// a selection in this gallery means one more scene in that travel, not a
/// prompt for generation.
/// </summary>
public interface ISceneGallery
{
    ReadOnlyObservableCollection<SceneImage> Images { get; }

    /// <summary>
    /// Raises one Add notification per call; batches should go through AddRange instead.
    /// </summary>
    void Add(SceneImage image);

    /// <summary>
    /// Appends <paramref name="images"/> in order, announcing the arrivals as
    /// one collection change instead of one per picture.
    /// </summary>
    /// <remarks>
    /// Startup restores and the post-generation follow both append a batch;
    /// a rescan of a large collection would otherwise invalidate the grid
    /// once per image. The batch is announced as a single
    /// <see cref="NotifyCollectionChangedAction.Reset"/>; an empty batch
    /// announces nothing.
    /// </remarks>
    void AddRange(IEnumerable<SceneImage> images);

    /// <summary>
    /// Removes the exact <paramref name="image"/> the caller last observed;
    /// returns <c>false</c> when the gallery has no matching entry any more.
    /// </summary>
    bool Remove(SceneImage image);

    /// <summary>
    /// Swaps the exact <paramref name="image"/> the caller last observed for
    /// <paramref name="replacement"/>. The replacement keeps the
    /// image's place; returns <c>false</c> when no matching entry remains.
    /// Used by late-arriving metadata or decoded preview bytes so the
    /// gallery's identity contract is the rewrite's, not an invariant of the
    /// projection.
    /// </summary>
    bool Replace(SceneImage image, SceneImage replacement);

    /// <summary>
    /// Rewrites every loaded image through <paramref name="rewrite"/> under one
    /// publication: one reset. An image the rewrite hands back
    /// unchanged keeps its entry; nothing is announced when no image changed.
    /// </summary>
    /// <returns>How many images the rewrite replaced.</returns>
    int Rewrite(Func<SceneImage, SceneImage> rewrite);
}

public sealed class SceneGallery : ISceneGallery
{
    /// <summary>
    /// The only mutable list; callers see it solely through the read-only Images wrapper.
    /// </summary>
    private readonly BatchCollection _images = new();

    public SceneGallery()
    {
        // The wrapper reflects later changes to the underlying list and forwards its
        // notifications.
        Images = new ReadOnlyObservableCollection<SceneImage>(_images);
    }

    public ReadOnlyObservableCollection<SceneImage> Images { get; }

    public void Add(SceneImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        _images.Add(image);
    }

    public void AddRange(IEnumerable<SceneImage> images)
    {
        ArgumentNullException.ThrowIfNull(images);
        _images.AddRange(images);
    }

    public bool Remove(SceneImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Removes only the first entry equal to image and reports whether one was found.
        return _images.Remove(image);
    }

    public bool Replace(SceneImage image, SceneImage replacement)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(replacement);

        // When equal entries repeat, IndexOf finds the first, so only that one is replaced.
        var index = _images.IndexOf(image);
        if (index < 0)
        {
            return false;
        }

        // The indexer setter raises a single Replace notification for this position.
        _images[index] = replacement;
        return true;
    }

    public int Rewrite(Func<SceneImage, SceneImage> rewrite)
    {
        ArgumentNullException.ThrowIfNull(rewrite);
        return _images.Rewrite(rewrite);
    }

    /// <summary>
    /// Writes to the protected Items list bypass the per-item notifications, so each batch method
    /// raises its own property and collection events once at the end.
    /// </summary>
    private sealed class BatchCollection : ObservableCollection<SceneImage>
    {
        public void AddRange(IEnumerable<SceneImage> images)
        {
            // The batch is materialised and checked in full before anything is added, so one null
            // image throws and leaves the collection unchanged.
            var batch = images.ToList();
            foreach (var image in batch)
            {
                ArgumentNullException.ThrowIfNull(image, nameof(images));
            }

            if (batch.Count == 0)
            {
                return;
            }

            // Throws when a CollectionChanged handler is modifying the collection in the middle of
            // a notification.
            CheckReentrancy();
            foreach (var image in batch)
            {
                Items.Add(image);
            }

            // These are the property names the base collection raises itself, so bindings on Count
            // and the indexer refresh as they would after single adds.
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public int Rewrite(Func<SceneImage, SceneImage> rewrite)
        {
            var changes = new List<(int Index, SceneImage Image)>();
            // All rewrites run before any entry changes, so a rewrite that throws leaves the
            // collection untouched.
            for (var index = 0; index < Items.Count; index++)
            {
                var current = Items[index];
                var rewritten = rewrite(current) ?? throw new InvalidOperationException("A rewrite answered no image.");
                // Reference identity decides: a rewrite that returns a new but equal image still
                // counts as a change.
                if (!ReferenceEquals(rewritten, current))
                {
                    changes.Add((index, rewritten));
                }
            }

            if (changes.Count == 0)
            {
                return 0;
            }

            // Count is unchanged by a rewrite, so only the indexer property is announced below.
            CheckReentrancy();
            foreach (var (index, image) in changes)
            {
                Items[index] = image;
            }

            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            return changes.Count;
        }
    }
}
