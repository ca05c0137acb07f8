/*
 * Immutable outcome of one download. Its optional details are zero, false or null unless set.
 */
namespace Calletec.Infrastructure.Models;

public sealed record DownloadResult(
    string Id,
    DownloadState State,
    string Path)
{
    public long BytesTransferred { get; init; }

    public bool Resumed { get; init; }

    public long? FinalLength { get; init; }

    public string? Message { get; init; }
}
