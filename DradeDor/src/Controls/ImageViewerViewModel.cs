/*
 * Drives a full-window photograph viewer. It holds the current item's facts, the zoom state and
 * the user's train, set-aside or take-out choice, and it raises change notices for a view to bind
 * to. A single path is shown alone. A set lets Previous and Next step an index through it. Each
 * step bumps a read counter, copies the item's facts in through Take, and refreshes every derived
 * property and command through Announce. OpenAsync then reads the image away from the UI thread
 * and posts it back only if the counter still matches. Choices go through ChooseTo to the set, and
 * the item is re-taken afterwards. Dispose commits the set once and cancels any read in flight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using DradeDor.Navigation;

namespace DradeDor.Controls;

public sealed partial class ImageViewerViewModel : ObservableObject, IDisposable
{
    public const string OpeningNote = "Opening at full size.";
    public const string UnreadableNote = "This image could not be opened. The file may have moved, or this computer may have no reader for its format.";
    public const string FitLabel = "Fit";
    public const string MissingNote = "Not on this computer.";
    public const string MapName = "Where you are in the photograph";
    /// <summary>
    /// Magnification is a percentage, where 100 means one image pixel per screen pixel. Setting it
    /// always clamps it to this range.
    /// </summary>
    public const double LeastMagnification = 100d;
    /// <summary>
    /// FitStop sits below the magnified range, so a slider can show Fit at its left end.
    /// MagnifierValue reports this value whenever the view is fitted.
    /// </summary>
    public const double FitStop = 90d;
    public const double MostMagnification = 400d;
    public const double MagnificationStep = 10d;
    public const string MagnificationName = "Magnification";
    public const string TitleNote = "Press to correct the kind of shot or the facing.";
    public const string ChecksHeading = "The checks";
    public const string LeaveOutLabel = "Set aside";
    public const string TrainOnLabel = "Train on this";
    public const string TrainOnNote = "It goes into the next run.";
    public const string SetAsideNote = "It stays in the set, out of the run.";
    public const string CannotTrainNote = "Calletec will not train on this photograph.";
    public const string NotHereNote = "Its file is not on this computer.";
    public const string RemoveLabel = "Take out of set";
    public const string FavouriteLabel = "Favourite";
    public const string UnfavouriteLabel = "Remove favourite";
    public const string FavouriteNote = "Your mark. It carries no weight in what Calletec chooses.";
    public const string RemovingNote = "It leaves when you remove the marked on Review. Until then, one press here takes it back.";
    public const string CorrectHeading = "What this photograph is";
    public const string ApplyCorrectionLabel = "Apply";
    public const string MarkedChip = "Marked";
    /// <summary>
    /// Step used by ZoomIn and ZoomOut. For example, 100 becomes 150, then 200, and so on up to the
    /// 400 clamp.
    /// </summary>
    public const double ZoomStep = 50d;
    /// <summary>
    /// Margin added to the photograph's own size when capping the fitted frame in a gallery.
    /// </summary>
    private const double FitPadding = 16d;

    /// <summary>
    /// Tip cards come in two wordings. FittedMaxWidth's siblings such as MapTipCard pick the
    /// "Pictures" cards when the set is a gallery, and these cards otherwise.
    /// </summary>
    public static readonly PhotographTipCard MapTip = new("Where you are",
        [new PhotographLine("Drag the photograph, or press here, to move the view. The arrow keys move it too.", PhotographTone.Plain)]);
    public static readonly PhotographTipCard MagnifierTip = new("Magnifier",
        [new PhotographLine("The left end is Fit, the whole photograph. Then 100% to 400%, where 100% is one photograph pixel per screen pixel.", PhotographTone.Plain)]);
    public static readonly PhotographTipCard CloseTip = new("Close",
        [new PhotographLine("Back to Review. Your choices land as it closes.", PhotographTone.Plain)]);
    public static readonly PhotographTipCard PicturesMapTip = new("Where you are",
        [new PhotographLine("Drag the picture, or press here, to move the view. The arrow keys move it too.", PhotographTone.Plain)]);
    public static readonly PhotographTipCard PicturesMagnifierTip = new("Magnifier",
        [new PhotographLine("The left end is Fit, the whole picture. Then 100% to 400%, where 100% is one picture pixel per screen pixel.", PhotographTone.Plain)]);
    public static readonly PhotographTipCard PicturesCloseTip = new("Close",
        [new PhotographLine("Back to Pictures. Esc also closes.", PhotographTone.Plain)]);

    private readonly IOriginalImageLoader _images;
    private readonly IUiDispatcher _dispatcher;
    private readonly Action _close;
    /// <summary>
    /// The set being stepped through, or null when a single path is shown.
    /// </summary>
    private readonly IImageViewerSet? _walk;
    /// <summary>
    /// The same object as _walk when it also implements IImageViewerGallery. Its presence turns off
    /// choosing and favourites and switches the wording to pictures.
    /// </summary>
    private readonly IImageViewerGallery? _gallery;
    /// <summary>
    /// Cancelled in Dispose so that a pending read stops.
    /// </summary>
    private readonly CancellationTokenSource _abandoned = new();
    /// <summary>
    /// The token is copied at construction because reading Token from a source that has already
    /// been disposed throws, and OpenAsync may still run after Dispose.
    /// </summary>
    private readonly CancellationToken _abandonedToken;
    /// <summary>
    /// The three options are built once. RefreshChoices updates them in place, and ChosenOption
    /// hands back these same instances.
    /// </summary>
    private readonly PhotographChoiceOption _train = new(PhotographChoice.Train, TrainOnLabel);
    private readonly PhotographChoiceOption _setAside = new(PhotographChoice.SetAside, LeaveOutLabel);
    private readonly PhotographChoiceOption _takeOut = new(PhotographChoice.TakeOut, RemoveLabel);
    /// <summary>
    /// Read generation. MoveTo bumps it, and a finished read whose generation no longer matches is
    /// dropped.
    /// </summary>
    private int _reading;
    private int _index;
    /// <summary>
    /// True only while ShowFit resets Magnification, so that the setter does not switch Zoom to
    /// Magnified.
    /// </summary>
    private bool _returningToFit;
    private bool _disposed;
    private bool _canFavourite;
    /// <summary>
    /// Pixel size reported by the set. It is null unless both sides are positive, and DrawnFaces
    /// compares it with the decoded image's shape.
    /// </summary>
    private Size? _pixelSize;
    /// <summary>
    /// Guards the set's Commit so it runs at most once.
    /// </summary>
    private bool _committed;
    private double _magnification = LeastMagnification;

    /// <summary>
    /// Fit or Magnified. Every derived zoom flag and the Fit command's availability depend on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFitted))]
    [NotifyPropertyChangedFor(nameof(IsZoomed))]
    [NotifyPropertyChangedFor(nameof(CanFit))]
    [NotifyPropertyChangedFor(nameof(MagnificationLabel))]
    [NotifyPropertyChangedFor(nameof(ShowsRealPixels))]
    [NotifyPropertyChangedFor(nameof(ShowsRuler))]
    [NotifyPropertyChangedFor(nameof(ShowsMap))]
    [NotifyPropertyChangedFor(nameof(MagnifierValue))]
    [NotifyCanExecuteChangedFor(nameof(ShowFitCommand))]
    private ImageViewerZoom _zoom;

    /// <summary>
    /// The decoded image. It is null before the first read lands, while a new item is opening, and
    /// after a failed read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomedWidth))]
    [NotifyPropertyChangedFor(nameof(ZoomedHeight))]
    [NotifyPropertyChangedFor(nameof(PhotographShape))]
    [NotifyPropertyChangedFor(nameof(Picture))]
    [NotifyPropertyChangedFor(nameof(DrawnFaces))]
    [NotifyPropertyChangedFor(nameof(ShowsFaceChip))]
    [NotifyPropertyChangedFor(nameof(ShowsNoPicture))]
    [NotifyPropertyChangedFor(nameof(ShowsMap))]
    [NotifyPropertyChangedFor(nameof(FittedMaxWidth))]
    [NotifyPropertyChangedFor(nameof(FittedMaxHeight))]
    private IImage? _image;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsRuler))]
    private bool _isRuling;

    /// <summary>
    /// Starts as OpeningNote and is cleared when a read lands. While it is set, ShowsNoPicture
    /// stays false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsNoPicture))]
    private string? _note = OpeningNote;

    /// <summary>
    /// Non-null when the last read produced no image. It also disables magnifying.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsNoPicture))]
    [NotifyPropertyChangedFor(nameof(ShowsTrouble))]
    [NotifyPropertyChangedFor(nameof(CanMagnify))]
    private string? _trouble;

    /// <summary>
    /// Refusal text returned by the set's Choose. TipFor adds it to the Train option's tip.
    /// </summary>
    [ObservableProperty]
    private string? _choiceRefusal;

    [ObservableProperty]
    private bool _isCorrecting;

    /// <summary>
    /// Working selection for the correction panel. ApplyCorrection only runs when this differs from
    /// Correction.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCorrectionCommand))]
    private PhotographTrait? _chosenShot;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCorrectionCommand))]
    private PhotographTrait? _chosenFacing;

    [ObservableProperty]
    private string? _correctionReport;

    /// <summary>
    /// Throws on a null or blank format, so that the sentence never has an empty gap.
    /// </summary>
    public static string NoReaderNote(string format)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(format);
        return "This computer has no reader for " + format + " photographs.";
    }

    public static string NoReaderNoteForPictures(string format)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(format);
        return "This computer has no reader for " + format + " pictures.";
    }

    /// <summary>
    /// Shows one path with no set, so there is no stepping, choosing or favouriting. The image is
    /// not read until BeginOpening.
    /// </summary>
    public ImageViewerViewModel(string path, string caption, Action close, IOriginalImageLoader images, IUiDispatcher dispatcher, bool reducedMotion = false)
        : this(close, images, dispatcher, reducedMotion, null, 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(caption);
        Path = path;
        Caption = caption;
    }

    /// <summary>
    /// The index must lie within the set. Take fills Path and the item's facts from the set,
    /// TakePicture adds the gallery subcaption, and ResetCorrection copies Correction into the
    /// working selection.
    /// </summary>
    public ImageViewerViewModel(IImageViewerSet walk, int index, Action close, IOriginalImageLoader images, IUiDispatcher dispatcher, bool reducedMotion = false)
        : this(close, images, dispatcher, reducedMotion, walk, index)
    {
        ArgumentNullException.ThrowIfNull(walk);
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, walk.Count);
        Path = string.Empty;
        Caption = string.Empty;
        Take(walk.At(index));
        TakePicture(index);
        ResetCorrection();
    }

    private ImageViewerViewModel(Action close, IOriginalImageLoader images, IUiDispatcher dispatcher, bool reducedMotion, IImageViewerSet? walk, int index)
    {
        ArgumentNullException.ThrowIfNull(close);
        ArgumentNullException.ThrowIfNull(images);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ReducedMotion = reducedMotion;
        _abandonedToken = _abandoned.Token;
        _close = close;
        _images = images;
        _dispatcher = dispatcher;
        _walk = walk;
        // A set that is also a gallery is detected here once. Every IsGallery branch rests on
        // this.
        _gallery = walk as IImageViewerGallery;
        _index = index;
        Path = string.Empty;
        Caption = string.Empty;
        // This order fixes the order in which a view lists the options.
        Choices = [_train, _setAside, _takeOut];
    }

    /// <summary>
    /// Framings with IsThisPhotograph cleared, so that the list offered for correction marks no
    /// current entry. Take replaces it only when its contents change.
    /// </summary>
    public IReadOnlyList<PhotographFramingExample> Kinds { get; private set; } = Array.Empty<PhotographFramingExample>();

    public IReadOnlyList<PhotographFramingExample> Framings { get; private set; } = Array.Empty<PhotographFramingExample>();

    public IReadOnlyList<Rect> Faces { get; private set; } = Array.Empty<Rect>();

    public TimeProvider Clock { get; init; } = TimeProvider.System;

    public string Path { get; private set; }

    public string Caption { get; private set; }

    public bool ReducedMotion { get; }

    public bool HasWalk => _walk != null;

    internal IImageViewerSet? Walk => _walk;

    /// <summary>
    /// Position is one-based. For example, index 2 in a set of 10 reads "3 of 10".
    /// </summary>
    public string? Position => _walk != null
        ? string.Create(CultureInfo.InvariantCulture, $"{_index + 1} of {_walk.Count}")
        : null;

    public string PositionTitle => _walk != null
        ? string.Create(CultureInfo.InvariantCulture, $"Photograph {_index + 1} of {_walk.Count}")
        : Caption;

    public bool IsGallery => _gallery != null;

    public string? Subcaption { get; private set; }

    public object? Details => _gallery?.Details;

    public IDataTemplate? PaneTemplate => _gallery?.PaneTemplate;

    public IDataTemplate? BarTemplate => _gallery?.BarTemplate;

    public bool ClosesOnGround => IsGallery;

    /// <summary>
    /// Caps the fitted frame at the picture's size plus the margin, so a 1200-pixel-wide picture
    /// caps at 1216. Outside a gallery, or while no size is known, there is no cap.
    /// </summary>
    public double FittedMaxWidth => IsGallery && PhotographShape.Width > 0d
        ? PhotographShape.Width + FitPadding
        : double.PositiveInfinity;

    public double FittedMaxHeight => IsGallery && PhotographShape.Height > 0d
        ? PhotographShape.Height + FitPadding
        : double.PositiveInfinity;

    public PhotographTipCard CloseTipCard => IsGallery ? PicturesCloseTip : CloseTip;

    public string PreviousName => IsGallery ? "The previous picture" : "The previous photograph";

    public string NextName => IsGallery ? "The next picture" : "The next photograph";

    public string PictureName => IsGallery ? "Picture" : "Photograph";

    public string MapSpokenName => IsGallery ? "Where you are in the picture" : MapName;

    public PhotographTipCard MapTipCard => IsGallery ? PicturesMapTip : MapTip;

    public PhotographTipCard MagnifierTipCard => IsGallery ? PicturesMagnifierTip : MagnifierTip;

    public PhotographVerdict? Verdict { get; private set; }

    public bool WillTrain { get; private set; }

    public bool CanChoose { get; private set; }

    public bool CanRemove { get; private set; }

    public bool IsRemoving { get; private set; }

    public bool IsFavourite { get; private set; }

    /// <summary>
    /// Favourites are offered only in a set that is not a gallery.
    /// </summary>
    public bool OffersFavourite => HasWalk && !IsGallery;

    public bool CanFavourite => HasWalk && _canFavourite;

    public string FavouriteActLabel => IsFavourite ? UnfavouriteLabel : FavouriteLabel;

    public PhotographTipCard FavouriteTip =>
        new(FavouriteActLabel, [new PhotographLine(FavouriteNote, PhotographTone.Plain)]);

    public IReadOnlyList<PhotographChoiceOption> Choices { get; }

    /// <summary>
    /// Derived only from the item's flags. Removal outranks training, so an item marked for removal
    /// reads TakeOut even while WillTrain is still true.
    /// </summary>
    public PhotographChoice Choice => IsRemoving
        ? PhotographChoice.TakeOut
        : WillTrain ? PhotographChoice.Train : PhotographChoice.SetAside;

    public PhotographChoiceOption ChosenOption
    {
        // Any choice other than Train and SetAside maps to the take-out option.
        get => Choice switch
        {
            PhotographChoice.Train => _train,
            PhotographChoice.SetAside => _setAside,
            _ => _takeOut,
        };
        set
        {
            // A null from the binding changes nothing. The notice is re-raised so that the control
            // snaps back to the current option.
            if (value is null)
            {
                OnPropertyChanged(nameof(ChosenOption));
                return;
            }

            ChooseTo(value.Choice);
        }
    }

    public PhotographCorrection? Correction { get; private set; }

    public bool CanCorrect => Correction is not null;

    /// <summary>
    /// Bridges the framing examples and the shot traits by matching Text ordinally.
    /// </summary>
    public PhotographFramingExample? ChosenFraming
    {
        get
        {
            PhotographTrait? shot = ChosenShot;
            if (shot is null)
            {
                return null;
            }

            return Kinds.FirstOrDefault(example => string.Equals(example.Text, shot.Text, StringComparison.Ordinal));
        }
        set
        {
            if (value is not null)
            {
                // An example with no matching shot leaves ChosenShot unchanged. The notice below
                // still fires so that the picker shows the shot that is really selected.
                PhotographTrait? trait = Correction?.Shots.FirstOrDefault(
                    candidate => string.Equals(candidate.Text, value.Text, StringComparison.Ordinal));
                if (trait is not null)
                {
                    ChosenShot = trait;
                }
            }

            OnPropertyChanged(nameof(ChosenFraming));
        }
    }

    /// <summary>
    /// Built fresh on each read. It gathers what the photograph brings to the set, then the
    /// correction hint when correcting is possible, then the last correction report.
    /// </summary>
    public PhotographTipCard TitleTip
    {
        get
        {
            var lines = new List<PhotographLine>();
            if (Verdict is { } verdict)
            {
                lines.AddRange(verdict.BringsToTheSet.Select(note => new PhotographLine(note.Text, PhotographTone.Plain)));
            }

            if (CanCorrect)
            {
                lines.Add(new PhotographLine(TitleNote, PhotographTone.Quiet));
            }

            if (CorrectionReport is { } report)
            {
                lines.Add(new PhotographLine(report, PhotographTone.Quiet));
            }

            return new PhotographTipCard(CorrectHeading, lines);
        }
    }

    public int MetCount => Count(PhotographReading.Met);

    public int BelowIdealCount => Count(PhotographReading.BelowIdeal);

    public int RefusedCount => Count(PhotographReading.Refused);

    /// <summary>
    /// False when there are no checks. It is true only when every check is unread.
    /// </summary>
    public bool ChecksUnread
    {
        get
        {
            IReadOnlyList<PhotographCheck>? checks = Verdict?.Checks;
            return checks is { Count: > 0 } && checks.All(check => check.IsUnread);
        }
    }

    /// <summary>
    /// Met checks are quiet, below-ideal checks carry advice, and every other reading is plain.
    /// </summary>
    public PhotographTipCard ChecksTip => new(ChecksHeading,
    [
        .. (Verdict?.Checks ?? Array.Empty<PhotographCheck>()).Select(check => new PhotographLine(
            check.Tip.Heading,
            check.Reading switch
            {
                PhotographReading.Met => PhotographTone.Quiet,
                PhotographReading.BelowIdeal => PhotographTone.Advice,
                _ => PhotographTone.Plain,
            })),
    ]);

    public bool ShowsFramings => Framings.Count > 0;

    public double Magnification
    {
        get => _magnification;
        set
        {
            // A non-finite value becomes 100. Other values clamp to the range, so 450 becomes 400
            // and 60 becomes 100.
            double clamped = double.IsFinite(value)
                ? Math.Clamp(value, LeastMagnification, MostMagnification)
                : LeastMagnification;
            // The early return only applies when the view is already magnified. Setting 100 while
            // fitted therefore still falls through and switches to Magnified.
            if (IsZoomed && clamped == _magnification)
            {
                return;
            }

            if (SetProperty(ref _magnification, clamped, MagnificationName))
            {
                OnPropertyChanged(nameof(MagnificationLabel));
                OnPropertyChanged(nameof(ShowsRealPixels));
                OnPropertyChanged(nameof(ZoomedWidth));
                OnPropertyChanged(nameof(ZoomedHeight));
                OnPropertyChanged(nameof(MagnifierValue));
            }

            // Any magnification set from outside ShowFit leaves Fit.
            if (!_returningToFit)
            {
                Zoom = ImageViewerZoom.Magnified;
            }
        }
    }

    public double MagnifierValue
    {
        get => IsFitted ? FitStop : Magnification;
        // Slider input. Values below 95, midway between FitStop and 100, mean Fit. For example, 93
        // fits the view, while 97 magnifies at 100 after the clamp. Re-raising the notice
        // afterwards makes the slider snap to the value actually in force.
        set
        {
            if (!double.IsFinite(value))
            {
                return;
            }

            if (value < 95d)
            {
                if (!IsFitted)
                {
                    ShowFit();
                }

                OnPropertyChanged(nameof(MagnifierValue));
                return;
            }

            Magnification = value;
            OnPropertyChanged(nameof(MagnifierValue));
        }
    }

    public string MagnificationLabel => IsFitted
        ? FitLabel
        : string.Create(CultureInfo.InvariantCulture, $"{Magnification:0}%");

    public bool ShowsRealPixels => IsZoomed;

    public bool IsFitted => Zoom == ImageViewerZoom.Fit;

    public bool IsZoomed => Zoom == ImageViewerZoom.Magnified;

    public bool CanFit => Zoom != ImageViewerZoom.Fit;

    /// <summary>
    /// The image size scaled by magnification. For example, a 2000-wide image at 150% gives 3000.
    /// Before an image arrives the result is 0.
    /// </summary>
    public double ZoomedWidth => (Image?.Size.Width ?? 0d) * Scale;

    public double ZoomedHeight => (Image?.Size.Height ?? 0d) * Scale;

    public Point? FaceCentre { get; private set; }

    /// <summary>
    /// Face boxes are drawn only when the decoded picture has the same shape as the set's pixel
    /// size. When no pixel size is known, they are drawn as given.
    /// </summary>
    public IReadOnlyList<Rect> DrawnFaces
    {
        get
        {
            IImage? picture = Picture;
            if (picture is null)
            {
                return Array.Empty<Rect>();
            }

            // Shapes that differ by more than 2% in aspect ratio hide the boxes instead of placing
            // them wrongly on the picture.
            if (_pixelSize is { } measured && !SameShape(picture.Size, measured))
            {
                return Array.Empty<Rect>();
            }

            return Faces;
        }
    }

    /// <summary>
    /// A missing item hides any image that has loaded.
    /// </summary>
    public IImage? Picture => IsMissing ? null : Image;

    public bool CanMagnify => !IsMissing && Trouble == null;

    /// <summary>
    /// Prefers the decoded size, then the reported pixel size, and falls back to an empty size.
    /// </summary>
    public Size PhotographShape => Image?.Size ?? _pixelSize ?? default;

    public bool IsMissing { get; private set; }

    public bool ShowsFaceChip => Verdict?.Face?.HasChip == true && DrawnFaces.Count > 0;

    /// <summary>
    /// Shown only after a read settles, or at once for a missing item once its note has cleared.
    /// </summary>
    public bool ShowsNoPicture => Picture is null && Note == null && (IsMissing || Trouble != null);

    public bool ShowsTrouble => !IsMissing && Trouble != null;

    public bool ShowsRuler => IsRuling && IsFitted && Verdict?.Ruler is not null;

    public bool ShowsMap => IsZoomed && Picture is not null;

    public bool RingsTraining => Verdict?.Card.Trains == true && !IsRemoving;

    public bool RingsRefused => Verdict?.Card.Refused == true && !IsMissing;

    /// <summary>
    /// The set's gate text wins. Otherwise the chip reads Marked for an item awaiting removal. A
    /// missing item never shows a chip.
    /// </summary>
    public string? StatusChip => IsMissing
        ? null
        : Verdict?.Gate ?? (IsRemoving ? MarkedChip : null);

    public bool StatusChipRefused => !IsMissing && Verdict?.Gate != null;

    /// <summary>
    /// The most recent read task. BeginOpening starts it once, and MoveTo replaces it.
    /// </summary>
    internal Task? Opening { get; private set; }

    /// <summary>
    /// Optional step awaited by Close before the close action runs.
    /// </summary>
    internal Func<Task>? Departure { get; set; }

    /// <summary>
    /// With no gallery the answer is always true. Otherwise the gallery decides for this index.
    /// </summary>
    internal bool GoesBackToItsPlace => _gallery?.StandsInItsPlace(_index) ?? true;

    private double Scale => Magnification / LeastMagnification;

    private bool CanTrainAtAll => !IsMissing && Verdict?.Card.Refused != true;

    /// <summary>
    /// Scroll offset that puts the face centre, given as fractions of the image, in the middle of
    /// the viewport. Without a face centre it uses the image's middle (0.5, 0.5).
    /// </summary>
    public Vector Landing(Size extent, Size viewport)
    {
        double x = Place(FaceCentre?.X ?? 0.5, ZoomedWidth, extent.Width, viewport.Width);
        double y = Place(FaceCentre?.Y ?? 0.5, ZoomedHeight, extent.Height, viewport.Height);
        return new Vector(x, y);
    }

    public void BeginOpening()
    {
        // Only the first call starts a read. Later calls keep the existing task.
        Opening ??= OpenAsync(_reading);
    }

    [RelayCommand(CanExecute = nameof(CanFit))]
    public void ShowFit()
    {
        // The flag stops the Magnification setter from leaving Fit while it resets to 100. The
        // finally block clears the flag even if a handler throws.
        _returningToFit = true;
        try
        {
            Magnification = LeastMagnification;
        }
        finally
        {
            _returningToFit = false;
        }

        Zoom = ImageViewerZoom.Fit;
    }

    public void Magnify(double percent)
    {
        Magnification = percent;
    }

    [RelayCommand]
    public void ZoomIn()
    {
        if (!CanMagnify)
        {
            return;
        }

        // From Fit the first step lands on 100. Otherwise the step adds 50, and the setter clamps
        // the result at 400.
        Magnification = IsFitted ? LeastMagnification : Magnification + ZoomStep;
    }

    [RelayCommand]
    public void ZoomOut()
    {
        if (!CanMagnify || IsFitted)
        {
            return;
        }

        // Stepping below 100 goes to Fit instead. For example, 130 goes to Fit, while 150 goes to
        // 100.
        if (Magnification - ZoomStep < LeastMagnification)
        {
            ShowFit();
            return;
        }

        Magnification -= ZoomStep;
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    public void Previous()
    {
        MoveTo(_index - 1);
    }

    [RelayCommand(CanExecute = nameof(CanGoOn))]
    public void Next()
    {
        MoveTo(_index + 1);
    }

    /// <summary>
    /// Works out, from the current flags, which set calls reach the wanted choice, and treats
    /// Choose and Remove as toggles on the item at the index. For example, moving a training item
    /// to TakeOut first calls Choose to stop training, and calls Remove only if no refusal came
    /// back. Take then re-reads the item, since the set decides the outcome.
    /// </summary>
    public void ChooseTo(PhotographChoice wanted)
    {
        // A lone path or a gallery has no choices, but nothing is announced in that case either.
        if (_walk == null || _gallery != null)
        {
            return;
        }

        if (wanted != Choice && IsLiveFor(wanted))
        {
            ChoiceRefusal = null;
            bool wasTraining = WillTrain;
            switch (wanted)
            {
                case PhotographChoice.Train:
                    // Leaving removal first undoes the removal mark. Choose is called only if
                    // Remove returns true.
                    if (!IsRemoving || _walk.Remove(_index))
                    {
                        ChoiceRefusal = wasTraining ? null : _walk.Choose(_index);
                    }

                    break;
                case PhotographChoice.SetAside:
                    if (!IsRemoving || _walk.Remove(_index))
                    {
                        ChoiceRefusal = wasTraining ? _walk.Choose(_index) : null;
                    }

                    break;
                default:
                    ChoiceRefusal = wasTraining ? _walk.Choose(_index) : null;
                    if (ChoiceRefusal == null)
                    {
                        _walk.Remove(_index);
                    }

                    break;
            }

            Take(_walk.At(_index));
        }

        // Announce always runs, even when the choice is unchanged or refused, so a control that
        // moved ahead of the state snaps back.
        Announce();
    }

    [RelayCommand(CanExecute = nameof(CanTrainOnThis))]
    public void TrainOnThis()
    {
        ChooseTo(PhotographChoice.Train);
    }

    [RelayCommand(CanExecute = nameof(CanSetAside))]
    public void SetAside()
    {
        ChooseTo(PhotographChoice.SetAside);
    }

    [RelayCommand(CanExecute = nameof(CanTakeOut))]
    public void TakeOut()
    {
        ChooseTo(PhotographChoice.TakeOut);
    }

    /// <summary>
    /// Toggles between Train and SetAside. From TakeOut it asks for Train.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleTraining))]
    public void Choose()
    {
        ChooseTo(Choice == PhotographChoice.Train ? PhotographChoice.SetAside : PhotographChoice.Train);
    }

    /// <summary>
    /// From TakeOut it goes back to SetAside. From any other choice it asks for TakeOut.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleRemoval))]
    public void Remove()
    {
        ChooseTo(Choice == PhotographChoice.TakeOut ? PhotographChoice.SetAside : PhotographChoice.TakeOut);
    }

    [RelayCommand(CanExecute = nameof(CanFavourite))]
    public void Favourite()
    {
        if (_walk == null || !CanFavourite)
        {
            return;
        }

        // The set owns the favourite mark. Take and Announce reflect whatever state it leaves.
        _walk.Favourite(_index);
        Take(_walk.At(_index));
        Announce();
    }

    [RelayCommand(CanExecute = nameof(CanCorrect))]
    public void ToggleCorrection()
    {
        if (IsCorrecting)
        {
            CancelCorrection();
            return;
        }

        // Opening the panel always starts from the item's current shot and facing.
        ResetCorrection();
        IsCorrecting = true;
    }

    [RelayCommand]
    public void CancelCorrection()
    {
        // Drops unapplied picks by restoring the item's own shot and facing.
        IsCorrecting = false;
        ChosenShot = Correction?.Shot;
        ChosenFacing = Correction?.Facing;
    }

    [RelayCommand(CanExecute = nameof(CanApplyCorrection))]
    public void ApplyCorrection()
    {
        if (_walk == null || !CanApplyCorrection() || ChosenShot is not { } shot)
        {
            return;
        }

        // The report is held until after ResetCorrection, because that call and the ChosenShot
        // change handler both clear CorrectionReport.
        string? report = _walk.Correct(_index, shot, ChosenFacing);
        Take(_walk.At(_index));
        ResetCorrection();
        CorrectionReport = report;
        IsCorrecting = false;
        Announce();
    }

    [RelayCommand]
    public void Close()
    {
        // Departure is cleared before it runs, so a second Close during leaving calls the close
        // action at once instead of running it again.
        Func<Task>? leaving = Departure;
        if (leaving == null)
        {
            _close();
            return;
        }

        Departure = null;
        _ = LeaveAsync(leaving);
    }

    /// <summary>
    /// Used when the gallery's content may have changed under the viewer. Nothing happens after
    /// Dispose or outside a gallery.
    /// </summary>
    public void Reread()
    {
        if (_gallery == null || _disposed)
        {
            return;
        }

        // A different path at the same index, compared ignoring case, counts as a new picture. It
        // forces a full move with a fresh read, while a matching path only refreshes the facts.
        if (!string.Equals(_gallery.Picture(_index).Path, Path, StringComparison.OrdinalIgnoreCase))
        {
            MoveTo(_index, true);
            return;
        }

        Take(_gallery.At(_index));
        Subcaption = _gallery.Picture(_index).Subcaption;
        Announce();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Commit runs once even if Dispose is called repeatedly. It happens before cancelling
        // reads.
        if (!_committed)
        {
            _committed = true;
            _walk?.Commit();
        }

        _abandoned.Cancel();
        _abandoned.Dispose();
    }

    /// <summary>
    /// Any change to the working selection makes the last report stale.
    /// </summary>
    partial void OnChosenShotChanged(PhotographTrait? value)
    {
        CorrectionReport = null;
        OnPropertyChanged(nameof(ChosenFraming));
    }

    partial void OnChosenFacingChanged(PhotographTrait? value)
    {
        CorrectionReport = null;
    }

    partial void OnCorrectionReportChanged(string? value)
    {
        OnPropertyChanged(nameof(TitleTip));
    }

    /// <summary>
    /// The close action runs even if the departure step throws, but it is skipped when the viewer
    /// was disposed meanwhile.
    /// </summary>
    private async Task LeaveAsync(Func<Task> leaving)
    {
        try
        {
            await leaving().ConfigureAwait(true);
        }
        finally
        {
            if (!_disposed)
            {
                _close();
            }
        }
    }

    /// <summary>
    /// Offset along one axis, clamped to the scrollable room. For example, with extent 1000,
    /// viewport 400, content 1000 and at 0.5, the offset is 0 + 500 − 200 = 300, which lies within
    /// 0..600. Content narrower than the extent is first offset by its centring margin.
    /// </summary>
    private static double Place(double at, double content, double extent, double viewport)
    {
        double room = extent - viewport;
        // No scroll room, or no content yet, leaves the view at the start.
        if (room <= 0d || content <= 0d)
        {
            return 0d;
        }

        return Math.Clamp(Math.Max(0d, (extent - content) / 2d) + at * content - viewport / 2d, 0d, room);
    }

    /// <summary>
    /// Compares aspect ratios within 2% of the measured ratio. For example, measured 4000×3000
    /// gives 1.333 with a tolerance of 0.027, so a drawn 3000×4000 (0.75) fails. Any non-positive
    /// side fails.
    /// </summary>
    private static bool SameShape(Size drawn, Size measured)
    {
        return drawn.Width > 0d && drawn.Height > 0d && measured.Width > 0d && measured.Height > 0d
            && Math.Abs(drawn.Width / drawn.Height - measured.Width / measured.Height) <= 0.02 * (measured.Width / measured.Height);
    }

    private bool CanGoBack()
    {
        return _walk != null && _index > 0;
    }

    private bool CanGoOn()
    {
        return _walk != null && _index < _walk.Count - 1;
    }

    /// <summary>
    /// The current Train choice always counts as live. Otherwise training needs CanChoose and a
    /// trainable item, and from TakeOut it also needs CanRemove to undo the mark.
    /// </summary>
    private bool CanTrainOnThis()
    {
        return _walk != null
            && (Choice == PhotographChoice.Train
                || (CanChoose && CanTrainAtAll && (Choice == PhotographChoice.SetAside || CanRemove)));
    }

    private bool CanSetAside()
    {
        if (_walk == null)
        {
            return false;
        }

        if (Choice == PhotographChoice.SetAside || (Choice == PhotographChoice.Train && CanChoose))
        {
            return true;
        }

        // Leaving TakeOut needs CanRemove to undo the mark. If the item still trains underneath,
        // it also needs CanChoose to stop that.
        return Choice == PhotographChoice.TakeOut && CanRemove && (!WillTrain || CanChoose);
    }

    private bool CanTakeOut()
    {
        // Marking for removal needs CanRemove. A training item also needs CanChoose, since
        // ChooseTo stops training first.
        return _walk != null && (Choice == PhotographChoice.TakeOut || (CanRemove && (!WillTrain || CanChoose)));
    }

    private bool CanToggleTraining()
    {
        return Choice == PhotographChoice.Train ? CanSetAside() : CanTrainOnThis();
    }

    private bool CanToggleRemoval()
    {
        return Choice == PhotographChoice.TakeOut ? CanSetAside() : CanTakeOut();
    }

    private bool IsLiveFor(PhotographChoice choice)
    {
        return choice switch
        {
            PhotographChoice.Train => CanTrainOnThis(),
            PhotographChoice.SetAside => CanSetAside(),
            _ => CanTakeOut(),
        };
    }

    /// <summary>
    /// Sets each option's chosen, live and advised flags and its tip from the current state. An
    /// advice already matching the current choice is not flagged, and a lone path never gets
    /// advice.
    /// </summary>
    private void RefreshChoices()
    {
        PhotographChoice current = Choice;
        PhotographChoice? advised = _walk != null ? Verdict?.Advised : null;
        foreach (PhotographChoiceOption option in Choices)
        {
            option.IsChosen = option.Choice == current;
            option.IsLive = IsLiveFor(option.Choice);
            option.IsAdvised = advised == option.Choice && option.Choice != current;
            option.Tip = TipFor(option, option.IsAdvised);
        }
    }

    private PhotographTipCard TipFor(PhotographChoiceOption option, bool advised)
    {
        var lines = new List<PhotographLine>();
        switch (option.Choice)
        {
            case PhotographChoice.Train:
                if (!CanTrainAtAll)
                {
                    lines.Add(new PhotographLine(CannotTrainNote, PhotographTone.Plain));
                    // A missing file explains itself. Otherwise the verdict's reason is used if
                    // there is one.
                    string? why = IsMissing ? NotHereNote : Verdict?.Card.Why;
                    if (why != null)
                    {
                        lines.Add(new PhotographLine(why, PhotographTone.Plain));
                    }
                }
                else
                {
                    lines.Add(new PhotographLine(TrainOnNote, PhotographTone.Plain));
                }

                break;
            case PhotographChoice.SetAside:
                lines.Add(new PhotographLine(SetAsideNote, PhotographTone.Plain));
                break;
            default:
                lines.Add(new PhotographLine(RemovingNote, PhotographTone.Plain));
                break;
        }

        // A refusal from the set is shown only on the Train option.
        if (option.Choice == PhotographChoice.Train && ChoiceRefusal is { } refusal)
        {
            lines.Add(new PhotographLine(refusal, PhotographTone.Plain));
        }

        if (advised && Verdict?.AdviceLine is { } advice)
        {
            lines.Add(new PhotographLine(advice, PhotographTone.Advice));
        }

        return new PhotographTipCard(option.Label, lines);
    }

    private int Count(PhotographReading reading)
    {
        PhotographVerdict? verdict = Verdict;
        if (verdict is null)
        {
            return 0;
        }

        return verdict.Checks.Count(check => check.Reading == reading);
    }

    /// <summary>
    /// A new shot always counts as a change. A facing change counts only when a facing has been
    /// picked.
    /// </summary>
    private bool CanApplyCorrection()
    {
        PhotographCorrection? correction = Correction;
        return correction is not null
            && ChosenShot is not null
            && (ChosenShot != correction.Shot || (ChosenFacing is not null && ChosenFacing != correction.Facing));
    }

    private void ResetCorrection()
    {
        ChosenShot = Correction?.Shot;
        ChosenFacing = Correction?.Facing;
        CorrectionReport = null;
    }

    private void MoveTo(int index, bool always = false)
    {
        // With always set, the current index is reopened as well. Reread relies on this.
        if (_walk == null || index < 0 || index >= _walk.Count || (!always && index == _index))
        {
            return;
        }

        _index = index;
        // The generation is bumped before anything else, so a read still in flight for the old
        // item is dropped when it lands.
        _reading++;
        Image = null;
        Note = OpeningNote;
        Trouble = null;
        ChoiceRefusal = null;
        IsRuling = false;
        IsCorrecting = false;
        Take(_walk.At(index));
        TakePicture(index);
        ResetCorrection();
        Announce();
        Opening = OpenAsync(_reading);
    }

    /// <summary>
    /// Tells the gallery which index is showing. A training set has nothing to do here.
    /// </summary>
    private void TakePicture(int index)
    {
        if (_gallery == null)
        {
            return;
        }

        Subcaption = _gallery.Picture(index).Subcaption;
        _gallery.Shown(index);
    }

    /// <summary>
    /// Copies the item's facts and refreshes the choice options but raises no property notices.
    /// Callers other than the constructor must follow it with Announce.
    /// </summary>
    private void Take(ImageViewerPhotograph photograph)
    {
        Path = photograph.Path;
        Caption = photograph.Caption;
        Verdict = photograph.Verdict;
        WillTrain = photograph.WillTrain;
        CanChoose = photograph.CanChoose;
        CanRemove = photograph.CanRemove;
        IsRemoving = photograph.IsRemoving;
        IsFavourite = photograph.IsFavourite;
        _canFavourite = photograph.CanFavourite;
        Correction = photograph.Correction;
        FaceCentre = photograph.FaceCentre;
        Faces = photograph.Faces ?? Array.Empty<Rect>();
        // A pixel size with a zero or negative side is ignored, so faces are drawn without the
        // shape check.
        _pixelSize = photograph.PixelSize is { Width: > 0d, Height: > 0d } size ? size : null;
        IsMissing = photograph.IsMissing;
        Framings = photograph.Framings ?? Array.Empty<PhotographFramingExample>();
        PhotographFramingExample[] kinds = Framings
            .Select(example => example with { IsThisPhotograph = false })
            .ToArray();
        // Record equality compares the examples by value. The same list instance stays in place
        // when the contents match.
        if (!kinds.SequenceEqual(Kinds))
        {
            Kinds = kinds;
        }

        RefreshChoices();
    }

    /// <summary>
    /// Raises every property that Take or MoveTo can change and re-queries every command's
    /// availability. A property added to Take needs a line here too.
    /// </summary>
    private void Announce()
    {
        OnPropertyChanged(nameof(Path));
        OnPropertyChanged(nameof(Caption));
        OnPropertyChanged(nameof(Subcaption));
        OnPropertyChanged(nameof(FittedMaxWidth));
        OnPropertyChanged(nameof(FittedMaxHeight));
        OnPropertyChanged(nameof(Position));
        OnPropertyChanged(nameof(PositionTitle));
        OnPropertyChanged(nameof(Verdict));
        OnPropertyChanged(nameof(WillTrain));
        OnPropertyChanged(nameof(CanChoose));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(IsRemoving));
        OnPropertyChanged(nameof(IsFavourite));
        OnPropertyChanged(nameof(CanFavourite));
        OnPropertyChanged(nameof(FaceCentre));
        OnPropertyChanged(nameof(Faces));
        OnPropertyChanged(nameof(DrawnFaces));
        OnPropertyChanged(nameof(ShowsFaceChip));
        OnPropertyChanged(nameof(PhotographShape));
        OnPropertyChanged(nameof(IsMissing));
        OnPropertyChanged(nameof(Picture));
        OnPropertyChanged(nameof(CanMagnify));
        OnPropertyChanged(nameof(ShowsMap));
        OnPropertyChanged(nameof(ShowsNoPicture));
        OnPropertyChanged(nameof(ShowsTrouble));
        OnPropertyChanged(nameof(ShowsRuler));
        OnPropertyChanged(nameof(RingsTraining));
        OnPropertyChanged(nameof(RingsRefused));
        OnPropertyChanged(nameof(StatusChip));
        OnPropertyChanged(nameof(StatusChipRefused));
        OnPropertyChanged(nameof(FavouriteActLabel));
        OnPropertyChanged(nameof(FavouriteTip));
        OnPropertyChanged(nameof(Choice));
        OnPropertyChanged(nameof(ChosenOption));
        OnPropertyChanged(nameof(Correction));
        OnPropertyChanged(nameof(CanCorrect));
        OnPropertyChanged(nameof(TitleTip));
        OnPropertyChanged(nameof(MetCount));
        OnPropertyChanged(nameof(BelowIdealCount));
        OnPropertyChanged(nameof(RefusedCount));
        OnPropertyChanged(nameof(ChecksUnread));
        OnPropertyChanged(nameof(ChecksTip));
        OnPropertyChanged(nameof(Framings));
        OnPropertyChanged(nameof(Kinds));
        OnPropertyChanged(nameof(ShowsFramings));
        OnPropertyChanged(nameof(ChosenFraming));
        PreviousCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
        TrainOnThisCommand.NotifyCanExecuteChanged();
        SetAsideCommand.NotifyCanExecuteChanged();
        TakeOutCommand.NotifyCanExecuteChanged();
        ChooseCommand.NotifyCanExecuteChanged();
        RemoveCommand.NotifyCanExecuteChanged();
        FavouriteCommand.NotifyCanExecuteChanged();
        ApplyCorrectionCommand.NotifyCanExecuteChanged();
        ToggleCorrectionCommand.NotifyCanExecuteChanged();
    }

    private async Task OpenAsync(int generation)
    {
        // Path is captured before awaiting, because MoveTo can change it while the read runs.
        string path = Path;
        OriginalImageRead read;
        try
        {
            // The continuation may resume off the UI thread, so results go back through the
            // dispatcher below.
            read = await _images.ReadAsync(path, _abandonedToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (_abandonedToken.IsCancellationRequested)
        {
            return;
        }

        _dispatcher.Post(() =>
        {
            // Checked on the UI thread against the current generation. A read for an item the user
            // has since left is discarded.
            if (generation != _reading)
            {
                return;
            }

            Image = read.Image;
            Note = null;
            // No image means trouble. A named format without a reader gets the wording for
            // pictures or photographs. Anything else gets the general note.
            Trouble = read.Image is not null
                ? null
                : read.FormatWithoutReader is { } format
                    ? IsGallery ? NoReaderNoteForPictures(format) : NoReaderNote(format)
                    : UnreadableNote;
        });
    }
}
