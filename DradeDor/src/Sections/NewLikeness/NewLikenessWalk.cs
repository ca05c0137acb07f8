/*
 * Holds one walk's train, favourite and sharpen choices in dictionaries keyed by tile. Each read
 * lays these choices over the photograph's own values. At builds what the viewer shows from that
 * combined view. Commit hands the rulings and then the sharpen choices to the screen and empties
 * the dictionaries. Removal marks and corrections are not held: they go straight to the screen as
 * they happen.
 */
using Avalonia;
using DradeDor.Controls;
using DradeDor.Likeness;
using DradeDor.Sections.Work;
using DradeDor.Wizard;
using Calletec.Core.Analysis;
using Calletec.Core.Training;
using System.Linq;
using System.Threading.Tasks;

using DradeDor.Viewer;
using DradeDor.Wizard.Steps;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// One walk through the photographs: what the person ruled for each one, held until <see cref="Commit"/> hands it
/// to the screen.
/// </summary>
internal sealed class NewLikenessWalk : IImageViewerSet, IImageViewerSharpening
{
    private readonly NewLikenessViewModel _screen;
    private readonly List<NewLikenessTileViewModel> _photographs;
    /// <summary>
    /// A tile with no key in one of these dictionaries means the walk has not ruled on that part,
    /// and reads fall back to the photograph's own value.
    /// </summary>
    private readonly Dictionary<NewLikenessTileViewModel, bool> _training = new();
    private readonly Dictionary<NewLikenessTileViewModel, bool> _favourite = new();
    private readonly Dictionary<NewLikenessTileViewModel, bool> _sharpened = new();

    public NewLikenessWalk(NewLikenessViewModel screen, IReadOnlyList<NewLikenessTileViewModel> photographs)
    {
        _screen = screen ?? throw new ArgumentNullException(nameof(screen));
        // Copies the list so that indices from the viewer keep pointing at the same tiles even if
        // the caller's list changes.
        _photographs = [.. photographs];
    }

    public int Count => _photographs.Count;

    /// <summary>
    /// Uses the walk's pending train and favourite choices, so the verdict shows what the person
    /// has ruled even though nothing is committed yet.
    /// </summary>
    public ImageViewerPhotograph At(int index)
    {
        NewLikenessTileViewModel photograph = _photographs[index];
        bool removed = _screen.IsMarkedForRemoval(photograph.Image);
        string path = photograph.Path;
        string caption = PhotographVerdictText.Describe(photograph.Image);
        PhotographVerdict verdict = PhotographVerdictText.For(
            photograph.Image, _screen.ReadSet(photograph.Image), Trains(photograph), OwnerRuled(photograph));
        bool trains = Trains(photograph);
        bool canChoose = photograph.CanChoose;

        return new ImageViewerPhotograph(path, caption, verdict, trains, canChoose,
            _screen.CanRemoveFromWalk, _screen.CanCorrectFromWalk ? PhotographVerdictText.CorrectionFor(photograph.Image) : null, removed, IsFavourite(photograph), photograph.Image.CanTrain || IsFavourite(photograph), FaceCentreOf(photograph.Image),
            _screen.CanCorrectFromWalk ? (IReadOnlyList<PhotographFramingExample>)PhotographVerdictText.FramingsFor(photograph.Image) : null,
            FacesOf(photograph.Image),
            photograph.Image.Analysis is { Width: > 0, Height: > 0 } analysed ? new Size(analysed.Width, analysed.Height) : (Size?)null,
            photograph.Image.IsMissing);
    }

    /// <summary>
    /// Gives the face centre as fractions of the photograph's size. For example, a centre at (300,
    /// 200) in a 600 by 400 photograph gives (0.5, 0.5).
    /// </summary>
    private static Point? FaceCentreOf(DraftImage photograph)
    {
        ImageAnalysis analysis = photograph.Analysis;

        if (PhotographVerdictText.FaceBox(photograph) is not { } box)
        {
            return null;
        }

        return new Point(box.Center.X / analysis.Width, box.Center.Y / analysis.Height);
    }

    /// <summary>Every face found, in the photograph's own fractions -- one outline per face.</summary>
    private static IReadOnlyList<Rect> FacesOf(DraftImage photograph)
    {
        ImageAnalysis analysis = photograph.Analysis;

        // A photograph with no known size gets no outlines, so nothing below divides by zero.
        if (analysis.Width <= 0 || analysis.Height <= 0)
        {
            return [];
        }

        double width = analysis.Width;
        double height = analysis.Height;
        List<Rect> faces = [];
        // For example, a box at x 150 and 300 wide in a 600-wide photograph becomes X 0.25 and
        // width 0.5.
        faces.AddRange(PhotographVerdictText.FaceBoxes(photograph).Select(box =>
            new Rect(box.X / width, box.Y / height, box.Width / width, box.Height / height)));
        return faces;
    }

    /// <summary>
    /// Toggles training. Turning training off is always recorded. Turning it on is recorded only
    /// when WhyNotTrainOn has no objection; otherwise its refusal text is returned and nothing
    /// changes. If the screen does not allow ruling, nothing is recorded and null is returned.
    /// </summary>
    public string? Choose(int index)
    {
        NewLikenessTileViewModel photograph = _photographs[index];

        if (!_screen.CanRuleFromWalk)
        {
            return null;
        }

        if (Trains(photograph))
        {
            _training[photograph] = false;
            return null;
        }

        string? refusal = NewLikenessViewModel.WhyNotTrainOn(photograph.Image);

        if (refusal is not null)
        {
            return refusal;
        }

        _training[photograph] = true;
        return null;
    }

    /// <summary>
    /// Not held until Commit: the removal mark is toggled on the screen at once.
    /// </summary>
    public bool Remove(int index) => _screen.ToggleRemovalMark(_photographs[index].Image);

    public void Favourite(int index)
    {
        NewLikenessTileViewModel photograph = _photographs[index];
        // Flips the current value, which may come from the photograph. A photograph that is
        // already a favourite is stored as false on its first flip.
        _favourite[photograph] = !IsFavourite(photograph);
    }

    public void Commit()
    {
        // Only photographs the walk ruled on are handed over.
        List<WalkRuling> rulings = new(_photographs.Count);

        foreach (NewLikenessTileViewModel photograph in _photographs)
        {
            // A null here means the walk never touched that part, so WalkRuling leaves it alone.
            bool? train = _training.TryGetValue(photograph, out bool trains) ? trains : null;
            bool? favourite = _favourite.TryGetValue(photograph, out bool liked) ? liked : null;

            if (train is not null || favourite is not null)
            {
                rulings.Add(new WalkRuling(photograph.Image, train, favourite));
            }
        }

        // Copied before the state is cleared.
        List<KeyValuePair<NewLikenessTileViewModel, bool>> sharpened = [.. _sharpened];
        // Emptied before the rulings are handed over, so a walk that is used again starts with no
        // pending choices.
        _training.Clear();
        _favourite.Clear();
        _sharpened.Clear();
        _screen.ApplyWalkRulings(rulings);

        // Sharpen choices are handed over after the rulings, skipping photographs marked for removal.
        foreach (var (photograph, sharpen) in sharpened)
        {
            if (!_screen.IsMarkedForRemoval(photograph.Image))
            {
                _screen.ApplySharpenChoice(photograph.Image, sharpen);
            }
        }
    }

    public PhotographSharpen? SharpenOf(string path)
    {
        NewLikenessTileViewModel? photograph = Find(path);

        // An unknown path gives null. Otherwise the screen is given the walk's pending sharpen
        // choice, or null when the walk has not made one.
        return photograph is null ? null : _screen.SharpenOf(photograph.Image, _sharpened.TryGetValue(photograph, out bool c) ? c : null);
    }

    public async Task<PhotographSharpen?> MakeSharpenedAsync(string path)
    {
        NewLikenessTileViewModel? photograph = Find(path);

        if (photograph is null)
        {
            return null;
        }

        // The copy is made on the screen. Reading it back through SharpenOf adds the walk's
        // pending choice.
        await _screen.MakeSharpenedAsync(photograph.Image);

        return SharpenOf(path);
    }

    public async Task<PhotographSharpen?> WhenMadeAsync(string path)
    {
        NewLikenessTileViewModel? photograph = Find(path);

        if (photograph is null)
        {
            return null;
        }

        // Waits for a sharpening the screen already has under way, rather than starting a new one.
        await _screen.WhenSharpenedAsync(photograph.Image);

        return SharpenOf(path);
    }

    public void ChooseSharpened(string path, bool sharpened)
    {
        NewLikenessTileViewModel? photograph = Find(path);

        if (photograph is not null)
        {
            // Held until Commit. A path the walk does not know is ignored.
            _sharpened[photograph] = sharpened;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match. If paths repeat, the first tile wins.
    /// </summary>
    private NewLikenessTileViewModel? Find(string path) =>
        _photographs.FirstOrDefault(tile => string.Equals(tile.Path, path, StringComparison.Ordinal));

    public string? Correct(int index, PhotographTrait shot, PhotographTrait facing) =>
        _screen.CorrectForWalk(_photographs[index], shot, facing);

    /// <summary>
    /// Without a walk ruling, falls back to whether the photograph will already train.
    /// </summary>
    private bool Trains(NewLikenessTileViewModel tile) => _training.TryGetValue(tile, out bool trains) ? trains : tile.Image.WillTrain;

    /// <summary>True when the walk or the owner's choice has ruled on the photograph.</summary>
    private bool OwnerRuled(NewLikenessTileViewModel tile) =>
        _training.ContainsKey(tile) || tile.Image.Choice != OwnerChoice.Unset;

    /// <summary>
    /// Without a walk ruling, falls back to the photograph's own favourite flag.
    /// </summary>
    private bool IsFavourite(NewLikenessTileViewModel tile) => _favourite.TryGetValue(tile, out bool favourite) ? favourite : tile.Image.IsFavourite;
}

/// <summary>One photograph's ruling back: <c>null</c> leaves that part alone.</summary>
internal readonly record struct WalkRuling(DraftImage Photograph, bool? Train, bool? Favourite);
