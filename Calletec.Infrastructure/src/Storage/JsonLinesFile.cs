namespace Calletec.Infrastructure.Storage;

/// <summary>
/// Copies the first <paramref name="prefixLength"/> bytes of the JSON-lines file at <paramref name="path"/> to
/// <paramref name="destination"/>, returning whether the copy was made.
/// </summary>
public delegate bool JsonLinesPrefixRewriter(string path, long prefixLength, Stream destination);

/// <summary>
/// What attempting to rewrite a JSON-lines file resulted in. <see cref="Unchanged"/> is a benign no-op: nothing to
/// do, or a tail too large to carry across a rewrite. <see cref="Busy"/> means an open file lock withheld
/// exclusive access — a transient condition. A precondition refused before any data move is reported as
/// <see cref="Refused"/>. A genuine fault surfaces as <see cref="Failed"/>.
/// </summary>
public enum JsonLinesRewriteOutcome
{
    /// <summary>The file was rewritten to its new content.</summary>
    Rewritten,

    /// <summary>No change applied without error: nothing to do, or a tail too large to preserve.</summary>
    Unchanged,

    /// <summary>A transient open-file lock withheld exclusive access.</summary>
    Busy,

    /// <summary>A genuine fault — permissions, content, or a writer/source change noticed mid-copy.</summary>
    Failed,

    /// <summary>
    /// A required precondition was refused before any data move: a non-empty destination without its assumed
    /// UTF-8 preamble, or destination content that fails validation for the target
    /// schema. Distinct from <see cref="Failed"/> (a genuine runtime fault) so the caller can surface a
    /// create-only proof instead of a catch-all.
    /// </summary>
    Refused,
}
