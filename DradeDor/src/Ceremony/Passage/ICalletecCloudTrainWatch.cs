/*
 * The one watch this app keeps over a Calletec Cloud training: the job it follows or still keeps,
 * the likeness's name, its live line and status, the started bar, and the single stop.
 * NewLikenessViewModel implements it; CalletecCloudRunViewModel mirrors it.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DradeDor.Ceremony.Passage;

public interface ICalletecCloudTrainWatch : INotifyPropertyChanged
{
    bool HoldsATraining { get; }
    string? WatchedJobId { get; }
    bool WatchPressedHere { get; }
    string? KeptJobId { get; }
    string? WatchedLikenessName { get; }
    string? WatchLine { get; }
    string? WatchStatus { get; }
    bool ShowsStartedBar { get; }
    string? StartedBarMessage { get; }
    bool WatchDeliveredALikeness { get; }
    bool CanStopWatch { get; }
    IRelayCommand StopWatchCommand { get; }
}
