/*
 * The work wizard's service seams whose implementations live beside them: the dataset repair and
 * re-examination (DatasetFixService), the dataset preparation passes (DatasetPreparer) and the
 * project document writer (FileProjectDocumentStore).
 */
using Calletec.Core.Common;
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Wizard;

/// <summary>Repairs and re-examines photographs through the worker.</summary>
public interface IDatasetFixService
{
    /// <summary>Where repaired copies are written; null while no data root is chosen.</summary>
    public string? RepairRoot { get; }

    public Task<IReadOnlyList<FixedImage>> FixAsync(
        SubjectClass subject,
        int trainingResolution,
        IReadOnlyList<DraftImage> images,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken);

    public Task<IReadOnlyList<FixedImage>> ReexamineAsync(
        SubjectClass subject,
        int trainingResolution,
        IReadOnlyList<DraftImage> images,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken);
}

/// <summary>Runs the preparation passes (repair, close-up crop) over a draft.</summary>
public interface IDatasetPreparer
{
    public Task<PreparationOutcome> PrepareAsync(
        IWizardProjectDraft draft,
        PreparationPermissions permissions,
        PreparationScope scope,
        IProgress<PreparationStep> progress,
        CancellationToken cancellationToken);
}

/// <summary>Writes a draft as a project document under the projects root.</summary>
public interface IProjectDocumentStore
{
    public string Save(IWizardProjectDraft draft, string likenessName);

    public Task<string> SaveAsync(IWizardProjectDraft draft, string likenessName, CancellationToken cancellationToken);
}
