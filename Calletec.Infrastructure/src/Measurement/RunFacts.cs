/*
 * Four sealed positional records carry one run's measurements as plain values. Each redeclares its
 * positional properties with init accessors set from the constructor parameters, so the compiler
 * uses these instead of generating its own. Construction, deconstruction, value equality and
 * with-expressions still work as for any record. Nothing here computes or validates a value.
 */
namespace Calletec.Infrastructure.Measurement;

/// <summary>Execution timings for a run: queue delay, execution time and the observed worker timestamps.</summary>
public sealed record RentedRunTimings(long? DelayMs, long? ExecutionMs,
    DateTimeOffset? WorkerStartedUtc, DateTimeOffset? RunningSeenUtc, DateTimeOffset? EndedUtc)
{
    /// <summary>
    /// Every timing is nullable, so a run can be recorded with any of these values absent.
    /// </summary>
    public long? DelayMs { get; init; } = DelayMs;
    public long? ExecutionMs { get; init; } = ExecutionMs;
    public DateTimeOffset? WorkerStartedUtc { get; init; } = WorkerStartedUtc;
    public DateTimeOffset? RunningSeenUtc { get; init; } = RunningSeenUtc;
    public DateTimeOffset? EndedUtc { get; init; } = EndedUtc;
}

/// <summary>Observed model fetch: byte and file counts, timing and transfer method.</summary>
public sealed record RentedRunModelFetch(
    long Bytes,
    int FilesTotal,
    int FilesTimed,
    long BytesTimed,
    double? Seconds,
    double? BytesPerSecond,
    DateTimeOffset? StartedUtc,
    string Method)
{
    public long Bytes { get; init; } = Bytes;
    public int FilesTotal { get; init; } = FilesTotal;
    public int FilesTimed { get; init; } = FilesTimed;
    public long BytesTimed { get; init; } = BytesTimed;
    public double? Seconds { get; init; } = Seconds;
    /// <summary>
    /// Stored as given, not derived from BytesTimed and Seconds; nothing here checks that 200 bytes
    /// over 2 seconds arrives as 100.
    /// </summary>
    public double? BytesPerSecond { get; init; } = BytesPerSecond;
    public DateTimeOffset? StartedUtc { get; init; } = StartedUtc;
    public string Method { get; init; } = Method;
}

/// <summary>Time to the first step of a run, measured from submit and from worker start.</summary>
public sealed record RentedRunFirstStep(
    double? FromSubmitSeconds,
    double? FromWorkerStartSeconds,
    double? AtLeastFromWorkerStartSeconds,
    string Method)
{
    public double? FromSubmitSeconds { get; init; } = FromSubmitSeconds;
    public double? FromWorkerStartSeconds { get; init; } = FromWorkerStartSeconds;
    /// <summary>
    /// Kept beside FromWorkerStartSeconds as a separate value; neither is computed from the other
    /// here.
    /// </summary>
    public double? AtLeastFromWorkerStartSeconds { get; init; } = AtLeastFromWorkerStartSeconds;
    public string Method { get; init; } = Method;
}

/// <summary>Cache lifetimes for latents and the text encoder.</summary>
public sealed record RentedRunCaches(double? LatentsSeconds, double? TextEncoderSeconds)
{
    /// <summary>
    /// Neither lifetime has a default, so callers must pass both, even when one is null.
    /// </summary>
    public double? LatentsSeconds { get; init; } = LatentsSeconds;
    public double? TextEncoderSeconds { get; init; } = TextEncoderSeconds;
}
