/*
 * Verdicts on a LoRA's architecture and training, and on a render's base model and provenance. The
 * zero value of each is Unknown, Unproven or Inherited.
 */
namespace Calletec.Core.Rendering.Provenance;

public enum LoraArchitectureVerdict
{
    Unknown,
    Krea2,
    Foreign,
}

public enum LoraTrainingVerdict
{
    Unknown,
    Trained,
    BarelyTrained,
}

public enum RenderBaseModel
{
    Unknown,
    Turbo,
    Raw,
}

public enum RenderDefaultProvenance
{
    Inherited,
    Measured,
}

public enum RenderProvenanceVerdict
{
    Unproven,
    Krea2,
    Foreign,
}
