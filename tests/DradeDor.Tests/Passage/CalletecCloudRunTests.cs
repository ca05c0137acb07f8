/*
 * Checks that the cloud run view model mirrors a watch object. It reads the likeness name and the
 * current line from the watch at construction, passes Stop on to the watch's command, and switches
 * to its ended state when the watch's properties change. The fake watch is an ObservableObject
 * whose generated properties raise PropertyChanged, so setting them in the test drives the run
 * screen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony.Passage;

namespace DradeDor.Tests.Passage;

/// <summary>The Calletec Cloud run screen: it follows the new-likeness screen's watch of that training.</summary>
public sealed partial class CalletecCloudRunTests
{
    private sealed partial class Watch : ObservableObject, ICalletecCloudTrainWatch
    {
        /// <summary>
        /// The ObservableProperty fields generate notifying WatchedJobId, WatchLine and
        /// WatchDeliveredALikeness properties. The job id matches the one the run is built with.
        /// </summary>
        [ObservableProperty] private string? _watchedJobId = "job-1";
        [ObservableProperty] private string? _watchLine = "Learning, step 40 of 100.";
        [ObservableProperty] private bool _watchDeliveredALikeness;
        public int Stops { get; private set; }
        public bool HoldsATraining => WatchedJobId is not null;
        public bool WatchPressedHere => true;
        public string? KeptJobId => null;
        public string? WatchedLikenessName => "Ada";
        public string? WatchStatus => "Trained.";
        public bool ShowsStartedBar => false;
        public string? StartedBarMessage => null;
        public bool CanStopWatch => WatchedJobId is not null;
        /// <summary>
        /// Each read builds a new RelayCommand, but every one increments the same Stops counter.
        /// </summary>
        public IRelayCommand StopWatchCommand => new RelayCommand(() => Stops++);
    }

    [Fact]
    public void The_run_screen_mirrors_the_watch_stops_through_it_and_ends_with_the_likeness()
    {
        var watch = new Watch();
        using var run = new CalletecCloudRunViewModel(watch, "job-1");

        Assert.Equal("Ada", run.LikenessName);
        Assert.Equal("Learning, step 40 of 100.", run.Sentence);
        Assert.Equal(CalletecCloudRunViewModel.TrainingWord, run.StatusWord);
        run.StopCommand.Execute(null);
        Assert.Equal(1, watch.Stops);

        // The delivered flag is set before WatchedJobId is cleared. Once the id is null,
        // HoldsATraining and CanStopWatch both turn false on the watch.
        watch.WatchDeliveredALikeness = true;
        watch.WatchedJobId = null;

        Assert.True(run.HasEnded);
        Assert.True(run.EndedWithALikeness);
        Assert.False(run.CanStop);
        Assert.Equal(CalletecCloudRunViewModel.TrainedWord, run.StatusWord);
        Assert.Equal("Trained.", run.Sentence);
    }
}
