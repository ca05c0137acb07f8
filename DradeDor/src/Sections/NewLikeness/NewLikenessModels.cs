/*
 * Models the wizard's set slots and footer steps: a slot reports empty when it holds no
 * photograph, and each step item keeps fixed facts (step, title, place, total) alongside a
 * changeable Mark. The generated Mark property is the only state that moves. Each change to it
 * raises notifications for IsDone, IsCurrent, IsAhead and SpokenName, so bound footer views and
 * screen readers refresh together. SpokenName is built with the invariant culture, so its numbers
 * read the same whatever the operator's locale.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// A set slot that may hold nothing.
/// </summary>
public sealed record NewLikenessSetSlot(NewLikenessTileViewModel? Photograph)
{
    /// <summary>True when nothing has been placed in this slot.</summary>
    public bool IsEmpty => Photograph is null;
}

/// <summary>
/// One step in the wizard's footer — its words, its place, and how far along we are.
/// <para>
/// An observable because a step moves through three marks as the wizard advances (<see cref="Mark"/>).
/// </para>
/// </summary>
public sealed partial class NewLikenessStepItem : ObservableObject
{
    /// <summary>
    /// These values are read-only once set, so only Mark needs change notifications. For example, a
    /// step built with number 2 and of 4 reports IsFirst false and, when its Mark is Done, speaks
    /// "Title, step 2 of 4, done".
    /// </summary>
    internal NewLikenessStepItem(NewLikenessStep step, string title, int number, int of)
    {
        Step = step;
        Title = title;
        Number = number;
        Of = of;
    }

    /// <summary>Which step this is.</summary>
    public NewLikenessStep Step { get; }

    /// <summary>The phrase the footer names it by.</summary>
    public string Title { get; }

    /// <summary>Its place, counted from one.</summary>
    public int Number { get; }

    /// <summary>The total number of steps.</summary>
    public int Of { get; }

    /// <summary>Whether this is the first step.</summary>
    public bool IsFirst => Number == 1;

    /// <summary>Whether the wizard has finished with this step.</summary>
    public bool IsDone => Mark == NewLikenessStepMark.Done;

    /// <summary>Whether this is where the operator is now.</summary>
    public bool IsCurrent => Mark == NewLikenessStepMark.Current;

    /// <summary>Whether it is a step still to come.</summary>
    public bool IsAhead => Mark == NewLikenessStepMark.Ahead;

    /// <summary>
    /// What a screen reader reads for the step: its name, its place, and its state — for example
    /// "Choose, step 1 of 4, current", which a colour never could say alone.
    /// </summary>
    public string SpokenName =>
        Mark == NewLikenessStepMark.Current ? string.Create(CultureInfo.InvariantCulture, $"{Title}, step {Number} of {Of}, current")
        : Mark == NewLikenessStepMark.Done ? string.Create(CultureInfo.InvariantCulture, $"{Title}, step {Number} of {Of}, done")
        : string.Create(CultureInfo.InvariantCulture, $"{Title}, step {Number} of {Of}");

    /// <summary>Where the wizard is, relative to this step.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    [NotifyPropertyChangedFor(nameof(IsCurrent))]
    [NotifyPropertyChangedFor(nameof(IsAhead))]
    [NotifyPropertyChangedFor(nameof(SpokenName))]
    private NewLikenessStepMark _mark;
}
