namespace Calletec.Infrastructure.Jobs;

public static class JobStateExtensions
{
    /// <summary>Succeeded, Failed and Cancelled are ends; Queued and Running are not.</summary>
    public static bool IsTerminal(this JobState state)
        => state is JobState.Succeeded or JobState.Failed or JobState.Cancelled;
}
