/*
 * Whether the picture model (the turbo render model, artifact "dit-turbo-bf16") is on this
 * machine: a snapshot saying it is here, or what is still to come and the line to wait with.
 * RenderModelArrivalProbe reads it from the file the worker renders with: the path set in
 * CALLETEC_TURBO_DIT, else the artifact's file under the data root's models folder.
 */
using Calletec.Infrastructure.Models;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Ceremony.Passage;

/// <summary>One reading of the render model's arrival.</summary>
public sealed record RenderModelArrival(bool IsHere, string? Waiting = null, long? RemainingBytes = null);

public interface IRenderModelArrival
{
    /// <summary>Reads where the render model stands now.</summary>
    RenderModelArrival Read();

    /// <summary>Raised when the render model's arrival may read differently.</summary>
    event EventHandler? Changed;
}

public sealed class RenderModelArrivalProbe : IRenderModelArrival
{
    internal const string ArtifactId = "dit-turbo-bf16";
    internal const string TurboDitEnvVar = "CALLETEC_TURBO_DIT";

    private readonly IModelRegistry? _registry;
    private readonly IDataRootStore? _dataRoot;

    public RenderModelArrivalProbe(IModelRegistry? registry = null, IDataRootStore? dataRoot = null)
    {
        _registry = registry;
        _dataRoot = dataRoot;
    }

    public event EventHandler? Changed;

    public RenderModelArrival Read()
    {
        var named = Environment.GetEnvironmentVariable(TurboDitEnvVar);
        if (!string.IsNullOrWhiteSpace(named))
        {
            return new RenderModelArrival(File.Exists(named));
        }

        ModelArtifactDescriptor? artifact = null;
        if (_registry?.TryGet(ArtifactId, out var found) == true)
        {
            artifact = found;
        }
        var root = _dataRoot?.Current?.ModelsRoot;
        if (artifact is null || string.IsNullOrWhiteSpace(root))
        {
            return new RenderModelArrival(false);
        }

        var path = Path.Combine(root, artifact.FileName);
        if (File.Exists(path))
        {
            return new RenderModelArrival(true);
        }
        return new RenderModelArrival(false, null, artifact.ExpectedLength > 0 ? artifact.ExpectedLength : null);
    }

    /// <summary>Tells the listeners to read again.</summary>
    public void Refresh() => Changed?.Invoke(this, EventArgs.Empty);
}
