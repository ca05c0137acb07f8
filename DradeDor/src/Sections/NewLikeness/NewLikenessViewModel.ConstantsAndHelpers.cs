/*
 * Holds the new-likeness screen's fixed settings and the small helpers that carry background work
 * back to the screen. Progress from a running job or from a photograph tools install is posted
 * through _dispatcher rather than applied on the reporting thread. VideoArrival keeps the counts
 * for one batch of videos, and SetTally keeps the totals from one read of the set. The
 * training-place choices are shared static arrays, so the screen hands out one instance instead of
 * building a new array each time.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony.Passage;
using DradeDor.Sections.Settings;
using DradeDor.Sections.Work;
using DradeDor.Navigation;
using DradeDor.Wizard;
using Calletec.Core.Evaluation;
using Calletec.Infrastructure.Jobs;
using DradeDor.Sections.NewLikeness.WindowRecording;

namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel : ObservableObject, ICalletecCloudTrainWatch, IDisposable, INamesItsTab, IScreenWithSteps, IWindowRecordingHost
{
    /// <summary>The description of what the own pictures part still needs, composed from the
    /// current targets so the cards never restate a number by hand.</summary>
    public static string PicturesPartNeed { get; } = ComposePicturesPartNeed(new ReadinessTargets());

    /// <summary>
    /// The empty state before any folder is chosen, so a card renders an honest "need" line rather
    /// than nothing.
    /// </summary>
    private static readonly DatasetReadiness EmptyReadiness = new()
    {
        CompositionCounts = new CompositionCounts(),
        Targets = ReadinessTargets.Default,
    };

    /// <summary>How often an arrival is checked on.</summary>
    private static readonly TimeSpan ArrivalPoll = TimeSpan.FromMilliseconds(100);

    /// <summary>The two places a model can train, as the options radios offer them.</summary>
    private static readonly WhereTrainingRunsOption[] BothSides =
        [WhereTrainingRunsOption.ThisComputer, WhereTrainingRunsOption.RentedGpu];

    /// <summary>Only this computer can train here.</summary>
    private static readonly WhereTrainingRunsOption[] ThisComputerOnly = [WhereTrainingRunsOption.ThisComputer];

    /// <summary>Only the rented side can train here.</summary>
    private static readonly WhereTrainingRunsOption[] RentedGpuOnly = [WhereTrainingRunsOption.RentedGpu];

    /// <summary>Neither side fits, so the choice says so rather than offering a dead one.</summary>
    private static readonly WhereTrainingRunsOption[] NoSide = [];

    /// <summary>
    /// The line that closes an arrival for another likeness: its name, then what came of it.
    /// </summary>
    private static readonly System.Text.CompositeFormat OtherLikenessEnd =
        System.Text.CompositeFormat.Parse("For {0}: {1}");

    /// <summary>No rented cards to offer.</summary>
    private static readonly RentedCardOption[] NoRentedCards = [];

    /// <summary>
    /// How long the quiet period after a caption change is: long enough to coalesce the captioning-end
    /// churn into one tidy, short enough the picture looks settled soon after.
    /// </summary>
    internal static readonly TimeSpan RecaptionQuietPeriod = TimeSpan.FromMilliseconds(200);

    /// <summary>The offered tile sizes, smallest to largest — one place, so a keyboard step reads the ladder directly.
    /// </summary>
    internal static readonly ImmutableArray<int> TileSizes = ImmutableCollectionsMarshal.AsImmutableArray<int>([96, 124, 160, 200, 240, 300, 360]);

    /// <summary>How long the voice offer is kept.</summary>
    internal static readonly TimeSpan VoiceOfferKeptFor = TimeSpan.FromDays(1);

    /// <summary>
    /// Can be called from any thread. The lambda captures the snapshot and applies it once the
    /// dispatcher runs the posted work, so the caller never waits for the screen to update.
    /// </summary>
    private void PostProgress(JobProgress snapshot)
    {
        _dispatcher.Post(() => ApplyProgress(snapshot));
    }

    /// <summary>
    /// Counts for one batch of videos. Named and Videos are fixed when the batch is created, while
    /// the settable tallies are left open to be filled in afterwards.
    /// </summary>
    private sealed class VideoArrival
    {
        public VideoArrival(string named, int videos)
        {
            Named = named;
            Videos = videos;
            // Unread starts empty and has no setter, so entries are added to this one list rather
            // than the list being replaced.
            Unread = [];
        }

        public string Named { get; }

        public int Videos { get; }

        public int OtherPeople { get; set; }

        public int OverlayOnPerson { get; set; }

        public IntakeEnd? End { get; set; }

        /// <summary>What a video could not be used as when that was its end.</summary>
        public string? Failure { get; set; }

        public List<string> Unread { get; }

        public int Added { get; set; }

        public int AlreadyHere { get; set; }
    }

    /// <summary>
    /// Passes a photograph tools install's progress on to the screen.
    /// </summary>
    private sealed class PhotographToolsChooseProgress(NewLikenessViewModel owner) : IProgress<MaintenanceLiveProgress>
    {
        /// <summary>
        /// Ignores every report that is not a RuntimeRepairLive, so other maintenance progress
        /// never reaches the screen through this reporter.
        /// </summary>
        public void Report(MaintenanceLiveProgress value)
        {
            if (value is not RuntimeRepairLive live)
            {
                return;
            }

            // Posted rather than applied here, because Report may be called from a worker thread.
            owner._dispatcher.Post(() =>
            {
                // Checked when the posted work runs, not when the report arrives. A report that
                // lands after the install stops being tracked is dropped instead of redrawing
                // stale progress.
                if (!owner._photographToolsInstalling)
                {
                    return;
                }

                // When _photoToolsWatch is null, only the on-screen progress line below is
                // updated.
                owner._photoToolsWatch?.Update(live);
                owner.ShowPhotographToolsProgress(live.StatusText, live.Percent);
            });
        }
    }

    /// <summary>What one read of the set came to; the totals decide which copy the set reads as.</summary>
    private readonly record struct SetTally(
        int Total,
        int Missing,
        int Unusable,
        int Included,
        bool AnythingCanTrain,
        int KindsInTheSet,
        int FacingsInTheSet);
}
