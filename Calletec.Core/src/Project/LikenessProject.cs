/*
 * The likeness project document (project.calletec.json): who the likeness is, the base model and
 * recipe it trains on, its photographs with their evaluations, the folders it works in and the
 * backend training config. FromJson reads it, ToJson writes it, and PlanSave gives the text and
 * the path an atomic write puts in place.
 */
using Calletec.Core.Evaluation;
using Calletec.Core.Training;

namespace Calletec.Core.Project;

/// <summary>A file write to be put in place atomically: the final path and the whole text.</summary>
public sealed record AtomicWriteOperation(string FinalPath, string Contents);

/// <summary>The likeness project document.</summary>
public sealed record LikenessProject
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string? Id { get; set; }

    public string? Name { get; set; }

    public string? Trigger { get; set; }

    public string? SubjectDescriptor { get; set; }

    public SubjectClass SubjectClass { get; set; }

    /// <summary>The base model the likeness trains on; null in a document from before the choice was recorded.</summary>
    public string? BaseModelKey { get; set; }

    /// <summary>The model recipe the likeness trained with; null means the shipped recipe.</summary>
    public string? ModelRecipeKey { get; set; }

    /// <summary>The folder the photographs were chosen from.</summary>
    public string? SourceFolder { get; set; }

    /// <summary>The project's working folder.</summary>
    public string? WorkDir { get; set; }

    /// <summary>Where trained versions are written.</summary>
    public string? OutputDir { get; set; }

    /// <summary>The photographs and their evaluations; Include marks those trained on.</summary>
    public IReadOnlyList<ImageEvaluation> Images { get; set; } = [];

    /// <summary>The content hashes of photographs the owner confirmed show an adult (AgeScreenGate.FormatConfirmed).</summary>
    public string? AgeConfirmedPhotographs { get; set; }

    public TrainingConfig Training { get; set; } = TrainingConfig.ForPreset(TrainingPreset.Balanced);

    public DateTimeOffset? SavedUtc { get; set; }

    /// <summary>Reads a project document.</summary>
    /// <exception cref="JsonException">The text is not a project document.</exception>
    public static LikenessProject FromJson(string json)
        => JsonSerializer.Deserialize<LikenessProject>(json, Json)
           ?? throw new JsonException("The project document is empty.");

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>The write that saves this document at a path, stamped with the time.</summary>
    public AtomicWriteOperation PlanSave(string path, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(path);
        return new AtomicWriteOperation(path, (this with { SavedUtc = now }).ToJson());
    }
}
