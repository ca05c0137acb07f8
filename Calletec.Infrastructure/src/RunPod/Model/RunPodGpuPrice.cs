namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>A GPU type's hourly price per compute kind, in USD; null where not offered.</summary>
/// <param name="Flex">Serverless flex workers, billed while they run.</param>
/// <param name="Active">Serverless active (always-on) workers.</param>
/// <param name="Secure">A secure-cloud pod.</param>
/// <param name="Community">A community-cloud pod.</param>
public sealed record RunPodGpuPrice(
    decimal? Flex,
    decimal? Active,
    decimal? Secure = null,
    decimal? Community = null);
