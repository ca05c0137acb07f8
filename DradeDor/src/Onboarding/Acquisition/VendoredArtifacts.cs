/*
 * The model files that ship with the backend rather than download (verify-only artifacts such as
 * the face detector): the pipeline's own path for it where one is set, else the file of that name
 * in the backend's models folder.
 */
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.Pipeline;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>Where the shipped model files are.</summary>
public sealed class VendoredArtifacts : IVendoredArtifacts
{
    private readonly Func<PipelineOptions?> _options;

    public VendoredArtifacts(Func<PipelineOptions?> options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public string? PathFor(ModelArtifactDescriptor artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        if (!artifact.VerifyOnly)
        {
            return null;
        }

        var options = _options();
        if (artifact.Id == ModelHydrator.FaceDetectorArtifactId && !string.IsNullOrWhiteSpace(options?.FaceModelPath))
        {
            return options.FaceModelPath;
        }

        var backend = string.IsNullOrWhiteSpace(options?.BackendDirectory) ? AppContext.BaseDirectory : options.BackendDirectory;
        return Path.Combine(backend, "models", artifact.FileName);
    }
}
