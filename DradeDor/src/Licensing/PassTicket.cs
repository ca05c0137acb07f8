using System.Linq;

namespace DradeDor.Licensing;

/// <summary>
/// The pass the user holds, in the words they see on the Pass page.
/// </summary>
/// <param name="Standing">Which standing the pass is in.</param>
/// <param name="Kind">
/// How the ticket is laid out. See <see cref="PassTicketKind"/>.
/// </param>
/// <param name="Name">The plan headline.</param>
/// <param name="Status">
/// The standing as a word - "Active", "Ended", "Not started", "Another computer". Empty when
/// there is no pass.
/// </param>
/// <param name="StatusIsGood">
/// Whether <see cref="Status"/> is shown in the colour meaning "good". True only for an active
/// pass; false for a spent pass, a pass that is not tied here, and one still to start.
/// </param>
/// <param name="Bound">
/// Whether the pass is tied to this computer, as short words. Empty when there is no pass. The
/// only pass kind live here is machine-bound, so this reads "Tied to this computer" for every
/// live pass; the "another computer" case is its own spent ticket.
/// </param>
/// <param name="Figure">
/// The headline the ticket leads with: for example "12 days left" for an active pass, the start
/// date for one not yet started, "No expiry" for one that never runs out, or empty when there is
/// no pass at all.
/// </param>
/// <param name="Ends">
/// One caption under the bar, written out whole - "Ends 20 June". Empty when the pass has no
/// end to speak of.
/// </param>
/// <param name="HasBar">
/// Whether the ticket has a validity bar at all: true for an active pass with an expiry date, and
/// for an ended one that had such a date.
/// </param>
/// <param name="ElapsedPercent">
/// How much of the pass's term has gone by, as a percentage from 0 to 100. Used to draw the
/// ticket's track bar. Zero when there is no term to track, 100 for an ended pass.
/// </param>
public sealed record PassTicket(
    PassStanding Standing,
    PassTicketKind Kind,
    string Name,
    string Status,
    bool StatusIsGood,
    string Bound,
    string Figure,
    string Ends,
    bool HasBar,
    double ElapsedPercent,
    bool ShowsToday,
    string StartLabel,
    string EndLabel,
    PassTip Tip)
{
    /// <summary>True when the user has no pass at all (no key activated here).</summary>
    public bool IsEmpty => Kind == PassTicketKind.Empty;

    /// <summary>True when a live pass is held.</summary>
    public bool IsLive => Kind == PassTicketKind.Live;

    /// <summary>True when the pass is spent: ended, in grace, or tied to another computer.</summary>
    public bool IsSpent => Kind == PassTicketKind.Spent;

    /// <summary>True when there is nothing to speak up for (any kind but Live).</summary>
    public bool IsQuiet => Kind != PassTicketKind.Live;

    /// <summary>True when a status word is shown in the coloured status row.</summary>
    public bool HasStatus => Status.Length > 0;

    /// <summary>True when the status is the ending / ended steel colour.</summary>
    public bool StatusIsEnded => Standing is PassStanding.Grace or PassStanding.Ended;

    /// <summary>True when there are words on whether the pass is tied to a computer.</summary>
    public bool HasBound => Bound.Length > 0;

    /// <summary>True when the headline figure has text.</summary>
    public bool HasFigure => Figure.Length > 0;

    /// <summary>
    /// The days remaining as a percentage of the term, for the track bar: 100 minus
    /// <see cref="ElapsedPercent"/>, or 0 unless a live pass has a bar.
    /// </summary>
    public double RemainingPercent => IsLive && HasBar
        ? 100.0 - ElapsedPercent
        : 0.0;

    /// <summary>True when a remaining-days percentage is meaningful (a live, still-running pass).</summary>
    public bool HasReading => RemainingPercent > 0;

    /// <summary>Where today's marker sits on the bar, as a fraction from 0 to 1.</summary>
    public double TodayAt => ElapsedPercent / 100.0;

    /// <summary>
    /// The ticket read as one sentence, which is how the screen reader speaks it: the headline,
    /// the standing and whether it is tied here, then the figure and the end. Empty groups are
    /// left out.
    /// </summary>
    public string Spoken
        => string.Join(", ", new[] { "Calletec pass", Name, Status, Bound, Figure, Ends }
            .Where(s => s.Length > 0));
}
