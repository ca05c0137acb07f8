/*
 * What a screen that started a Calletec Cloud training tells the run screen that follows it: the
 * job it watches or keeps, the likeness's name, the line and status to show, the started bar, and
 * whether the job can still be stopped. Changes arrive as property changes.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Ceremony.Passage;

/// <summary>A Calletec Cloud training as the screen that started it watches it.</summary>
public interface ICalletecCloudTrainWatch : INotifyPropertyChanged
{
    /// <summary>Whether a training is in flight.</summary>
    bool HoldsATraining { get; }

    /// <summary>The job being watched, or null.</summary>
    string? WatchedJobId { get; }

    /// <summary>Whether the watched training was started by a press on that screen.</summary>
    bool WatchPressedHere { get; }

    /// <summary>A job no longer watched but kept until the person deals with it, or null.</summary>
    string? KeptJobId { get; }

    string? WatchedLikenessName { get; }

    /// <summary>The live line while a job is watched, or null.</summary>
    string? WatchLine { get; }

    string? WatchStatus { get; }

    bool ShowsStartedBar { get; }

    string? StartedBarMessage { get; }

    /// <summary>Whether the job that ended delivered a likeness.</summary>
    bool WatchDeliveredALikeness { get; }

    bool CanStopWatch { get; }

    IRelayCommand StopWatchCommand { get; }
}
