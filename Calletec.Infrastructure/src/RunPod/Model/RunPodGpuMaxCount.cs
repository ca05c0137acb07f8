namespace Calletec.Infrastructure.RunPod.Model;

/// <summary>The most cards of a GPU type one worker or pod may hold.</summary>
/// <param name="Serverless">Per serverless worker.</param>
/// <param name="Pod">Per pod; null when not reported.</param>
public sealed record RunPodGpuMaxCount(
    int Serverless,
    int? Pod = null);
