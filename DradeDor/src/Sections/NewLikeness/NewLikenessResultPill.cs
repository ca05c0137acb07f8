/*
 * One pill in the results hint, pairing a result with its label and a count set from outside.
 * Shows decides which tiles the pill covers, so callers can tally or filter tiles by pill. A
 * set-aside tile is one that neither will train nor cannot train, and any other result value shows
 * every tile. Changing Count refreshes both the printed number and the spoken text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// One pill of the panel's results hint — the words, the count behind
/// them, and the result whose photographs it stands for.
/// </summary>
public sealed partial class NewLikenessResultPill : ObservableObject
{
    /// <summary>
    /// Pills are made only inside this assembly, and the label is stored as given, without a null
    /// check.
    /// </summary>
    internal NewLikenessResultPill(NewLikenessResult result, string label)
    {
        Result = result;
        Label = label;
    }

    /// <summary>The result whose photographs this pill counts.</summary>
    public NewLikenessResult Result { get; }

    /// <summary>The pill's words.</summary>
    public string Label { get; }

    /// <summary>How many photographs this pill counts — its number on screen.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountText), nameof(Spoken))]
    public partial int Count { get; set; }

    /// <summary>The count as the pill prints it, with no regional digits.</summary>
    public string CountText => Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>What the screen reads aloud: the words, then the count — "Left to find, 3".</summary>
    public string Spoken => System.FormattableString.Invariant($"{Label}, {Count}");

    /// <summary>
    /// Whether the photograph shown in <paramref name="tile"/> is one this
    /// pill counts.
    /// </summary>
    internal bool Shows(NewLikenessTileViewModel tile) => Result switch
    {
        NewLikenessResult.WillTrain => tile.WillTrain,
        NewLikenessResult.SetAside => !tile.WillTrain && !tile.CannotTrain,
        NewLikenessResult.WillNotTrain => tile.CannotTrain,
        _ => true,
    };
}
