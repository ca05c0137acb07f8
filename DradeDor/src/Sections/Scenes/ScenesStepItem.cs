/*
 * Holds one step of the path chooser as a bindable item. The step, title and position are fixed at
 * construction, and only the mark changes. Setting Mark raises change notifications for IsDone,
 * IsCurrent, IsAhead and SpokenName, so the view refreshes all of them together.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Sections.Scenes;

/// <summary>
/// One step of the path chooser: a step's place among the steps.
///
/// The marks never rest on colour alone. The accessible label and automation name are
/// bound in the view to <see cref="SpokenName"/>.
/// </summary>
public sealed partial class ScenesStepItem : ObservableObject
{
    /// <summary>
    /// Number counts from 1, which is what IsFirst tests for, and Of is the total step count.
    /// Nothing here checks that Number lies within 1..Of.
    /// </summary>
    internal ScenesStepItem(ScenesStep step, string title, int number, int of)
    {
        Step = step;
        Title = title;
        Number = number;
        Of = of;
    }

    public ScenesStep Step { get; }
    public string Title { get; }

    public int Number { get; }
    public int Of { get; }

    public bool IsFirst => Number == 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDone))]
    [NotifyPropertyChangedFor(nameof(IsCurrent))]
    [NotifyPropertyChangedFor(nameof(IsAhead))]
    [NotifyPropertyChangedFor(nameof(SpokenName))]
    private ScenesStepMark _mark;

    public bool IsDone => Mark == ScenesStepMark.Done;
    public bool IsCurrent => Mark == ScenesStepMark.Current;
    public bool IsAhead => Mark == ScenesStepMark.Ahead;

    /// <summary>
    /// The name a screen reader reads for this step — "Library folder, step 2 of 6, current".
    /// One definition, for the visible label and the automation name both.
    /// </summary>
    public string SpokenName => Mark switch
    {
        ScenesStepMark.Current =>
            string.Create(CultureInfo.InvariantCulture,
                $"{Title}, step {Number} of {Of}, current"),
        ScenesStepMark.Done =>
            string.Create(CultureInfo.InvariantCulture,
                $"{Title}, step {Number} of {Of}, done"),
        _ => string.Create(CultureInfo.InvariantCulture, $"{Title}, step {Number} of {Of}"),
    };
}
