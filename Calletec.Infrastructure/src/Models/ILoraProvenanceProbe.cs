namespace Calletec.Infrastructure.Models;

using Calletec.Core.Rendering.Provenance;

/// <summary>
/// Reads the provenance a trained .safetensors file carries about itself.
/// </summary>
public interface ILoraProvenanceProbe
{
    /// <summary>The metadata the file holds, or <see cref="LoraMetadata.Absent"/> when none is readable.</summary>
    LoraMetadata Read(string checkpointPath);
}
