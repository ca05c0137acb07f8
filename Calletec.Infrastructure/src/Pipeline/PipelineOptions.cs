namespace Calletec.Infrastructure.Pipeline;

/// <summary>
/// Where the dataset pipeline and its runtime find their files, resolved once where they are read
/// and never re-read per job.
/// </summary>
public sealed class PipelineOptions
{
    /// <summary>Where the modules and runs folders live, when not located beside the entry script.</summary>
    public string BackendDirectory { get; set; } = string.Empty;

    /// <summary>The face detector file.</summary>
    public string? FaceModelPath { get; set; }

    /// <summary>The face embedder the recognition runs score against.</summary>
    public string? FaceEmbedderModelPath { get; set; }

    /// <summary>The age estimator.</summary>
    public string? AgeModelPath { get; set; }

    /// <summary>The OCR models.</summary>
    public string? TextModelPath { get; set; }

    /// <summary>The person-mask model the person run outlines.</summary>
    public string? PersonModelPath { get; set; }

    /// <summary>The inpaint pack the editor builds on.</summary>
    public string? InpaintModelPath { get; set; }
}
