/*
 * Spells the allowed media-type words in one static class and defines the immutable record a host
 * writes for each produced output. The record ties each file to its media type, MIME type, size,
 * timing and originating job. Required members must be set in every object initializer, so a
 * record cannot exist without its path, both types, size, job id, job kind and creation time.
 * Duration and likeness stay optional.
 */
namespace Calletec.Core.Outputs;

/// <summary>
/// The media-type words an output may carry, so a media-type string is spelled in
/// one place. A new media type is a declaration here, never a switch in a layer below.
/// </summary>
public static class OutputMediaTypes
{
    /// <summary>Speech or other sound.</summary>
    public const string Audio = "audio";

    /// <summary>
    /// Still pictures; an image output leaves DurationSeconds unset.
    /// </summary>
    public const string Image = "image";

    /// <summary>
    /// Moving pictures; a video output sets DurationSeconds.
    /// </summary>
    public const string Video = "video";

    /// <summary>Whether a media type is one of the three this build renders.</summary>
    public static bool IsKnown(string mediaType)
    {
        // String equality here is ordinal, so "Image" or " image" is not known. A null argument
        // returns false rather than throwing.
        return mediaType == Audio || mediaType == Image || mediaType == Video;
    }
}

/// <summary>
/// One thing a job made: the record a host writes for each output it produced.
/// </summary>
public sealed record ProducedOutput
{
    /// <summary>
    /// Absolute. Relative would have meant resolving against an unspecified working
    /// directory.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>One of <see cref="Outputs.OutputMediaTypes"/>'s words.</summary>
    public required string MediaType { get; init; }

    /// <summary>
    /// The output's MIME type, picked by the renderer from the format it was asked for.
    /// </summary>
    public required string MimeType { get; init; }

    /// <summary>
    /// Set for a video or audio output and absent for an image.
    /// </summary>
    public double? DurationSeconds { get; init; }

    /// <summary>The output's size on disk.</summary>
    public required long SizeBytes { get; init; }

    /// <summary>The id of the job that produced the output.</summary>
    public required string SourceJobId { get; init; }

    /// <summary>
    /// The kind of the job that produced the output. A pipeline writes its job-kind
    /// constant into this field; this project names no kind.
    /// </summary>
    public required string SourceJobKind { get; init; }

    /// <summary>The likeness the output was made from, if any.</summary>
    public string? LikenessId { get; init; }

    /// <summary>
    /// The moment the host wrote the record. Two outputs from one render can carry
    /// equal times.
    /// </summary>
    public required DateTimeOffset CreatedAtUtc { get; init; }
}
