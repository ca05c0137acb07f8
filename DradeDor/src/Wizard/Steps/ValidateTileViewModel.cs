/*
 * One photograph on the Validate grid: the draft's record it wraps, the values the filters, sort
 * and detail panel read from it, the thumbnail decoded for it, and whether a close-up copy or a
 * repair is on offer. It follows the record's own changes until Detach.
 */
using System.ComponentModel;
using Avalonia.Media;
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Evaluation;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Wizard.Steps;

/// <summary>A photograph on the Validate grid.</summary>
public sealed partial class ValidateTileViewModel : ObservableObject
{
    public ValidateTileViewModel(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        Image = image;
        Image.PropertyChanged += OnImageChanged;
    }

    public DraftImage Image { get; }

    public string Path => Image.Path;

    public string FileName => System.IO.Path.GetFileName(Image.Path);

    public bool IsMissing => Image.IsMissing;

    public EvaluationStatus Status => Image.Status;

    public bool IsFail => Image.Status == EvaluationStatus.Fail;

    public int Score => Image.Score;

    public bool Include
    {
        get => Image.Include;
        set => Image.Include = value;
    }

    public Framing EffectiveFraming => Image.EffectiveFraming;

    public string? FaceDirection => Image.Analysis.FaceDirection;

    public string? Expression => Image.Analysis.Expression;

    public double? FaceQuality => Image.Analysis.FaceQuality;

    /// <summary>The crop the face would be framed by, when a face was measured.</summary>
    public CropAdvice? CropAdvice => IdealCropCalculator.Advise(Image.Analysis);

    /// <summary>What a close-up copy of this photograph would measure, when there is one to take.</summary>
    public CroppedCopyForecast? CopyForecast => CroppedCopyForecast.For(Image.Analysis, CropAdvice);

    /// <summary>A close-up copy tightens the frame and would still train.</summary>
    public bool OffersCropCopy => !IsMissing && CropAdvice is { Tightens: true } && CopyForecast is { WouldTrain: true };

    /// <summary>An automatic repair is on offer and no repaired copy exists yet.</summary>
    public bool IsFixable => !IsMissing && Image.PreparedPath is null && Image.Evaluation.AutoFixable.Count > 0;

    [ObservableProperty]
    private IImage? _thumbnail;

    /// <summary>Stops following the record, once the tile has left the grid.</summary>
    public void Detach() => Image.PropertyChanged -= OnImageChanged;

    private void OnImageChanged(object? sender, PropertyChangedEventArgs e) => OnPropertyChanged(string.Empty);
}

/// <summary>What a close-up copy would measure against the minimums a photograph must reach.</summary>
public sealed record CroppedCopyForecast(int ShortSide, int FaceShortSide, int ResolutionMin, int FaceSizeMin)
{
    public bool MeetsResolutionMin => ShortSide >= ResolutionMin;

    public bool MeetsFaceSizeMin => FaceShortSide >= FaceSizeMin;

    public bool WouldTrain => MeetsResolutionMin && MeetsFaceSizeMin;

    /// <summary>The copy the advised crop would make, judged at the smallest training edge.</summary>
    public static CroppedCopyForecast? For(ImageAnalysis analysis, CropAdvice? advice)
    {
        ArgumentNullException.ThrowIfNull(analysis);
        if (advice is not { } crop)
        {
            return null;
        }

        return new CroppedCopyForecast(
            (int)Math.Min(crop.Box.Width, crop.Box.Height),
            Math.Min(analysis.FaceW, analysis.FaceH),
            (int)Math.Round(Calletec.Core.Training.TrainingSettings.ResolutionMin * EvaluationThresholds.ResolutionMinShare),
            EvaluationThresholds.FaceMinPixels);
    }
}

/// <summary>The sort orders of the Validate grid.</summary>
public enum ValidateSortMode
{
    BestFirst,
    NeedsWorkFirst,
    Filename,
}

/// <summary>What a verdict tab covers.</summary>
public enum ValidateVerdictScope
{
    All,
    Ideal,
    AtLeastMinimum,
    BelowMinimum,
}

/// <summary>One filter chip: its label, the value it matches, and whether it is on.</summary>
public sealed partial class FilterChipViewModel : ObservableObject
{
    private readonly Action _changed;

    public FilterChipViewModel(string label, string value, Action changed, string? tip = null)
    {
        ArgumentNullException.ThrowIfNull(changed);
        Label = label;
        Value = value;
        Tip = tip;
        _changed = changed;
    }

    public string Label { get; }

    public string Value { get; }

    public string? Tip { get; }

    [ObservableProperty]
    private bool _isSelected;

    partial void OnIsSelectedChanged(bool value) => _changed();
}

/// <summary>The readiness of the set as the Validate page shows it.</summary>
public sealed class ReadinessSummaryViewModel
{
    public ReadinessSummaryViewModel(DatasetReadiness readiness)
    {
        ArgumentNullException.ThrowIfNull(readiness);
        Readiness = readiness;
    }

    public DatasetReadiness Readiness { get; }

    public bool ReadyToTrain => Readiness.ReadyToTrain;

    public IReadOnlyList<string> BlockingIssues => Readiness.BlockingIssues;

    public IReadOnlyList<string> Warnings => Readiness.Warnings;

    public int AcceptedCount => Readiness.AcceptedCount;

    public int OverallScore => Readiness.OverallScore;
}

/// <summary>A training preset card: the preset, its words, and whether the pass opens it.</summary>
public sealed partial class PresetCardViewModel : ObservableObject
{
    public PresetCardViewModel(Calletec.Core.Common.TrainingPreset preset, string title, string description, string detail)
    {
        Preset = preset;
        Title = title;
        Description = description;
        Detail = detail;
    }

    public Calletec.Core.Common.TrainingPreset Preset { get; }

    public string Title { get; }

    public string Description { get; }

    public string Detail { get; }

    [ObservableProperty]
    private DradeDor.Navigation.Availability _availability = DradeDor.Navigation.Availability.Available;

    /// <summary>How long a training on this preset takes, in words; restated with each plan.</summary>
    [ObservableProperty]
    private string? _time;
}
