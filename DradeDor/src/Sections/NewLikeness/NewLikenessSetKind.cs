/*
 * Holds the progress of one target set: how many photographs it holds, how many it wants and the
 * upper end of its span, plus two collections the view draws, the meter segments and the
 * photograph windows. Restate is the single entry point. It sets the counts and then reconciles
 * both collections in place, trimming from the end, appending, and replacing only entries whose
 * content changed, so untouched items keep their views. Every text and flag derives from Have,
 * Wanted and Most, and their change notifications name each dependent property so the bindings
 * refresh together.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Calletec.Core.Common;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// One target set, rendered as a group in its own right — a heading,
/// a meter of what the set holds, and one photograph window per slot
/// the target calls for.
/// </summary>
public sealed partial class NewLikenessSetKind : ObservableObject
{
    /// <summary>The set's windows, one per photograph it wants.</summary>
    public ObservableCollection<NewLikenessSetSlot> Slots { get; } = new ObservableCollection<NewLikenessSetSlot>();

    /// <summary>
    /// The meter's segments, one per photograph, in the order the meter
    /// draws them — held, then extra, then still wanted.
    /// </summary>
    public ObservableCollection<NewLikenessMeterSegment> Segments { get; }
        = new ObservableCollection<NewLikenessMeterSegment>();

    internal NewLikenessSetKind(Framing framing, string label, string heading, string description)
    {
        Framing = framing;
        Label = label;
        Heading = heading;
        Description = description;
    }

    /// <summary>The framing this set is grouped by.</summary>
    internal Framing Framing { get; }

    /// <summary>The grouping's name, spoken and shown.</summary>
    public string Label { get; }

    /// <summary>The grouping's heading as the panel shows it.</summary>
    public string Heading { get; }

    /// <summary>
    /// What the tooltip opens with: the grouping's wording for the
    /// photographs this set counts.
    /// </summary>
    public string Description { get; }

    /// <summary>The set's tally: “2 of 3” while it still needs some, “3, 1 extra” once it holds more than it wants.</summary>
    public string Tally => IsOver
        ? System.FormattableString.Invariant($"{Have}, {Have - Wanted} extra")
        : System.FormattableString.Invariant($"{Have} of {Wanted}");

    /// <summary>Whether the set holds every photograph it wants.</summary>
    public bool IsMet => Have >= Wanted;

    /// <summary>Whether the set is still missing some of what it wants.</summary>
    public bool IsShort => !IsMet;

    /// <summary>Whether the set is holding more photographs than it wants.</summary>
    public bool IsOver => Have > Wanted;

    /// <summary>Whether the set holds exactly what it wants.</summary>
    public bool ShowsMet => Have == Wanted;

    /// <summary>
    /// What the tally line reads beneath the meter: the gap while the
    /// set is short, and how far past what it wants it sits once it is
    /// over — <see langword="null"/> when it holds exactly what it
    /// wants.
    /// </summary>
    public string? Gap
    {
        get
        {
            // Short means Have is below Wanted. With Have 1 and Wanted 3 this reads "2 more
            // wanted. Add them on Choose."
            if (IsShort)
            {
                return System.FormattableString.Invariant($"{Wanted - Have} more wanted. Add them on Choose.");
            }

            // Past the short case Have is at least Wanted, so only over or exact remain. Exact
            // gives null, which SpokenTip uses to leave the gap out.
            return IsOver
                ? System.FormattableString.Invariant($"{Have - Wanted} more than needed. They will still train.")
                : null;
        }
    }

    /// <summary>The set's wanted span, spelled out.</summary>
    public string Range => System.FormattableString.Invariant($"{Wanted} to {Most} wanted");

    /// <summary>
    /// The upper end of the set's wanted span.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Range), nameof(SpokenTip))]
    public partial int Most { get; set; }

    /// <summary>
    /// Have drives every tally, flag and spoken text, so each of them is listed for notification.
    /// Range is absent because it reads only Wanted and Most.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tally), nameof(IsMet), nameof(IsShort), nameof(IsOver), nameof(ShowsMet),
                              nameof(Gap), nameof(Spoken), nameof(SpokenTip))]
    public partial int Have { get; set; }

    /// <summary>
    /// Wanted feeds the same dependents as Have, and also Range.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tally), nameof(IsMet), nameof(IsShort), nameof(IsOver), nameof(ShowsMet),
                              nameof(Gap), nameof(Range), nameof(Spoken), nameof(SpokenTip))]
    public partial int Wanted { get; set; }

    /// <summary>What the screen reads aloud for the set's progress: "Close-up, 2 of 3".</summary>
    public string Spoken => System.FormattableString.Invariant($"{Label}, {Tally}");

    /// <summary>
    /// The set's tooltip: its description, the gap when there is one,
    /// and its wanted span.
    /// </summary>
    public string SpokenTip => Gap == null
        ? System.FormattableString.Invariant($"{Description} {Range}.")
        : System.FormattableString.Invariant($"{Description} {Gap} {Range}.");

    /// <summary>
    /// Sets the counts and brings the meter and the windows in line
    /// with them. A window whose photograph did not change is kept, so
    /// it is not brought down and redrawn.
    /// </summary>
    internal void Restate(int have, int wanted, int most, System.Collections.Generic.IReadOnlyList<NewLikenessTileViewModel> photographs)
    {
        // The three counts are assigned one at a time, each raising its own notifications, before
        // the meter and the windows are reconciled.
        Have = have;
        Wanted = wanted;
        Most = most;
        RestateSegments(have, wanted);

        // There is one window per wanted photograph, never fewer than zero, so a negative wanted
        // empties the windows. Photographs beyond wanted get no window. With wanted 3 and two
        // photographs, the third window holds a null photograph.
        int desired = Math.Max(0, wanted);

        // Surplus windows are removed from the end, so the leading windows keep their positions.
        while (Slots.Count > desired)
        {
            Slots.RemoveAt(Slots.Count - 1);
        }

        for (int index = 0; index < desired; index++)
        {
            NewLikenessTileViewModel? image = index < photographs.Count ? photographs[index] : null;

            if (index < Slots.Count)
            {
                // Windows are compared by reference to the tile. A window is replaced rather than
                // changed, and only when a different tile, or null, now belongs at that index.
                if (!ReferenceEquals(Slots[index].Photograph, image))
                {
                    Slots[index] = new NewLikenessSetSlot(image);
                }
            }
            else
            {
                Slots.Add(new NewLikenessSetSlot(image));
            }
        }
    }

    /// <summary>
    /// Brings the meter's segments in line with the counts; a segment
    /// whose part did not change is kept.
    /// </summary>
    private void RestateSegments(int have, int wanted)
    {
        // The meter splits Have into the part within Wanted, the part beyond it and the part still
        // wanting. Have 5 and Wanted 3 give held 3, extra 2, unmet 0 and five segments. Have 1 and
        // Wanted 3 give held 1, extra 0, unmet 2 and three segments.
        int held = Math.Max(0, Math.Min(have, wanted));
        int extra = Math.Max(0, have - wanted);
        int unmet = Math.Max(0, wanted - have);
        int desired = held + extra + unmet;

        while (Segments.Count > desired)
        {
            Segments.RemoveAt(Segments.Count - 1);
        }

        for (int index = 0; index < desired; index++)
        {
            // The index alone picks the part, so a segment keeps its part whenever its index stays
            // on the same side of the held and held-plus-extra boundaries.
            NewLikenessMeterPart part = index < held
                ? NewLikenessMeterPart.Held
                : index < held + extra
                    ? NewLikenessMeterPart.Extra
                    : NewLikenessMeterPart.Wanted;

            if (index < Segments.Count)
            {
                // Only Part is compared, so an unchanged segment keeps its instance and the view
                // already drawn for it.
                if (Segments[index].Part != part)
                {
                    Segments[index] = new NewLikenessMeterSegment(part);
                }
            }
            else
            {
                Segments.Add(new NewLikenessMeterSegment(part));
            }
        }
    }
}

/// <summary>
/// One segment of a set's meter — a photograph the set holds, an extra
/// one, or one still wanted.
/// </summary>
public sealed record NewLikenessMeterSegment(NewLikenessMeterPart Part)
{
    /// <summary>
    /// At most one of these flags is true for a segment, giving the view one boolean per style.
    /// </summary>
    public bool IsHeld => Part == NewLikenessMeterPart.Held;
    public bool IsExtra => Part == NewLikenessMeterPart.Extra;
    public bool IsWanted => Part == NewLikenessMeterPart.Wanted;
}
