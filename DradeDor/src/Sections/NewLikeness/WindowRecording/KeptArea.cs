/*
 * Holds the rectangle, in window pixels, that frames are cut to, and keeps it valid for a given
 * window size. Within fits the size first and then the place. Drag moves or resizes the area from
 * a handle, and a dragged edge can snap onto the matching edge of another area. Nudge reuses Drag
 * for keyboard steps. Every result from a positive window size keeps each side at least MinSide
 * long and inside the window.
 */
namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>
/// The part of the window every frame is cut to.
/// </summary>
internal readonly record struct KeptArea(int X, int Y, int Width, int Height)
{
    /// <summary>The smallest side, as a share of the side it keeps.</summary>
    internal const double SmallestShare = 0.06;

    /// <summary>The catch within, as a share of the whole side.</summary>
    internal const double CatchShare = 0.012;

    public int Right
        => X + Width;

    public int Bottom
        => Y + Height;

    /// <summary>The whole side.</summary>
    public static KeptArea Whole(int width, int height)
        => new(0, 0, width, height);

    /// <summary>Contained in a side, size before place.</summary>
    public KeptArea Within(int width, int height)
    {
        // A window side of zero or less has no room, so the area collapses to all zeros.
        if (width <= 0 || height <= 0)
        {
            return default;
        }

        // Size is fitted before place so the place clamp knows the final size. For a 1000-wide
        // window and an area at X 900 with Width 300, the width stays 300 and X is pulled back to
        // 700, so the right edge lands at 1000.
        int minWidth = MinSide(width);
        int minHeight = MinSide(height);
        int fitWidth = Math.Clamp(Width, minWidth, width);
        int fitHeight = Math.Clamp(Height, minHeight, height);
        int placeX = Math.Clamp(X, 0, width - fitWidth);
        int placeY = Math.Clamp(Y, 0, height - fitHeight);
        return new KeptArea(placeX, placeY, fitWidth, fitHeight);
    }

    /// <summary>Kept after a drag.</summary>
    public KeptArea Drag(AreaHandle handle, int dx, int dy, int width, int height, KeptArea? catchOn)
    {
        if (width <= 0 || height <= 0)
        {
            return this;
        }

        // Middle moves the whole area without resizing it, held so it stays inside the window.
        if (handle == AreaHandle.Middle)
        {
            return new KeptArea(
                Math.Clamp(X + dx, 0, width - Width),
                Math.Clamp(Y + dy, 0, height - Height),
                Width,
                Height);
        }

        int left = X;
        int top = Y;
        int right = Right;
        int bottom = Bottom;
        int minWidth = MinSide(width);
        int minHeight = MinSide(height);
        // The catch distance scales with the window. On a 1920-wide window it is 23 pixels, so a
        // dragged edge within 23 pixels of the matching edge of catchOn jumps onto that edge.
        int catchWidth = (int)Math.Round(width * CatchShare);
        int catchHeight = (int)Math.Round(height * CatchShare);

        if (handle.MovesLeft())
        {
            int edge = left + dx;
            left = Math.Clamp(Catch(edge, catchOn?.X, catchWidth), 0, right - minWidth);
        }

        // The right edge is clamped after the left, so its minimum uses the left edge as already
        // moved.
        if (handle.MovesRight())
        {
            int edge = right + dx;
            right = Math.Clamp(
                Catch(edge, catchOn?.Right, catchWidth),
                left + minWidth,
                width);
        }

        if (handle.MovesTop())
        {
            int edge = top + dy;
            top = Math.Clamp(Catch(edge, catchOn?.Y, catchHeight), 0, bottom - minHeight);
        }

        if (handle.MovesBottom())
        {
            int edge = bottom + dy;
            bottom = Math.Clamp(
                Catch(edge, catchOn?.Bottom, catchHeight),
                top + minHeight,
                height);
        }

        return new KeptArea(left, top, right - left, bottom - top);
    }

    /// <summary>One keyboard step, ten steps with Shift.</summary>
    public KeptArea Nudge(AreaHandle handle, int dx, int dy, bool shift, int width, int height)
    {
        // With no catch area, a one-step nudge near an edge is not pulled back onto that edge.
        int step = shift ? 10 : 1;
        return Drag(handle, dx * step, dy * step, width, height, null);
    }

    /// <summary>The smallest a side is kept to.</summary>
    private static int MinSide(int side)
        => Math.Max(1, Math.Min(side, (int)Math.Ceiling(side * SmallestShare)));

    /// <summary>The value, held to its edge within the catch.</summary>
    private static int Catch(int value, int? edge, int within)
        => edge is int at && Math.Abs(value - at) <= within ? at : value;
}
