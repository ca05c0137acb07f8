/*
 * Immutable record of a job as the control plane reports it, returned by every job call. The
 * required fields are always set, and the others stay null or false when they are not reported.
 */
namespace Calletec.Infrastructure.Cloud;

/// <summary>Job DTO from the Calletec cloud control plane.</summary>
public sealed class CalletecSecureCloudJob
{
    /// <summary>
    /// The value the client's job calls take as jobId.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>Lifecycle label, e.g. <c>reserved</c>, <c>completed</c>, <c>cancelled</c>.</summary>
    public required string State { get; init; }

    public required string Kind { get; init; }
    /// <summary>
    /// A decimal keeps credit amounts exact.
    /// </summary>
    public required decimal ReservedCredits { get; init; }
    public string? TerminalReason { get; init; }
    public string? ResultHandle { get; init; }

    /// <summary>Upload URL for the likeness image.</summary>
    public string? LikenessUploadUrl { get; init; }

    /// <summary>Upload URL for the photographs archive.</summary>
    public string? PhotographsUploadUrl { get; init; }

    /// <summary>Last reported GPU utilisation, when any.</summary>
    public double? GpuUtilPercent { get; init; }

    /// <summary>Timestamp of that sample.</summary>
    public long? ProgressAtMs { get; init; }

    /// <summary>Whether the job is awaiting delivery.</summary>
    public bool AwaitingDelivery { get; init; }

    /// <summary>Time the job is held until.</summary>
    public long? HeldUntilMs { get; init; }
}
