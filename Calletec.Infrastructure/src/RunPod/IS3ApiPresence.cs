namespace Calletec.Infrastructure.RunPod;

/// <summary>Probes whether a data centre serves the S3 API.</summary>
public interface IS3ApiPresence
{
    /// <summary>
    /// Three-way verdict, in which Unanswered keeps a failed probe apart from a definite NotServed.
    /// </summary>
    Task<S3ApiHostVerdict> ProbeAsync(string dataCentre, CancellationToken cancellationToken = default);
}
