/*
 * Keeps a bounded, ordered window of log lines fed by repeated tails that may overlap what is
 * already held. Each `Append` finds the longest end of the window that matches the start of the
 * new tail. It adds only the lines after that match, then drops the oldest lines until the window
 * fits `Capacity`. `Reset` empties the window.
 */
namespace DradeDor.Ceremony.Passage;

/// <summary>
/// Keeps the end of the Passage log that is growing: a (possibly overlapping)
/// tail of lines which are added once each, bounded to a set number of lines,
/// old ones going away as new ones come.
/// </summary>
/// <remarks>
/// Pure data movement (no Avalonia), so the bounds and the "do not say what is
/// already said" rule can be checked in plain unit tests.
/// </remarks>
public sealed class PassageLogAccumulator
{
    /// <summary>The most lines the log keeps by default.</summary>
    public const int DefaultCapacity = 1000;
    /// <summary>
    /// Oldest line first. Eviction always removes from the front.
    /// </summary>
    private readonly List<string> _lines = new();

    /// <summary>An empty window of the Passage that holds at most
    /// <paramref name="capacity"/> lines.</summary>
    public PassageLogAccumulator(int capacity = DefaultCapacity)
    {
        // A capacity of zero or less throws, so the window can always hold at least one line.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        Capacity = capacity;
    }

    /// <summary>The most lines kept.</summary>
    public int Capacity { get; }

    /// <summary>Keeps <paramref name="tail"/> (the last lines, already contiguous) in the window — the lines
    /// it keeps already are not said twice and the added part comes last — and
    /// evicts the oldest lines when the window is longer than its capacity.
    /// Read <see cref="Lines"/> for what the window reads now.
    /// <para>Returns the part of the tail that was not already in the window,
    /// in order, and is empty when the whole tail was already there.</para>
    /// </summary>
    public IReadOnlyList<string> Append(IReadOnlyList<string> tail)
    {
        ArgumentNullException.ThrowIfNull(tail);
        // An empty tail leaves the window untouched.
        if (tail.Count == 0)
        {return Array.Empty<string>();}

        var overlap = FindOverlap(tail);
        // For example, window [a, b, c] with tail [b, c] gives an overlap of 2, which equals the
        // tail length, so nothing is added.
        if (overlap == tail.Count)
        {return Array.Empty<string>();}

        // With window [a, b, c] and tail [b, c, d], the overlap is 2, so only d is added and
        // returned.
        var added = new string[tail.Count - overlap];
        for (var i = overlap; i < tail.Count; i++)
        {
            _lines.Add(tail[i]);
            added[i - overlap] = tail[i];
        }

        // Trimming happens after adding, so lines in `added` can already be evicted. For example,
        // capacity 3, window [a, b, c] and tail [c, d, e, f] returns [d, e, f] and leaves the
        // window as [d, e, f].
        if (_lines.Count > Capacity)
        {_lines.RemoveRange(0, _lines.Count - Capacity);}
        return added;
    }

    /// <summary>The lines the window currently holds, oldest first, trimmed to
    /// the window's capacity.</summary>
    public IReadOnlyList<string> Lines => _lines;

    /// <summary>Forgets every line of the log.</summary>
    public void Reset() => _lines.Clear();

    /// <summary>The length of the longest suffix of the window
    /// that is also a prefix of the tail (compared word for word), so the rest of the tail
    /// can be added without saying it a second time.</summary>
    private int FindOverlap(
        IReadOnlyList<string> tail)
    {
        // An overlap longer than both lists makes no sense; so the longest suffix
        // to test is whichever of the two lists is shorter.
        var maximum = Math.Min(_lines.Count, tail.Count);
        // Lengths are tried longest first so the biggest match wins. With window [x, x] and tail
        // [x, x, y], length 2 matches and only y is added. A length-1 match would have added x
        // again.
        for (var length = maximum; length > 0; length--)
        {
            var same = true;
            // Each test compares the last `length` lines of the window with the first `length`
            // lines of the tail. In the worst case that is about min(count)² string comparisons.
            for (var i = 0; i < length; i++)
            {
                if (!string.Equals(_lines[_lines.Count - length + i], tail[i],
                        StringComparison.Ordinal))
                {
                    same = false;
                    break;
                }
            }

            if (same)
            {
                return length;
            }
        }

        // Nothing lines up, so the whole tail is appended after the window.
        return 0;
    }
}
