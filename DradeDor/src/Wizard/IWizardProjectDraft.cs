/*
 * The work wizard's project draft as its readers see it: the photographs, the base model, the
 * subject and caption inputs, the training settings and recipe, and the change events a view or
 * the autosaver follows. WizardProjectDraft is the one implementation.
 */
using System.Collections.ObjectModel;
using Calletec.Core.Common;
using Calletec.Core.Training;

namespace DradeDor.Wizard;

/// <summary>The draft a new likeness is built from.</summary>
public interface IWizardProjectDraft
{
    public IActiveImageRecipe ImageRecipes { get; set; }

    public IReadOnlyList<IBaseModelProfile> BaseModels { get; }

    public IBaseModelProfile BaseModel { get; set; }

    public event EventHandler? Changed;

    public event EventHandler? ScalarChanged;

    public event EventHandler? PhotographsStepChanged;

    public string? PhotographsStep { get; set; }

    public event EventHandler? ChosenPartsChanged;

    public string? ChosenParts { get; set; }

    public event EventHandler? LikenessIdChanged;

    public string? LikenessId { get; set; }

    public int? FreeVramMb { get; set; }

    public SubjectClass SubjectClass { get; set; }

    public string Trigger { get; set; }

    public string Descriptor { get; set; }

    public CaptionStyle CaptionStyle { get; set; }

    public TrainingSettings TrainingSettings { get; set; }

    public string? ModelRecipeKey { get; set; }

    public TrainingSettings SettingsForPreset(TrainingPreset preset);

    public void ChoosePreset(TrainingPreset preset);

    public void AdoptActiveRecipe();

    public IReadOnlyList<DraftImage> IncludedImages { get; }

    public int IncludedCount { get; }

    public void LoadImages(IEnumerable<DraftImage> images);

    public Calletec.Core.Evaluation.DatasetReadiness EvaluateReadiness();

    public string ComposeCaption(DraftImage image);

    public TrainingPlan PlanTraining(int? freeVramMb, TrainingGpuContext? gpuContext = null);

    public ObservableCollection<DraftImage> Images { get; }

    public IReadOnlySet<string> TakenOut { get; }

    public void AddImage(DraftImage image);

    public void RememberTakenOut(DraftImage image);

    public void LoadTakenOut(IEnumerable<string> stems);

    public bool RemoveImage(DraftImage image);

    public IDisposable DeferChanges();
}
