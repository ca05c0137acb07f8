namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// Sending the player's own photographs to a rented pod could not be done, and the run does not start.
/// </summary>
/// <remarks>
/// <see cref="ReferenceId"/> carries an identifier the player is able to quote, when there is one.
/// </remarks>
public sealed class PhotographsNotSentException : InvalidOperationException
{
    /// <summary>
    /// The reason given when this copy cannot send photographs to a rented card.
    /// </summary>
    public const string NoStoreSentence = "This copy of Calletec cannot yet send your photographs to a rented card.";

    /// <summary>The reason given when the send failed for another reason.</summary>
    public const string FailedSentence = "Your photographs could not be sent to the rented card.";

    /// <summary>
    /// The reason given when a rented run had to stop because no S3 key is stored on this computer.
    /// </summary>
    public const string NoS3KeySentence =
        "A rented run needs the S3 key that carries your photographs to the card and your likeness back, and none is stored on this computer.";

    /// <summary>The reason given when the exchange itself refuses the key this computer sent.</summary>
    public const string S3KeyRefusedSentence =
        "RunPod refused the S3 key this computer sent, so your photographs could not be sent to the rented card.";

    /// <summary>The reason given when this copy cannot send the likeness for a rented render.</summary>
    public const string NoStoreForRenderSentence =
        "This copy of Calletec cannot yet send your likeness to a rented card.";

    /// <summary>The reason given when the exchange of the likeness did not finish.</summary>
    public const string LikenessFailedSentence =
        "Your likeness could not be sent to the rented card.";

    /// <summary>The reason given when a rented render has no stored key.</summary>
    public const string NoS3KeyForRenderSentence =
        "A rented render needs the S3 key that carries your likeness to the card and your frames back, and none is stored on this computer.";

    /// <summary>The reason given when the key is refused, for a render.</summary>
    public const string S3KeyRefusedForRenderSentence =
        "RunPod refused the S3 key this computer sent, so your likeness could not be sent to the rented card.";

    /// <summary>The reason given when a rented render is asked to merge more than one trained file.</summary>
    public const string MergedFilesSentence =
        "A rented render can merge only your likeness. Render on this computer to merge further trained files.";

    /// <summary>The identifier the player can quote to RunPod, when there is one to quote.</summary>
    public string? ReferenceId { get; init; }

    /// <summary>The general failure, with <see cref="FailedSentence"/> as the reason.</summary>
    public PhotographsNotSentException()
        : base(FailedSentence)
    {
    }

    /// <summary>A reason that is already in the player's own words.</summary>
    public PhotographsNotSentException(string message)
        : base(message)
    {
    }

    /// <summary>A reason worth keeping behind the plain sentence that leads with it.</summary>
    public PhotographsNotSentException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>Whether the reason is the store refusal, whichever transfer produced it.</summary>
    public static bool IsNoStore(string? message) =>
        string.Equals(message?.Trim(), NoStoreSentence, StringComparison.Ordinal) ||
        string.Equals(message?.Trim(), NoStoreForRenderSentence, StringComparison.Ordinal);

    /// <summary>Whether the reason is the stored-key situation, whichever transfer produced it.</summary>
    public static bool IsAboutTheS3Key(string? message) =>
        string.Equals(message?.Trim(), NoS3KeySentence, StringComparison.Ordinal) ||
        string.Equals(message?.Trim(), S3KeyRefusedSentence, StringComparison.Ordinal) ||
        string.Equals(message?.Trim(), NoS3KeyForRenderSentence, StringComparison.Ordinal) ||
        string.Equals(message?.Trim(), S3KeyRefusedForRenderSentence, StringComparison.Ordinal);
}
