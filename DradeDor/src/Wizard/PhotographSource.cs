using System;

namespace DradeDor.Wizard;

/// <summary>
/// What a file on disk was when a photograph was copied from it: its path, its length and
/// the time it was last written. Comparing a later <see cref="Of"/> with one of these shows
/// whether the file now holds something else.
/// </summary>
internal sealed record PhotographSource(string FullPath, long Length, long WrittenTicks)
{
    /// <summary>
    /// A hook that is called with the path before <see cref="Of"/> looks at the file.
    /// It is kept per asynchronous flow.
    /// </summary>
    internal static System.Action<string>? TestBeforeLook
    {
        get => TestBeforeLookValue.Value;
        set => TestBeforeLookValue.Value = value;
    }

    /// <summary>The file at <paramref name="path"/>, or <c>null</c> where there is none.</summary>
    public static PhotographSource? Of(string path)
    {
        TestBeforeLookValue.Value?.Invoke(path);

        // One read answers both whether the file exists and what it is.
        try
        {
            var facts = new System.IO.FileInfo(path);
            return facts.Exists ? new(path, facts.Length, facts.LastWriteTimeUtc.Ticks) : null;
        }
        // A path that cannot be read or used counts as no file.
        catch (System.IO.IOException) { return null; }
        catch (System.UnauthorizedAccessException) { return null; }
        catch (System.ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    private static readonly System.Threading.AsyncLocal<System.Action<string>?> TestBeforeLookValue = new();
}
