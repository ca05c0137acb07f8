/*
 * Holds one photograph's scored record and the student's choices about it, and raises change
 * notifications for every value derived from them. Path, thumbnail, status, score and the default
 * framing read through the replaceable evaluation, while the default facing comes from the
 * detection result, and a set override wins over either. CanTrain and WillTrain combine the
 * missing flag, the status and the include choice, and each of those inputs notifies them when it
 * changes. A video frame source and a prepared copy path decide which analysis is handed on and
 * whether a copy still has to be made.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Calletec.Core.Common;
using Calletec.Core.Analysis;
using Calletec.Core.Evaluation;
using Calletec.Core.Training;

namespace DradeDor.Wizard;

/// <summary>
/// The student's decision about one scored photograph, held by the wizard before the profile is written.
/// Observable -- the Choose page updates its badges, counts and export button without reloading anything.
/// </summary>
public sealed partial class DraftImage : ObservableObject
{
    public DraftImage(ImageAnalysis analysis, ImageEvaluation evaluation)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        ArgumentNullException.ThrowIfNull(evaluation);
        Analysis = analysis;
        _evaluation = evaluation;
        // Include starts from the evaluator's recommendation. Replacing the evaluation later never
        // resets it, so the student's choice stands.
        _include = evaluation.Include;
    }

    /// <summary>The detection result.</summary>
    public ImageAnalysis Analysis { get; }

    private ImageEvaluation _evaluation;

    /// <summary>
    /// The evaluation. Setting it re-announces every property that reads through it, so a tile never shows the old
    /// path, score or recommendation.
    /// </summary>
    public ImageEvaluation Evaluation
    {
        get => _evaluation;
        internal set
        {
            // SetProperty returns false for an equal value, and then no dependent property is
            // re-announced.
            if (!SetProperty(ref _evaluation, value))
            {
                return;
            }

            OnPropertyChanged(nameof(Path));
            OnPropertyChanged(nameof(ThumbPath));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(Score));
            // EffectiveFacing is not re-announced here because it reads Analysis and the facing
            // override, not the evaluation.
            OnPropertyChanged(nameof(EffectiveFraming));
            OnPropertyChanged(nameof(CanTrain));
            OnPropertyChanged(nameof(WillTrain));
        }
    }

    public string Path => Evaluation.Path;

    public string ThumbPath => Evaluation.ThumbPath;

    public EvaluationStatus Status => Evaluation.Status;

    /// <summary>
    /// Score is the evaluation's IdealScore, so it changes only when the evaluation is replaced.
    /// </summary>
    public int Score => Evaluation.IdealScore;

    /// <summary>Framing the student picked; null keeps the evaluator's own recommendation.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveFraming))]
    private Framing? _framingOverride;

    /// <summary>The framing that will be trained: override, else the evaluator's recommendation.</summary>
    public Framing EffectiveFraming => FramingOverride ?? Evaluation.FramingClass;

    /// <summary>Facing direction the student picked; null keeps the one the detector derived.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveFacing))]
    private string? _facingOverride;

    /// <summary>What the trainer will treat as facing: override, else detection.</summary>
    public string EffectiveFacing => FacingOverride ?? Analysis.FaceDirection;

    [ObservableProperty] private OwnerChoice _choice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WillTrain))]
    private bool _include;

    /// <summary>
    /// Favourite and Caption stand on their own; no derived property reads them.
    /// </summary>
    [ObservableProperty] private bool _isFavourite;

    /// <summary>The caption trained with this photograph.</summary>
    [ObservableProperty] private string _caption = string.Empty;

    /// <summary>
    /// The video and frame this record was taken from; null for a photograph that was a file on disk.
    /// </summary>
    public VideoFrameSource FrameSource { get; internal set; }

    /// <summary>
    /// <see cref="Analysis"/> with its source video, position and frame taken from <see cref="FrameSource"/>, or
    /// <see cref="Analysis"/> itself when there is none.
    /// </summary>
    internal ImageAnalysis AnalysisWithSource
    {
        get
        {
            var source = FrameSource;
            // VideoId is preferred over Video when it is set. With no frame source the detection
            // result is returned unchanged, not copied.
            return source is null
                ? Analysis
                : Analysis with { SourceVideo = source.VideoId ?? source.Video, SourceAtMilliseconds = source.AtMilliseconds, SourceFrame = source.Frame };
        }
    }

    /// <summary>Path of the copy prepared for training; null when there is none yet.</summary>
    public string PreparedPath { get; init; }


    /// <summary>
    /// True when there is no prepared copy and the trainer cannot read the original as it is staged.
    /// </summary>
    public bool NeedsTrainableCopy => PreparedPath is null && !TrainerPhotographFormats.ReadsAsStaged(Analysis.Path, Analysis.Format);

    /// <summary>True until a prepared copy exists.</summary>
    public bool NeedsHandOutCopy => PreparedPath is null;

    /// <summary>
    /// A missing file or a None status rules the photograph out. Changes to both IsMissing and
    /// Evaluation re-announce this value and WillTrain.
    /// </summary>
    public bool CanTrain => !IsMissing && Status != EvaluationStatus.Fail;

    /// <summary>True when the student included this photograph and it can train.</summary>
    public bool WillTrain => Include && CanTrain;

    /// <summary>The file on disk went away; a missing photograph cannot train.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTrain), nameof(WillTrain))]
    private bool _isMissing;
}
