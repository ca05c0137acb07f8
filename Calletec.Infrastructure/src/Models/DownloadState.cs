namespace Calletec.Infrastructure.Models;

/// <summary>What one model download turned out to be.</summary>
public enum DownloadState
{
    /// <summary>Fetched whole, or resumed and completed.</summary>
    Downloaded,

    /// <summary>A whole copy was already on disk, and was checked rather than fetched.</summary>
    AlreadyPresent,

    /// <summary>No download link is recorded for the artifact.</summary>
    Skipped,

    /// <summary>
    /// The person paused. The partial copy remains, resumable the next time a download
    /// runs.
    ///
    /// A returned state, never a thrown exception: a pause is the person's own act and is
    /// not a failure, and the caller that needs to park a whole job needs to be able to tell
    /// the two apart without parsing a message.
    /// </summary>
    Paused
}
