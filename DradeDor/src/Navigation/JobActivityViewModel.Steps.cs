/*
 * The step count of a job's progress, for screens that say "Rendering 3/8", and the readings made
 * from the activity line: the error as said, and whether the percent was measured at all.
 */
using Calletec.Infrastructure.Jobs;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DradeDor.Navigation;

public sealed partial class JobActivityViewModel
{
    /// <summary>The step the job is on.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMeasuredProgress))]
    private int _step;

    /// <summary>How many steps the job has; 0 when it does not count steps.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMeasuredProgress))]
    private int _totalSteps;

    /// <summary>What the failed job said, or null while it has not failed.</summary>
    public string? Error => HasError ? Message : null;

    /// <summary>Whether the job reports a measured figure rather than only a phase.</summary>
    public bool HasMeasuredProgress => TotalSteps > 0 || Percent > 0;

    /// <summary>Takes the step count of <paramref name="progress"/>.</summary>
    public void Track(JobProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        Step = progress.Step;
        TotalSteps = progress.TotalSteps;
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(HasMeasuredProgress));
    }
}
