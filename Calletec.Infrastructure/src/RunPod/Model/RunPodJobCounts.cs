namespace Calletec.Infrastructure.RunPod.Model;

// Job counts per state, as reported by /health's jobs.
public sealed record RunPodJobCounts(int Completed, int Failed, int InProgress, int InQueue, int Retried);
