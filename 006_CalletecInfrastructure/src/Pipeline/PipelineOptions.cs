namespace Calletec.Infrastructure.Pipeline;

/// <summary>
/// Where the dataset pipeline and its runtime find their files, resolved once where they are read
/// and never re-read per job.
/// </summary>
public sealed class PipelineOptions
{
    /// <summary>Where the modules and runs folders live, when not located beside the entry script.</summary>
    public string BackendDirectory { get; init; } = string.Empty;

    /// <summary>The face detector file.</summary>
    public string? FaceModelPath { get; init; }

    /// <summary>The face embedder the recognition runs score against.</summary>
    public string? FaceEmbedderModelPath { get; init; }

    /// <summary>The age estimator.</summary>
    public string? AgeModelPath { get; init; }

    /// <summary>The OCR models.</summary>
    public string? TextModelPath { get; init; }

    /// <summary>The person-mask model the person run outlines.</summary>
    public string? PersonModelPath { get; init; }

    /// <summary>The inpaint pack the editor builds on.</summary>
    public string? InpaintModelPath { get; init; }
}
