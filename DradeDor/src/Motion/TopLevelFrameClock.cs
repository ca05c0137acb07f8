/*
 * Asks the window that currently hosts a visual for one animation frame, handing the callback a
 * frame time. It reports false when the visual has no top-level to ask.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace DradeDor.Motion;

/// <summary>
/// The production <see cref="IFrameClock"/>: frames ride Avalonia's own
/// composition frame of the visual's top-level, the same loop the
/// transitions use, so a frame is drawn only when something changed.
/// </summary>
public sealed class TopLevelFrameClock : IFrameClock
{
    private readonly Visual _visual;

    public TopLevelFrameClock(Visual visual)
    {
        ArgumentNullException.ThrowIfNull(visual);
        _visual = visual;
    }

    public bool RequestFrame(Action<TimeSpan> onFrame)
    {
        ArgumentNullException.ThrowIfNull(onFrame);
        // The top-level is looked up on each request, so a visual that is not yet attached, or has
        // been detached, gets false and no callback is scheduled.
        if (TopLevel.GetTopLevel(_visual) is not { } topLevel)
        {
            return false;
        }
        // Each request schedules one frame. A caller wanting continuous frames has to ask again
        // from inside its callback.
        topLevel.RequestAnimationFrame(onFrame);
        return true;
    }
}
