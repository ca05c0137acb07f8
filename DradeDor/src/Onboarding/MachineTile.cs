/*
 * Describes the machine-readiness tiles as bindable data. Each tile carries a label plus a figure,
 * detail, word, mark, gauge, tip and note, which Read sets in one pass, and derived flags and
 * spoken texts follow through change notifications. Gauges and tips define value equality, so the
 * toolkit's generated setters raise no notification when an equal value is assigned again. A tile
 * may also carry a choice box whose Picked setter hands each pick to a callback and then posts a
 * repaint through the UI dispatcher.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Controls;
using DradeDor.Navigation;

namespace DradeDor.Onboarding;

/// <summary>
/// A marker on a gauge: its position, its label and optionally what it means.
/// </summary>
public sealed record MachineGaugeLine(double At, string Label, string? Meaning = null)
{
    /// <summary>
    /// The meaning is appended after a space, so label "8 GB" with meaning "minimum" reads "8 GB
    /// minimum".
    /// </summary>
    public string Words => Meaning is null ? Label : Label + " " + Meaning;
}

/// <summary>The limits of the capacity the machine offers.</summary>
public sealed class MachineGauge : IEquatable<MachineGauge>
{
    public MachineGauge(double percent, IReadOnlyList<MachineGaugeLine> lines, double trackEnd = 1.0)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // Out-of-range inputs are clamped rather than rejected: percent 120 becomes 100 and
        // trackEnd 1.4 becomes 1, giving RestPercent 0.
        Percent = Math.Clamp(percent, 0.0, 100.0);
        Lines = lines;
        TrackEnd = Math.Clamp(trackEnd, 0.0, 1.0);
    }

    /// <summary>The fill position, 0-100.</summary>
    public double Percent { get; }

    /// <summary>The markers along the bar.</summary>
    public IReadOnlyList<MachineGaugeLine> Lines { get; }

    /// <summary>Where the track ends, 0-1 from the left.</summary>
    public double TrackEnd { get; }

    /// <summary>True when the track stops short of the full width.</summary>
    public bool HasRest => TrackEnd < 1.0;

    /// <summary>The width past the track, 0-100.</summary>
    public double RestPercent => (1.0 - TrackEnd) * 100.0;

    /// <summary>
    /// Markers are compared item by item with record equality, so two gauges built from separate
    /// but equal lists are equal, and reassigning such a gauge to a tile raises no change.
    /// </summary>
    public bool Equals(MachineGauge? other) =>
        other is not null
        && Percent.Equals(other.Percent)
        && TrackEnd.Equals(other.TrackEnd)
        && Lines.SequenceEqual(other.Lines);

    public override bool Equals(object? obj) => Equals(obj as MachineGauge);

    // Lines.Count rather than the lines themselves; equal gauges still hash equally.
    public override int GetHashCode() =>
        HashCode.Combine(Percent, TrackEnd, Lines.Count);
}

/// <summary>
/// The help column's text for a tile: a heading, its lines and a quieter closing line.
/// </summary>
public sealed record SetupTip(string Heading, IReadOnlyList<string> Lines, string? Quiet)
{
    /// <summary>
    /// Replaces the record's generated equality, which would compare the Lines list by reference,
    /// with an ordinal item-by-item comparison.
    /// </summary>
    public bool Equals(SetupTip? other) =>
        other is not null
        && string.Equals(Heading, other.Heading, StringComparison.Ordinal)
        && string.Equals(Quiet, other.Quiet, StringComparison.Ordinal)
        && Lines.SequenceEqual(other.Lines, StringComparer.Ordinal);

    /// <summary>
    /// Hashes the line count rather than the lines, so tips that are equal under the comparison
    /// above always hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Heading, Quiet, Lines.Count);
}

/// <summary>
/// One element of the offer's machine group: its name, the measured figure,
/// optionally a detail, a word, a gauge, a named choice, a note, and the help
/// column's tip.
/// </summary>
/// <remarks>
/// The tile <i>names</i> its element (figure, detail, word, gauge, choice, tip, note)
/// and the control reads those names and owns how each looks.
/// </remarks>
public sealed partial class MachineTile : ObservableObject
{
    /// <param name="label">The stable, unfigured headline of the element.</param>
    public MachineTile(string label)
    {
        // Null, empty and whitespace labels are rejected, because Label leads SpokenName and never
        // changes afterwards.
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        Label = label;
    }

    /// <summary>The stable, unfigured headline of the element.</summary>
    public string Label { get; }

    /// <summary>
    /// SpokenName uses the raw detail, while DetailTip and DetailShown depend on DetailIsPath as
    /// well, so a change to either field must notify both of them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SpokenName), nameof(DetailTip), nameof(DetailShown))]
    private string? _detail;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DetailTip), nameof(DetailShown))] private bool _detailIsPath;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SpokenName), nameof(HasNote))] private string? _note;
    /// <summary>
    /// The figure starts empty and empty parts drop out of SpokenName, so label "Memory", figure
    /// "16 GB" and word "Enough" speak as "Memory, 16 GB, Enough".
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SpokenName))] private string _figure = string.Empty;
    /// <summary>The tile as one spoken element: the label first, then whichever figure, detail, word and note it carries.</summary>
    public string SpokenName => string.Join(", ", new[] { Label, Figure, Detail, Word, Note }.Where(part => !string.IsNullOrEmpty(part)));
    /// <summary>The help column as one spoken text: heading, lines and quiet line, skipping empty parts.</summary>
    public string SpokenHelp => string.Join(" ", new[] { Tip.Heading }.Concat(Tip.Lines).Append(Tip.Quiet).Where(part => !string.IsNullOrEmpty(part)));
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SpokenName), nameof(HasWord))] private string? _word;
    /// <summary>
    /// IsGood, IsWarn and IsError all read this one mark, so at most one of them is true at a time.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGood), nameof(IsWarn), nameof(IsError))] private MachineMark _mark;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGauge), nameof(FirstMarkWords), nameof(LastMarkWords))] private MachineGauge? _gauge;
    /// <summary>
    /// The tip starts empty so SpokenHelp has a tip to read before the first Read; its empty
    /// heading and null quiet line drop out of the spoken text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SpokenHelp))] private SetupTip _tip = new(string.Empty, Array.Empty<string>(), null);
    /// <summary>A choice a human makes that is not a truth about the machine; null where nothing is put to a human.</summary>
    public MachineTileChoice? Choice { get; internal set; }

    public bool IsGood => Mark == MachineMark.Good;
    public bool IsWarn => Mark == MachineMark.Warn;
    /// <summary>A clear no.</summary>
    public bool IsError => Mark == MachineMark.Error;

    public bool HasWord => Word is not null;
    public bool HasGauge => Gauge is not null;
    /// <summary>The words of a gauge's two ends. Null where there is no gauge or no such marker.</summary>
    public string? FirstMarkWords => Gauge is { Lines.Count: > 0 } gauge ? gauge.Lines[0].Words : null;
    /// <summary>
    /// This needs two markers, so a gauge with one marker shows that marker's words only as the
    /// first mark, and this stays null instead of repeating it.
    /// </summary>
    public string? LastMarkWords => Gauge is { Lines.Count: > 1 } gauge ? gauge.Lines[^1].Words : null;
    public bool HasNote => !string.IsNullOrEmpty(Note);
    /// <summary>
    /// A path detail gets no tooltip; its text is shown through DetailShown instead.
    /// </summary>
    public string? DetailTip => DetailIsPath ? null : Detail;
    /// <remarks><see cref="CopyablePath.DisplayTextFor"/> is the seam every path on a tile goes through.</remarks>
    public string? DetailShown => DetailIsPath ? CopyablePath.DisplayTextFor(Detail) : Detail;

    /// <summary>
    /// Sets every element at once. Leaving out note clears any earlier note, and each setter raises
    /// its notifications only when its value actually changed.
    /// </summary>
    internal void Read(string figure, string? detail, string? word, MachineMark mark, MachineGauge? gauge, SetupTip tip, string? note = null)
    {
        Figure = figure;
        Detail = detail;
        Word = word;
        Mark = mark;
        Gauge = gauge;
        Tip = tip;
        Note = note;
    }
}

/// <summary>
/// A tile's choice box: its heading, the items to pick from and whether the
/// pick list is shown.
/// </summary>
public sealed partial class MachineTileChoice : ObservableObject
{
    /// <summary>
    /// Receives each non-null pick; the choice box keeps no record of what was picked.
    /// </summary>
    private readonly Action<object> _pick;
    private readonly IUiDispatcher _dispatcher;

    internal MachineTileChoice(string name, Action<object> pick, IUiDispatcher dispatcher)
    {
        Name = name;
        _pick = pick;
        _dispatcher = dispatcher;
    }

    /// <summary>The group's heading in full.</summary>
    public string Name { get; }

    public object? Picked
    {
        // Always reads null, so the bound selection never holds a value between picks.
        get => null;
        set
        {
            // A null write, such as a cleared selection, is ignored and never reaches the
            // callback.
            if (value is null)
            {
                return;
            }
            _pick(value);
            // Repaint the face: the getter always reads null, so nothing
            // repaints until told.
            _dispatcher.Post(() => OnPropertyChanged(nameof(Picked)));
        }
    }

    /// <summary>
    /// The items to pick from and whether the pick list shows are plain observable state that
    /// whoever builds the choice sets.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<object> _items = Array.Empty<object>();

    [ObservableProperty]
    private bool _isShown;
}
