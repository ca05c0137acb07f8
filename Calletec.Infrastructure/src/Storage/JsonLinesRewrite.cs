namespace Calletec.Infrastructure.Storage;

/// <summary>
/// What one rewrite of a store did: which path it took, and how much of the file it took back.
/// </summary>
/// <param name="Outcome">The path the rewrite took, from <see cref="JsonLinesRewriteOutcome"/>.</param>
/// <param name="BytesBefore">The store's length before the pass.</param>
/// <param name="BytesAfter">The length the store is at once the pass has finished.</param>
/// <param name="AppendsHeldFor">How long other appenders waited while the pass ran.</param>
public readonly record struct JsonLinesRewrite(
    JsonLinesRewriteOutcome Outcome,
    long BytesBefore,
    long BytesAfter,
    TimeSpan AppendsHeldFor)
{
    /// <summary>A pass that changed nothing at all.</summary>
    /// <remarks>
    /// Both lengths are the same and nothing was held, so the result only says which path was taken.
    /// </remarks>
    /// <param name="outcome">The path the result is named for.</param>
    /// <param name="length">The store's length, reported as both lengths.</param>
    public static JsonLinesRewrite Untouched(JsonLinesRewriteOutcome outcome, long length)
        => new(outcome, length, length, TimeSpan.Zero);
}
