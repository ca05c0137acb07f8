/*
 * Holds the settings the model-choice code reads: where its state and recipes live, which
 * catalogue folder to fetch, and a callback that reports video memory.
 */
using Calletec.Core.ModelChoice;

namespace Calletec.Infrastructure.ModelChoice;

public sealed class ModelChoiceOptions
{
    /// <summary>
    /// Where the application keeps its own data.
    /// </summary>
    public string StateDirectory { get; set; } = string.Empty;

    /// <summary>
    /// The recipe folder beside the binary, against which an artifact's local
    /// path is resolved (e.g. <c>voice/whisper-large-v3-turbo/model.safetensors</c>).
    /// </summary>
    public string RecipesRoot { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the published folder. Any replacement must be an HTTPS address whose path ends
    /// in '/', or HttpModelCatalogueSource's constructor throws.
    /// </summary>
    public Uri CatalogueAddress { get; set; } = DefaultCatalogueAddress;

    /// <summary>
    /// How much memory the video card offered, for ranking. Null when
    /// unknown.
    /// </summary>
    public Func<int?> GpuVramMb { get; set; } = () => null;

    /// <summary>
    /// Where the signed catalogue is published.
    /// </summary>
    public static Uri DefaultCatalogueAddress { get; } =
        new("https://downloads.example/models/");
}
