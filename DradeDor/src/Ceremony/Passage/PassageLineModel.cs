/*
 * Describes one drawing of the model line as immutable data. The constructor clamps the three
 * fractions, stores the lists, tips and flags, and then builds a text signature from all of them.
 * `SameAs` compares two lines only by that signature, so a caller can tell whether anything
 * drawable changed. The small records for dots, labels and figures each carry a fraction along the
 * line and a tip, and all of those go into the signature too.
 */
namespace DradeDor.Ceremony.Passage;

using System.Globalization;
using System.Text;
using DradeDor.Onboarding;

/// <summary>
/// One drawing of the model line: the ends of its parts as fractions, the
/// head where the work is now, the marks and dots where copies of the model
/// were ready, the line's own words and figures, and the talk about each.
/// <see cref="Empty"/> draws nothing.
/// </summary>
/// <remarks>
/// Pure data, so two lines can be compared by <see cref="SameAs"/> without
/// any view involved.
/// </remarks>
public sealed class PassageLineModel
{
    /// <summary>
    /// Built once at the end of the constructor and compared ordinally by `SameAs`. Fractions go in
    /// rounded to four decimals, so 0.12341 and 0.12344 both sign as "0.1234" and count as the same
    /// line.
    /// </summary>
    private readonly string _signature;

    /// <summary>
    /// The line for the given fractions, ticks, versions, labels, figures,
    /// head kind, spent flag, and the app the head's verdict is spoken for.
    /// The fractions are clamped into their ordering.
    /// </summary>
    public PassageLineModel(double readyEnd, double trainingEnd, double head,
        PassageLineHead headKind, bool spent,
        IReadOnlyList<PassageLineTick> ticks,
        IReadOnlyList<PassageLineDot> versions,
        IReadOnlyList<PassageLineLabel> labels,
        IReadOnlyList<PassageLineFigure> figures,
        SetupTip headTip, bool endLit, bool endWaitsOnModel, SetupTip endTip,
        string spokenName)
    {
        // `ReadyEnd` is clamped first because it is the lower bound for `TrainingEnd`. For
        // example, `readyEnd` 0.5 with `trainingEnd` 0.3 gives a `TrainingEnd` of 0.5, and a
        // `readyEnd` of -0.2 becomes 0.
        ReadyEnd = Math.Clamp(readyEnd, 0, 1);
        TrainingEnd = Math.Clamp(trainingEnd, ReadyEnd, 1);
        // `Head` is only kept inside [0, 1]. It is not held between `ReadyEnd` and `TrainingEnd`.
        Head = Math.Clamp(head, 0, 1);
        HeadKind = headKind;
        Spent = spent;
        Ticks = ticks;
        Versions = versions;
        Labels = labels;
        Figures = figures;
        HeadTip = headTip;
        EndLit = endLit;
        EndWaitsOnModel = endWaitsOnModel;
        EndTip = endTip;
        SpokenName = spokenName;
        // `Sign` reads every property and walks every list, so it must run after all the
        // assignments above.
        _signature = Sign();
    }

    /// <summary>The left line's end as a [0, 1] fraction (the ready copy of the model's place).</summary>
    public double ReadyEnd { get; }
    /// <summary>The right line's end as a [0, 1] fraction, never before <see cref="ReadyEnd"/>.</summary>
    public double TrainingEnd { get; }
    /// <summary>The work of the pass in a [0, 1] fraction.</summary>
    public double Head { get; }
    /// <summary>What the head of the line is.</summary>
    public PassageLineHead HeadKind { get; }
    /// <summary>Whether the compare has concluded.</summary>
    public bool Spent { get; }
    /// <summary>One mark where each copy of the model was ready.</summary>
    public IReadOnlyList<PassageLineTick> Ticks { get; }
    /// <summary>A dot for every copy of the model that was ready, with the talk about it.</summary>
    public IReadOnlyList<PassageLineDot> Versions { get; }
    /// <summary>The rest of the line's own words, each with the talk about it.</summary>
    public IReadOnlyList<PassageLineLabel> Labels { get; }
    /// <summary>Actual things to show at given places on the line, with the talk about each.</summary>
    public IReadOnlyList<PassageLineFigure> Figures { get; }
    /// <summary>The talk about what the head's mark is.</summary>
    public SetupTip HeadTip { get; }
    /// <summary>Whether the right end of the line carries its mark.</summary>
    public bool EndLit { get; }
    /// <summary>Whether the right end waits on the model rather than on engine work.</summary>
    public bool EndWaitsOnModel { get; }
    /// <summary>The talk about the right end's mark.</summary>
    public SetupTip EndTip { get; }
    /// <summary>The app a compare is being watched for, spoken by name.</summary>
    public string SpokenName { get; }

    /// <summary>Whether this is the same line as <paramref name="other"/> (same marks and words).</summary>
    public bool SameAs(PassageLineModel other) =>
        other is not null && string.Equals(_signature, other._signature, StringComparison.Ordinal);

    /// <summary>
    /// Joins the scalar values with '|' separators. Then it writes each tick, dot, label and figure
    /// in list order, with a leading letter and a closing ';'. The same items in a different order
    /// therefore give a different signature.
    /// </summary>
    private string Sign()
    {
        var text = new StringBuilder();
        // The invariant culture keeps the decimal point and the bool and enum text the same
        // whatever the machine's locale, so signatures compare the same everywhere.
        text.Append(CultureInfo.InvariantCulture,
            $"{ReadyEnd:0.####}|{TrainingEnd:0.####}|{Head:0.####}|{HeadKind}|{Spent}|{EndLit}|{EndWaitsOnModel}|{SpokenName}|");
        Append(text, HeadTip);
        Append(text, EndTip);
        foreach (var tick in Ticks)
        {
            // A tick counts only through its place and its `Small` flag.
            text.Append(CultureInfo.InvariantCulture,
                $"t{tick.At:0.####}{tick.Small};");
        }
        foreach (var dot in Versions)
        {
            // A dot counts only through its place, its row's `FileName` and its tip. Other values
            // on the row do not change the signature.
            text.Append(CultureInfo.InvariantCulture,
                $"d{dot.At:0.####}{dot.Row.FileName};");
            Append(text, dot.Tip);
        }
        foreach (var label in Labels)
        {
            text.Append(CultureInfo.InvariantCulture,
                $"l{label.Text}{label.State}{label.At:0.####}{label.AtTheEnd}{label.Priority};");
            Append(text, label.Tip);
        }
        foreach (var figure in Figures)
        {
            text.Append(CultureInfo.InvariantCulture,
                $"f{figure.Text}{figure.At:0.####}{figure.Faint}{figure.Align};");
            Append(text, figure.Tip);
        }
        return text.ToString();
    }

    /// <summary>
    /// Writes a tip as its heading, each of its lines in order with a '|' after each, and then its
    /// `Quiet` value followed by ';'.
    /// </summary>
    private static void Append(StringBuilder text, SetupTip tip)
    {
        text.Append(tip.Heading).Append('|');
        foreach (var line in tip.Lines)
        {
            text.Append(line).Append('|');
        }
        text.Append(tip.Quiet).Append(';');
    }

    /// <summary>
    /// The line while or before anything is being timed in the Passage: no
    /// marks, no words and no head, only the short line (the head sits at the
    /// far left).
    /// </summary>
    public static PassageLineModel Empty { get; } = new(
        readyEnd: 0.11,
        trainingEnd: 0.84,
        head: 0, PassageLineHead.None, false,
        Array.Empty<PassageLineTick>(), Array.Empty<PassageLineDot>(),
        Array.Empty<PassageLineLabel>(), Array.Empty<PassageLineFigure>(),
        new SetupTip(string.Empty, Array.Empty<string>(), null), false, false,
        new SetupTip(string.Empty, Array.Empty<string>(), null), string.Empty);
}

/// <summary>
/// A dot on the line where a copy of the model was ready.
/// </summary>
/// <param name="At">Where on the line it stands, as a [0, 1] fraction.</param>
/// <param name="Row">The checkpoint row the dot stands for.</param>
/// <param name="Tip">The talk about it.</param>
public sealed record PassageLineDot(double At, PassageCheckpointRow Row, SetupTip Tip);

/// <summary>
/// One part of the line's own talk, where it stands. Carries the talk for its
/// spot on the line and a priority for where it is put.
/// </summary>
/// <param name="Text">The words alone ("Looking at the model right now.").</param>
/// <param name="State">How far along the thing it says is.</param>
/// <param name="At">Where on the line it stands, as a [0, 1] fraction.</param>
/// <param name="AtTheEnd">Whether it stands at the end of the line rather
/// than at a spot of its own.</param>
/// <param name="Priority">Where the word is drawn when more than one could be
/// there.</param>
/// <param name="Tip">What it says about its thing.</param>
public sealed record PassageLineLabel(
    string Text, PassageLineLabelState State, double At, bool AtTheEnd,
    int Priority, SetupTip Tip);

/// <summary>
/// Something to draw on the line at a fraction, with its alignment.
/// <paramref name="Tip"/> is the talk about that thing.
/// </summary>
public sealed record PassageLineFigure(
    string Text, double At, bool Faint, PassageLineAlign Align, SetupTip Tip);
