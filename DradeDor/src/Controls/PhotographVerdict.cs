namespace DradeDor.Controls;

/// <summary>
/// One printed line of a picture's verdict: its name, how it read, and the words the screen shows
/// beneath it.
/// </summary>
/// <param name="Key">Which thing was counted.</param>
/// <param name="Label">What it is called.</param>
/// <param name="Reading">What the figure said.</param>
/// <param name="Tip">The words beneath the line. Null where there is none.</param>
public sealed record PhotographCheck(
    string Key,
    string Label,
    PhotographReading Reading,
    PhotographTipCard? Tip)
{
    /// <summary>
    /// The one thing that lays a ruler.
    /// </summary>
    public const string SizeKey = "resolution";

    /// <summary>The figure passed.</summary>
    public bool IsMet => Reading == PhotographReading.Met;

    /// <summary>Came up short of what is wanted.</summary>
    public bool IsBelowIdeal => Reading == PhotographReading.BelowIdeal;

    /// <summary>The thing itself turned the picture away.</summary>
    public bool IsRefused => Reading == PhotographReading.Refused;

    /// <summary>Not read.</summary>
    public bool IsUnread => Reading == PhotographReading.Unread;

    /// <summary>Whether this is the thing that lays a ruler.</summary>
    public bool LaysTheRuler => Key == SizeKey;

    /// <summary>
    /// The line's name and its verdict, for the screen reader to speak.
    /// </summary>
    public string Spoken => Reading switch
    {
        PhotographReading.Met => $"{Label}: as wanted",
        PhotographReading.BelowIdeal => $"{Label}: short of what is wanted",
        PhotographReading.Refused => $"{Label}: Calletec will not train on this",
        _ => $"{Label}: not read"
    };
}

/// <summary>
/// One picture's colour-space verdict, with an optional chip printed on it.
/// </summary>
/// <param name="Reading">What the colour verdict said.</param>
/// <param name="Tip">The words beneath the chip. Null where there is none.</param>
/// <param name="Chip">What to print in the chip. Null where there is nothing to print.</param>
/// <param name="ChipFill">How far across the chip what is printed there is taken.</param>
public sealed record PhotographFace(
    PhotographReading Reading,
    PhotographTipCard? Tip,
    string? Chip = null,
    double ChipFill = 0)
{
    /// <summary>Whether the colours came out short.</summary>
    public bool IsShort => Reading == PhotographReading.BelowIdeal;

    /// <summary>Whether the thing itself turned it away.</summary>
    public bool IsRefused => Reading == PhotographReading.Refused;

    /// <summary>Whether there is a thing to print in the chip.</summary>
    public bool HasChip => Chip is not null;
}

/// <summary>
/// A stripe laid along the shorter side of the picture: how long that side is, the length it
/// wants it to be, and how it read.
/// </summary>
public sealed record PhotographRuler(double ShortSide, double Wanted, PhotographReading Reading)
{
    /// <summary>The shorter side as the grid prints a size.</summary>
    public string ShortSideText =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{ShortSide:0} px");

    /// <summary>The wanted length as the grid prints a size.</summary>
    public string WantedText =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{Wanted:0} wanted");

    /// <summary>Whether the picture stops short of it on its short side.</summary>
    public bool IsShort => Wanted > ShortSide;
}

/// <summary>
/// Everything one picture's judgement says.
/// </summary>
/// <param name="Card">The picture's whole record.</param>
/// <param name="Checks">Each thing it was counted for, one printed line apiece.</param>
/// <param name="BringsToTheSet">What it carries that might be worth keeping.</param>
/// <param name="Advised">Which hand the card would choose for this picture.</param>
/// <param name="AdviceLine">The reason for that choice, for the advice line the screen puts
/// beneath the pair. Null where there is none.</param>
/// <param name="Face">The colour-space verdict, where it says anything; null where it does not.</param>
/// <param name="Ruler">
/// The stripe laid along the short side; null where there is none.
/// </param>
/// <param name="Gate">The words that mean the picture is not given at all. Null where it is
/// given.</param>
public sealed record PhotographVerdict(
    PhotographCard Card,
    IReadOnlyList<PhotographCheck> Checks,
    IReadOnlyList<PhotographNote> BringsToTheSet,
    PhotographChoice? Advised = null,
    string? AdviceLine = null,
    PhotographFace? Face = null,
    PhotographRuler? Ruler = null,
    string? Gate = null)
{
    /// <summary>Whether the picture brings anything at all to the set.</summary>
    public bool HasBringsToTheSet => BringsToTheSet.Count > 0;
}
