namespace Calletec.Infrastructure.RunPod;

using Calletec.Core.Cloud;

/// <summary>Where a rented run's files are kept, as the user last chose it; null when never chosen.</summary>
public interface ICloudStorageChoiceStore
{
    CloudStorageChoice? Choice { get; set; }

    /// <summary>Stores the choice; false when it could not be written, leaving the old one.</summary>
    bool TrySetChoice(CloudStorageChoice? value);
}
