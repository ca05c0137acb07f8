namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>
/// The request URLs of a RunPod endpoint, one per operation: run, runsync, status, stream,
/// cancel, retry, purge-queue and health.
/// </summary>
public sealed record RunPodRequestUrls(string Run, string RunSync, string Status, string Stream,
    string Cancel, string Retry, string PurgeQueue, string Health);
