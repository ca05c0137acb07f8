/*
 * Turns the draft into the project document the trainer reads (project.calletec.json): the
 * likeness's id and name, its trigger and subject, the base model and recipe, every photograph
 * with its evaluation (Include marks the ones that train; a photograph the trainer can't read as
 * staged is named by its readable copy, a repaired one by its repaired copy), the folders the
 * training works in and writes to, and the training config.
 */
using Calletec.Core.Project;

namespace DradeDor.Wizard;

/// <summary>The project document of a draft.</summary>
public static class WizardProjectDocument
{
    /// <summary>The project folder's name: the likeness's name made safe for a folder, then its id.</summary>
    public static string FolderFor(string name, string id)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string([.. name.Trim().Select(c => invalid.Contains(c) ? '_' : c)]).Trim('.', ' ');
        return (safe.Length == 0 ? "likeness" : safe) + "-" + id;
    }

    public static LikenessProject Compose(
        IWizardProjectDraft draft,
        string name,
        string projectDir,
        DateTimeOffset now,
        string id,
        IReadOnlyDictionary<string, string>? trainableCopies)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);

        var images = draft.Images
            .Select(image => image.Evaluation with
            {
                Path = trainableCopies is not null && trainableCopies.TryGetValue(image.Analysis.Path, out var copy)
                    ? copy
                    : image.PreparedPath ?? image.Path,
                Include = image.WillTrain,
            })
            .ToList();

        return new LikenessProject
        {
            Id = id,
            Name = name,
            Trigger = draft.Trigger,
            SubjectDescriptor = draft.Descriptor,
            SubjectClass = draft.SubjectClass,
            BaseModelKey = draft.BaseModel.Key,
            ModelRecipeKey = draft.ModelRecipeKey,
            SourceFolder = draft.Images.Select(image => Path.GetDirectoryName(image.Path)).FirstOrDefault(),
            WorkDir = Path.Combine(projectDir, ProjectNaming.WorkSubDir),
            OutputDir = Path.Combine(projectDir, ProjectNaming.OutputSubDir),
            Images = images,
            Training = draft.TrainingSettings.ToConfig(),
            SavedUtc = now,
        };
    }
}
