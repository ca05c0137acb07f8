/*
 * What the wizard asks of the base model: which of its files are in the model store of the
 * chosen data root. The probe that looks at the files stays in Calletec.Infrastructure.
 */
using Calletec.Core.Training;
using Calletec.Infrastructure.Hardware;

namespace DradeDor.Wizard;

/// <summary>Whether the base model's files are in place under the chosen data root.</summary>
public interface IBaseModelAvailability
{
    /// <summary>Each file of the base model and whether it is there; empty while no data root is chosen.</summary>
    IReadOnlyList<ModelArtifactStatus> Inspect();
}
