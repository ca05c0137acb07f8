namespace Calletec.Infrastructure.RunPod;

using Calletec.Core.Cloud;

/// <summary>Where a new run's work executes, as the user last chose it; null when never chosen.</summary>
public interface IRemoteExecutionChoiceStore
{
    RemoteExecutionChoice? Choice { get; set; }

    /// <summary>Stores the choice; false when it could not be written, leaving the old one.</summary>
    bool TrySetChoice(RemoteExecutionChoice? value);
}
