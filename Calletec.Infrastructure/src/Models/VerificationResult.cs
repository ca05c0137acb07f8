/*
 * Immutable outcome of checking one model file against its expected length and SHA-256 hash. Its
 * optional fields stay null or false unless set.
 */
namespace Calletec.Infrastructure.Models;

public sealed record VerificationResult(
    string Id,
    string FileName,
    string Path,
    VerificationState State)
{
    public bool Exists { get; init; }

    public long? ActualLength { get; init; }

    public long? ExpectedLength { get; init; }

    public string? ActualSha256 { get; init; }

    public string? ExpectedSha256 { get; init; }

    public bool Required { get; init; }

    public string? Message { get; init; }

    /// <summary>
    /// Only the Valid state counts as valid.
    /// </summary>
    public bool IsValid => State is VerificationState.Valid;
}
