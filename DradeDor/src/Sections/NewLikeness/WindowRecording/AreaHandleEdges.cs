namespace DradeDor.Sections.NewLikeness.WindowRecording;

/// <summary>
/// Which edges of the kept area a handle moves.
/// </summary>
internal static class AreaHandleEdges
{
    /// <summary>The handles that move the left side.</summary>
    public static bool MovesLeft(this AreaHandle handle)
        => handle is AreaHandle.TopLeft or AreaHandle.Left or AreaHandle.BottomLeft;

    /// <summary>The handles that move the right side.</summary>
    public static bool MovesRight(this AreaHandle handle)
        => handle is AreaHandle.TopRight or AreaHandle.Right or AreaHandle.BottomRight;

    /// <summary>The handles that move the top.</summary>
    public static bool MovesTop(this AreaHandle handle)
        => handle is AreaHandle.TopLeft or AreaHandle.Top or AreaHandle.TopRight;

    /// <summary>The handles that move the bottom.</summary>
    public static bool MovesBottom(this AreaHandle handle)
        => handle is AreaHandle.BottomLeft or AreaHandle.Bottom or AreaHandle.BottomRight;
}
