/*
 * Holds one shaded sea image under a lock, keyed by context, size, dawn, seconds and horizon, and
 * manages when images it gives up are disposed. RunSkyScene.Paint calls TryGet, and on a miss
 * shades the sea and calls Keep; Clear and Reopen switch keeping off and on. Images given up wait
 * in a per-cache retired queue or in a Deferred queue that every cache shares by default. The
 * drain methods empty these queues, and Paint drains both at its start.
 */
using System.Collections.Concurrent;
using SkiaSharp;

namespace DradeDor.Ceremony.Passage.Views;

/// <summary>
/// The still picture's sea: one shaded image, reused while the night it
/// was shaded for is unchanged and replaced when it moves.
/// <para>A GPU image belongs to the context that made it and may still be
/// in use by a frame the renderer drew, so images the cache lets go of are
/// queued rather than disposed on the spot. <see cref="LetRetiredGo"/>
/// disposes the retired queue outright; <see cref="LetRetiredGoWithoutTheCard"/>
/// disposes only the images that are not GPU-backed and defers the rest;
/// <see cref="HandRetiredOn"/> defers them all. Deferred images are disposed
/// by <see cref="LetDeferredGo"/>.</para>
/// </summary>
internal sealed class RunSkySeaCache
{
    /// <summary>
    /// Static, so caches left with the default Deferred share it, and any one cache's LetDeferredGo
    /// frees the others' deferred images.
    /// </summary>
    private static readonly ConcurrentQueue<SKImage> SharedDeferred = new();

    /// <summary>Whether an image was drawn through the GPU and so must wait
    /// for the renderer before it is disposed. Settable so the decision can
    /// be replaced.</summary>
    internal Func<SKImage, bool> NeedsTheCard { get; init; } = image => image.IsTextureBacked;

    /// <summary>Where images that must wait for the renderer are queued; by
    /// default one queue shared by every cache.</summary>
    internal ConcurrentQueue<SKImage> Deferred { get; init; } = SharedDeferred;

    private readonly ConcurrentQueue<SKImage> _retired = new();
    private SKImage? _image;
    /// <summary>
    /// Compared as a tuple: the context by reference, the doubles by exact equality.
    /// </summary>
    private (object? Context, int W, int H, double Dawn, double Seconds, double Horizon) _key;
    private readonly Lock _gate = new();
    /// <summary>
    /// Set by Clear and unset only by Reopen; while set, Keep retires every image instead of
    /// storing it.
    /// </summary>
    private bool _cleared;

    /// <summary>How many times the sea has been shaded.</summary>
    internal int Shaded { get; private set; }

    /// <summary>The kept image if it was shaded for exactly this key. A cache
    /// that has been cleared returns nothing until it is reopened.</summary>
    public SKImage? TryGet(object? context, int w, int h, double dawn, double seconds, double horizon = RunSkyScene.Horizon)
    {
        using var _ = _gate.EnterScope();
        // The kept image is returned as is; the cache still owns it.
        return _image is not null
            && _key == (context, w, h, dawn, seconds, horizon)
                ? _image
                : null;
    }

    public void Keep(SKImage image, object? context, int w, int h, double dawn, double seconds, double horizon = RunSkyScene.Horizon)
    {
        using var _ = _gate.EnterScope();
        // Counts every Keep, including images retired straight away because the cache is cleared.
        Shaded++;
        if (_cleared)
        {
            _retired.Enqueue(image);
            return;
        }
        // The previous kept image is queued with the retired images, not disposed here.
        if (_image is not null)
        {
            _retired.Enqueue(_image);
        }
        _image = image;
        _key = (context, w, h, dawn, seconds, horizon);
    }

    /// <summary>
    /// Lets a cleared cache keep images again.
    /// </summary>
    public void Reopen()
    {
        using var _ = _gate.EnterScope();
        _cleared = false;
    }

    /// <summary>
    /// Stops keeping images: the current one and any kept afterwards are
    /// retired rather than reused.
    /// </summary>
    public void Clear()
    {
        using var _ = _gate.EnterScope();
        _cleared = true;
        if (_image is not null)
        {
            // The current image goes to the retired queue and is freed by the next LetRetiredGo,
            // which Paint runs first.
            _retired.Enqueue(_image);
            _image = null;
        }
    }

    // Disposes every retired image without waiting for the renderer.
    internal void LetRetiredGo()
    {
        // Drains without the lock; the concurrent queue lets this run alongside Keep and Clear.
        while (_retired.TryDequeue(out var image))
        {
            image.Dispose();
        }
    }

    // Disposes every image that was deferred to the renderer.
    internal void LetDeferredGo()
    {
        while (Deferred.TryDequeue(out var image))
        {
            image.Dispose();
        }
    }

    // Disposes retired images that are not GPU-backed and defers the rest.
    internal void LetRetiredGoWithoutTheCard()
    {
        while (_retired.TryDequeue(out var image))
        {
            // The default test is IsTextureBacked: GPU images wait in Deferred, raster ones are
            // disposed now.
            if (NeedsTheCard(image))
            {
                Deferred.Enqueue(image);
            }
            else
            {
                image.Dispose();
            }
        }
    }

    /// <summary>
    /// Moves every retired image to the deferred queue instead of disposing it.
    /// </summary>
    internal void HandRetiredOn()
    {
        while (_retired.TryDequeue(out var image))
        {
            Deferred.Enqueue(image);
        }
    }
}
