/*
 * Holds the wizard's editable draft: the photographs as an observable collection, the chosen base
 * model, and the caption and training choices. Setting a scalar goes through SetScalar, which
 * raises ScalarChanged. Changes to subject class or resolution re-judge every photograph and then
 * raise Changed. Photograph additions, removals and per-image edits raise Changed, which
 * DeferChanges can fold into one event for a whole batch. Switching the base model carries a named
 * recipe over only while the settings still match what that recipe ships. Dispose unhooks the
 * per-image subscriptions that OnImagesCollectionChanged keeps in step with the collection.
 */
namespace DradeDor.Wizard;

/// <summary>
/// A <see cref="IWizardProjectDraft"/> built fresh around the user's packaged base-model
/// profiles, holding the photographs and the choices the wizard makes about them.
/// </summary>
public sealed class WizardProjectDraft : IWizardProjectDraft, System.IDisposable
{
    /// <summary>The model families the studio ships — the catalogue every judgement about a model draws on.</summary>
    private static readonly Calletec.Core.ModelChoice.ModelFamilies Families = Calletec.Core.ModelChoice.ShippedModelChoice.Families();

    /// <summary>
    /// These initial values are what a fresh draft plans and captions with until the wizard sets
    /// them.
    /// </summary>
    private Calletec.Core.Common.SubjectClass _subjectClass = Calletec.Core.Common.SubjectClass.Person;
    private string _trigger = string.Empty;
    private string _descriptor = string.Empty;
    private Calletec.Core.Common.CaptionStyle _captionStyle = Calletec.Core.Common.CaptionStyle.Detailed;
    /// <summary>
    /// Starts as the default settings, which AdoptActiveRecipe treats as untouched and so still
    /// eligible for a recipe.
    /// </summary>
    private Calletec.Core.Training.TrainingSettings _trainingSettings = new();
    private string? _likenessId;
    private string? _photographsStep;
    private string? _chosenParts;
    private Calletec.Core.Training.IBaseModelProfile _baseModel;
    private string? _modelRecipeKey;
    private bool _disposed;

    /// <summary>The image recipes the draft resolves its model recipe from.</summary>
    public IActiveImageRecipe ImageRecipes { get; set; } = ShippedImageRecipe.Instance;

    /// <summary>
    /// Builds a draft around a single profile.
    /// </summary>
    public WizardProjectDraft(Calletec.Core.Training.IBaseModelProfile baseModel)
        : this([baseModel ?? throw new System.ArgumentNullException(nameof(baseModel))])
    {
    }

    /// <summary>
    /// The first profile becomes the starting base model, so the catalogue's order decides the
    /// wizard's default choice.
    /// </summary>
    internal WizardProjectDraft(System.Collections.Generic.IEnumerable<Calletec.Core.Training.IBaseModelProfile> baseModels)
    {
        System.ArgumentNullException.ThrowIfNull(baseModels);
        var profiles = System.Linq.Enumerable.ToArray(baseModels);
        // A model chosen for planning has to be one the dataset can be planned against, so
        // a catalogue without any fails here rather than at the first budget calculation.
        if (profiles.Length == 0)
        {
            throw new System.ArgumentException("A wizard draft needs at least one base-model profile to plan against.", nameof(baseModels));
        }
        BaseModels = profiles;
        _baseModel = profiles[0];
        Images = new System.Collections.ObjectModel.ObservableCollection<DraftImage>();
        // Subscribing here lets every later collection change rebuild the per-image subscriptions.
        Images.CollectionChanged += OnImagesCollectionChanged;
    }

    /// <summary>Every packaged profile the user can train, so the Setup step can offer them by family.</summary>
    public System.Collections.Generic.IReadOnlyList<Calletec.Core.Training.IBaseModelProfile> BaseModels { get; }

    public Calletec.Core.Training.IBaseModelProfile BaseModel
    {
        get => _baseModel;
        set
        {
            System.ArgumentNullException.ThrowIfNull(value);
            // A recipe chosen under the old model is re-chosen for the new one only while the
            // settings are still exactly the ones it ships; hand-edited settings lose its name.
            var switching = _modelRecipeKey is not null && !ReferenceEquals(_baseModel, value);
            // Evaluated before the assignment, because Applicable compares the recipe's family
            // against the current BaseModel; carry is also true when the key no longer names any
            // recipe for the old model.
            var carry = switching
                && (ImageRecipes.RecipeNamed(_modelRecipeKey!, _baseModel) is not { } forModel
                    || _trainingSettings == Calletec.Core.ModelChoice.RecipeTraining.ForPreset(_trainingSettings.Preset, Applicable(forModel), Families));
            // Nothing more happens when the value equals the current one or when no recipe key was
            // set; in both cases the recipe key is left untouched.
            if (!SetScalar(ref _baseModel, value) || !switching)
            {
                return;
            }
            if (carry)
            {
                // Re-chooses the same preset under the new model, which sets both the recipe key
                // and the settings that recipe ships for it.
                ChoosePreset(_trainingSettings.Preset);
            }
            else
            {
                // Settings that differ from the recipe's own values keep their values but lose the
                // recipe's name.
                ModelRecipeKey = null;
            }
        }
    }

    /// <summary>Restores the base model of a resumed draft without touching its recipe.</summary>
    internal void RestoreBaseModel(Calletec.Core.Training.IBaseModelProfile value)
    {
        System.ArgumentNullException.ThrowIfNull(value);
        // ScalarChanged is still raised when the value differs, but the recipe key and settings
        // are left alone.
        SetScalar(ref _baseModel, value);
    }

    /// <summary>Raised when a photograph is added or removed, or its own state changes.</summary>
    public event System.EventHandler? Changed;

    /// <summary>Raised whenever one of the draft's own scalar inputs changes, in contrast to the per-image <see cref="DraftImage.PropertyChanged"/>.</summary>
    public event System.EventHandler? ScalarChanged;

    public event System.EventHandler? PhotographsStepChanged;
    /// <summary>
    /// Like ChosenParts and LikenessId, this raises only its own event on an ordinal change and
    /// never ScalarChanged.
    /// </summary>
    public string? PhotographsStep
    {
        get => _photographsStep;
        set { if (!string.Equals(_photographsStep, value, System.StringComparison.Ordinal)) { _photographsStep = value; PhotographsStepChanged?.Invoke(this, System.EventArgs.Empty); } }
    }

    public event System.EventHandler? ChosenPartsChanged;
    public string? ChosenParts
    {
        get => _chosenParts;
        set { if (!string.Equals(_chosenParts, value, System.StringComparison.Ordinal)) { _chosenParts = value; ChosenPartsChanged?.Invoke(this, System.EventArgs.Empty); } }
    }

    public event System.EventHandler? LikenessIdChanged;
    public string? LikenessId
    {
        get => _likenessId;
        set { if (!string.Equals(_likenessId, value, System.StringComparison.Ordinal)) { _likenessId = value; LikenessIdChanged?.Invoke(this, System.EventArgs.Empty); } }
    }

    /// <summary>
    /// A plain stored value with no change event; PlanTraining takes its VRAM figure as a parameter
    /// rather than reading this property.
    /// </summary>
    public int? FreeVramMb { get; set; }

    public Calletec.Core.Common.SubjectClass SubjectClass
    {
        get => _subjectClass;
        // Each photograph's evaluation depends on the subject class, so a change re-judges all of
        // them.
        set => SetScalar(ref _subjectClass, value, Reevaluate);
    }

    /// <summary>
    /// Seeds the captioning subject without re-judging, for resuming a draft.
    /// </summary>
    internal void SeedSubjectClass(Calletec.Core.Common.SubjectClass subjectClass, string descriptor)
    {
        // Writes the fields directly, so no event is raised and no photograph is re-judged.
        _subjectClass = subjectClass;
        _descriptor = descriptor;
    }

    public string Trigger
    {
        get => _trigger;
        set => SetScalar(ref _trigger, value);
    }

    public string Descriptor
    {
        get => _descriptor;
        set => SetScalar(ref _descriptor, value);
    }

    public Calletec.Core.Common.CaptionStyle CaptionStyle
    {
        get => _captionStyle;
        set => SetScalar(ref _captionStyle, value);
    }

    public Calletec.Core.Training.TrainingSettings TrainingSettings
    {
        get => _trainingSettings;
        set
        {
            // Captured before the assignment, so the callback can compare the old resolution with
            // the new one.
            var before = _trainingSettings.Resolution;
            SetScalar(ref _trainingSettings, value, () =>
            {
                // Resolution is the one training setting the dataset's own labels
                // depend on, so changing it re-judges every photograph rather than
                // leaving the readiness figures computed from a setting that is no
                // longer in force.
                if (_trainingSettings.Resolution != before)
                {
                    // Runs after the new settings are stored and before ScalarChanged, so
                    // subscribers see the re-judged photographs first.
                    Reevaluate();
                }
            });
        }
    }

    public string? ModelRecipeKey
    {
        get => _modelRecipeKey;
        // A blank key is stored as null, and " abc " as "abc".
        set => SetScalar(ref _modelRecipeKey, string.IsNullOrWhiteSpace(value) ? null : value.Trim());
    }

    /// <summary>The validated settings the selected preset would use for this model.</summary>
    public Calletec.Core.Training.TrainingSettings SettingsForPreset(Calletec.Core.Common.TrainingPreset preset)
        => Calletec.Core.ModelChoice.RecipeTraining.ForPreset(preset, ApplicableRecipe(), Families);

    public void ChoosePreset(Calletec.Core.Common.TrainingPreset preset)
    {
        var recipe = ApplicableRecipe();
        var settings = Calletec.Core.ModelChoice.RecipeTraining.ForPreset(preset, recipe, Families);
        // A recipe applies only with exactly the values it ships — otherwise the attestation
        // would describe settings that are not the ones that run.
        ModelRecipeKey = recipe?.Key;
        TrainingSettings = settings;
    }

    public void AdoptActiveRecipe()
    {
        // Only settings nothing deviates from are worth stamping: a hand-edited set must
        // no more claim a recipe's parameters than its name.
        if (_modelRecipeKey is null
            && ApplicableRecipe() is { Shipped: false }
            && (_trainingSettings == new Calletec.Core.Training.TrainingSettings()
                || _trainingSettings == Calletec.Core.Training.TrainingSettings.ForPreset(_trainingSettings.Preset)))
        {
            ChoosePreset(_trainingSettings.Preset);
        }
    }

    /// <summary>The active recipe, but only while the choice in hand is the model it was chosen for,
    /// and only while the catalogue the user has activated describes that model truly.</summary>
    private Calletec.Core.ModelChoice.ModelRecipe? ApplicableRecipe()
        => Applicable(ImageRecipes.RecipeFor(BaseModel));

    private Calletec.Core.ModelChoice.ModelRecipe? Applicable(Calletec.Core.ModelChoice.ModelRecipe recipe)
    {
        // A shipped recipe is accepted as it stands, without the family and validation checks.
        if (recipe.Shipped)
        {
            return recipe;
        }
        // A user recipe applies only when its family is the base model's own key, that family is
        // in the catalogue and is a Krea2 family, and validation reports no problems.
        return string.Equals(recipe.Family, BaseModel.Key, System.StringComparison.Ordinal)
            && Families.TryGet(recipe.Family, out var family)
            && family is Calletec.Core.ModelChoice.Krea2ModelFamily
            && family.Validate(recipe).Count == 0
                ? recipe
                : null;
    }

    /// <summary>
    /// Every included photograph that is not missing.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DraftImage> IncludedImages
        => System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Images, i => i.Include && !i.IsMissing));

    /// <summary>
    /// Uses the same include-and-not-missing filter as IncludedImages, counted without building a
    /// list, so the two must change together.
    /// </summary>
    public int IncludedCount
    {
        get
        {
            var n = 0;
            foreach (var i in Images)
            {
                if (i.Include && !i.IsMissing) { n++; }
            }
            return n;
        }
    }

    /// <summary>
    /// Replaces the photographs in place.
    /// </summary>
    public void LoadImages(System.Collections.Generic.IEnumerable<DraftImage> images)
    {
        System.ArgumentNullException.ThrowIfNull(images);
        // Clearing and each addition both go through OnImagesCollectionChanged, which rewires the
        // subscriptions but raises no Changed for them; the single Changed comes at the end, and
        // taken-out stems are left alone.
        Images.Clear();
        foreach (var image in images)
        {
            Images.Add(image);
        }
        RaiseChanged();
    }

    /// <summary>Judges the gathered photographs against the planner's budget.</summary>
    public Calletec.Core.Evaluation.DatasetReadiness EvaluateReadiness()
        => Calletec.Core.Evaluation.DatasetReadinessEvaluator.Evaluate(
            System.Linq.Enumerable.Select(Images, i => (
                // A missing photograph is not in the dataset, so it must not be counted
                // as included.
                i.Evaluation with { Include = i.Include && !i.IsMissing },
                i.FacingOverride is not null ? i.AnalysisWithSource with { FaceDirection = i.EffectiveFacing } : i.AnalysisWithSource)));

    /// <summary>
    /// Composes the caption for one photograph from the session's own style, trigger
    /// and subject, the same way the caption writer would.
    /// </summary>
    public string ComposeCaption(DraftImage image)
    {
        System.ArgumentNullException.ThrowIfNull(image);
        // Combines the draft's trigger, descriptor and style with the photograph's own effective
        // framing and mean luminance.
        return Calletec.Core.Captions.CaptionComposer.Compose(
            Trigger, Descriptor, image.EffectiveFraming, image.Analysis.MeanLuminance, CaptionStyle);
    }

    /// <summary>
    /// Plans the training for the chosen base model, the included photographs and the
    /// draft's settings.
    /// </summary>
    public Calletec.Core.Training.TrainingPlan PlanTraining(
        int? freeVramMb, Calletec.Core.Training.TrainingGpuContext? gpuContext = null)
        => Calletec.Core.Training.TrainingPlanner.Plan(
            BaseModel, IncludedCount, TrainingSettings, freeVramMb, gpuContext: gpuContext);

    /// <summary>Detaches from every photograph, so the draft is not held alive by them.</summary>
    public void Dispose()
    {
        // A second Dispose does nothing; subscribers to Changed and ScalarChanged are not removed.
        if (_disposed)
        {
            return;
        }
        Images.CollectionChanged -= OnImagesCollectionChanged;
        foreach (var image in _tracked)
        {
            image.PropertyChanged -= OnImagePropertyChanged;
        }
        _tracked.Clear();
        _disposed = true;
    }

    /// <summary>
    /// Mirrors the images currently subscribed to, so they can be unhooked even after they have
    /// left Images.
    /// </summary>
    private readonly System.Collections.Generic.List<DraftImage> _tracked = [];
    /// <summary>
    /// Stems are compared ignoring case, so "IMG_1.jpg" and "img_1.png" share the stem that is
    /// remembered.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _takenOut =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A depth counter rather than a single flag so a scope opened inside another never
    /// lifts the outer one's hold when the inner one closes.
    /// </summary>
    private int _deferDepth;
    /// <summary>
    /// Records that at least one Changed was held back, so closing the outermost scope raises one
    /// event only when something happened.
    /// </summary>
    private bool _changedWhileDeferred;

    public System.Collections.ObjectModel.ObservableCollection<DraftImage> Images { get; }

    /// <summary>The stems of photographs taken out of the project.</summary>
    public System.Collections.Generic.IReadOnlySet<string> TakenOut => _takenOut;

    /// <summary>Adds a photograph, no longer counting its stem as taken out.</summary>
    public void AddImage(DraftImage image)
    {
        System.ArgumentNullException.ThrowIfNull(image);
        // Adding a photograph clears its stem from the taken-out set, so re-adding it undoes an
        // earlier removal.
        _takenOut.Remove(StemOf(image));
        // The collection's Add notification raises no Changed, so the call below is the only
        // announcement.
        Images.Add(image);
        RaiseChanged();
    }

    /// <summary>Remembers the stem of a photograph taken out of the project.</summary>
    public void RememberTakenOut(DraftImage image)
    {
        System.ArgumentNullException.ThrowIfNull(image);
        var stem = StemOf(image);
        // A blank stem is never remembered, so a photograph with no file name leaves the set
        // unchanged.
        if (string.IsNullOrWhiteSpace(stem))
        {
            return;
        }
        // Changed is raised only when the stem is newly remembered; the photograph itself stays in
        // Images.
        if (_takenOut.Add(stem))
        {
            RaiseChanged();
        }
    }

    /// <summary>Replaces the remembered stems, for a resumed draft.</summary>
    public void LoadTakenOut(System.Collections.Generic.IEnumerable<string> stems)
    {
        System.ArgumentNullException.ThrowIfNull(stems);
        // Raises no Changed, so a resumed draft loads without announcing it.
        _takenOut.Clear();
        foreach (var stem in stems)
        {
            if (!string.IsNullOrWhiteSpace(stem))
            {
                _takenOut.Add(stem);
            }
        }
    }

    private static string StemOf(DraftImage image)
        => System.IO.Path.GetFileNameWithoutExtension(image.Path) ?? string.Empty;

    /// <inheritdoc cref="IWizardProjectDraft.RemoveImage"/>
    public bool RemoveImage(DraftImage image)
    {
        System.ArgumentNullException.ThrowIfNull(image);
        // A photograph that is not in the collection returns false and raises no event.
        if (!Images.Remove(image))
        {
            return false;
        }
        RaiseChanged();
        return true;
    }

    /// <summary>
    /// The scope the bulk actions open. Disposing drops the hold before emitting the one
    /// event the whole run earned, so subscribers see the batch as a single change.
    /// </summary>
    public System.IDisposable DeferChanges()
    {
        // Each scope adds one level; with an outer scope at depth 1 and an inner at 2, closing the
        // inner returns to 1 without raising, and closing the outer raises the one held event.
        _deferDepth++;
        return new DeferScope(this);
    }

    /// <summary>Raises <see cref="Changed"/>, or holds it back while a deferral scope is open.</summary>
    private void RaiseChanged()
    {
        if (_deferDepth > 0)
        {
            _changedWhileDeferred = true;
            return;
        }
        Changed?.Invoke(this, System.EventArgs.Empty);
    }

    private void EndDefer()
    {
        // Changed is raised only when the last open scope closes and something was held back.
        if (--_deferDepth == 0 && _changedWhileDeferred)
        {
            _changedWhileDeferred = false;
            Changed?.Invoke(this, System.EventArgs.Empty);
        }
    }

    private sealed class DeferScope(WizardProjectDraft owner) : System.IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // The guard makes a repeated Dispose harmless, so one scope never lowers the depth
            // twice.
            if (!_disposed)
            {
                _disposed = true;
                owner.EndDefer();
            }
        }
    }

    /// <summary>
    /// Stores a scalar input and reports the change exactly once, and not at all when the
    /// value is unchanged.
    /// </summary>
    private bool SetScalar<T>(ref T field, T value, System.Action? reJudge = null)
    {
        // Uses the type's default equality, so a record such as TrainingSettings counts as
        // unchanged when its values match.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        // The re-judge runs after the new value is stored, so it reads the new value, and before
        // ScalarChanged is raised.
        reJudge?.Invoke();
        ScalarChanged?.Invoke(this, System.EventArgs.Empty);
        return true;
    }

    private void Reevaluate()
    {
        // Every photograph is re-judged, including excluded and missing ones, so their evaluations
        // stay current if they are included again.
        foreach (var image in Images)
        {
            image.Evaluation = Calletec.Core.Evaluation.ImageEvaluator.Evaluate(
                image.Analysis, _subjectClass, _trainingSettings.Resolution);
        }
        // Evaluation is not among the properties OnImagePropertyChanged watches, so re-judging
        // raises this one Changed rather than one per photograph.
        RaiseChanged();
    }

    private void OnImagesCollectionChanged(
        object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Unhooking every tracked image and then hooking the whole current collection keeps
        // exactly one subscription per photograph after any kind of change, including a reset.
        foreach (var image in _tracked)
        {
            image.PropertyChanged -= OnImagePropertyChanged;
        }
        _tracked.Clear();
        foreach (var image in Images)
        {
            image.PropertyChanged += OnImagePropertyChanged;
            _tracked.Add(image);
        }
        // Additions and removals made through the draft announce themselves; a photograph
        // replaced in place is announced here.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Replace)
        {
            // No method of the draft replaces an item, so a replacement made directly on Images
            // has to raise Changed here.
            RaiseChanged();
        }
    }

    private void OnImagePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these user-facing edits count as a change of the draft; other property
        // notifications, such as an updated evaluation, raise nothing here.
        if (e.PropertyName is nameof(DraftImage.Include)
            or nameof(DraftImage.Choice)
            or nameof(DraftImage.Caption)
            or nameof(DraftImage.FramingOverride)
            or nameof(DraftImage.FacingOverride)
            or nameof(DraftImage.IsFavourite))
        {
            RaiseChanged();
        }
    }
}
