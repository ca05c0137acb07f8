/*
 * Imports a mixed list of paths into the draft: frames are taken from each accepted video,
 * examined as promised files, then still images are examined, and all resulting photographs are
 * absorbed together. Each stage runs only if every earlier stage ended as completed, so a user
 * stop skips everything after it. A shared stop handle from BeginStoppableRead covers the reads,
 * and progress snapshots are posted through the dispatcher to ApplyProgress. The finally block
 * runs on every exit after setup, handing over examined copies and clearing the importing state.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony;
using DradeDor.Ceremony.Passage;
using DradeDor.Navigation;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Work;
using DradeDor.Wizard;
using Calletec.Core.Analysis;
using Calletec.Core.Common;
using Calletec.Core.Consent;
using Calletec.Core.Evaluation;
using Calletec.Core.Safeguards;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Processes;

namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel
: ObservableObject, ICalletecCloudTrainWatch, IDisposable, INamesItsTab, IScreenWithSteps, IWindowRecordingHost
{
   public async Task BeginImportPathsAsync(IReadOnlyList<string> paths)
   {
      ArgumentNullException.ThrowIfNull(paths);
      // A call while an import is running returns without effect.
      if (IsImporting) return;
      if (RefuseUnlessAgreed()) return;
      _lastExamineFolder = null;
      _lastExaminePaths = paths;
      BeginGesture();
      // With no intake root the user gets an outcome message, not a failure, and the method
      // returns before IsImporting is set.
      if (_intake.IntakeRoot is null)
      {
         ImportFailure = null;
         ImportOutcome
         = "Photographs added this way need a chosen data root to live under.";
         RaiseWhatArrived();
         return;
      }
      // Each path lands in exactly one list; with paths a, b, c where only a is an accepted video,
      // videos holds a and images holds b and c.
      var videos = paths.Where(VideoFormats.IsAccepted).ToList();
      var images = paths.Where(path => !VideoFormats.IsAccepted(path)).ToList();
      // One video is named by its leaf; any other count becomes a phrase such as "3 videos".
      var named = videos.Count == 1
      ? PathLeaf.Of(videos[0])
      : string.Create(CultureInfo.InvariantCulture, $"{videos.Count} videos");
      IsImporting = true;
      ImportPercent = 0;
      EnterPhase(ComposeTakingFramesPhrase(named));
      using var examineTelemetry
      = NewLikenessTelemetry.StartWait("newlikeness.arrival", paths.Count);
      var progress = new SynchronousProgress<JobProgress>(snapshot
      => _dispatcher.Post(() => ApplyProgress(snapshot)));
      var videoArrival = new VideoArrival(named, videos.Count);
      IReadOnlyList<DraftImage> examined = [];
      var stop = BeginStoppableRead();
      try
      {
         var frames = new List<VideoFrame>();
         foreach (var path in videos)
         {
            var took = await _intake.TakeFramesAsync(
            path, progress, stop).ConfigureAwait(true);
            videoArrival.OtherPeople += took.OtherPeople;
            videoArrival.OverlayOnPerson += took.OverlayOnPerson;
            frames.AddRange(took.Frames);
            // An end other than completed, such as a stop, halts the loop and is stored, which
            // makes the checks below skip both examining stages.
            if (took.End is not IntakeEnd.Completed)
            {
               videoArrival.End = took.End;
               break;
            }
            // A failure on a completed read does not stop the loop; the leaf is listed as unread
            // and ??= keeps only the first failure.
            if (took.Failure is not null)
            {
               videoArrival.Unread.Add(PathLeaf.Of(path));
               videoArrival.Failure ??= took.Failure;
            }
         }
         videoArrival.End ??= IntakeEnd.Completed;
         var fromVideos = new PhotographIntakeOutcome(
         [], [], IntakeEnd.Completed, null);
         if (videoArrival.End is IntakeEnd.Completed && frames.Count > 0)
         {
            using var framesTelemetry
            = NewLikenessTelemetry.StartWait(
            "newlikeness.examine", frames.Count);
            fromVideos = await _intake.IntakePromisedAsync(_draft.SubjectClass,
            _draft.TrainingSettings.Resolution,
            [.. frames.Select(frame => new PromisedFile(
            frame.Bytes, frame.Extension, frame.Stem))],
            progress, stop).ConfigureAwait(true);
         }
         var fromFiles = new PhotographIntakeOutcome(
         [], [], IntakeEnd.Completed, null);
         if (videoArrival.End is IntakeEnd.Completed
         && fromVideos.End is IntakeEnd.Completed && images.Count > 0)
         {
            using var pictureTelemetry
            = NewLikenessTelemetry.StartWait(
            "newlikeness.examine", images.Count);
            fromFiles = await _intake.IntakeAllAsync(_draft.SubjectClass,
            _draft.TrainingSettings.Resolution, images,
            progress, stop).ConfigureAwait(true);
         }
         examined = fromVideos.Photographs.Concat(
         fromFiles.Photographs).ToArray();
         // The stoppable read ends before absorbing; finally repeats the call for paths that throw
         // earlier.
         EndStoppableRead();
         // If disposed during the awaits, the method returns here; finally still runs but the
         // closing raise is skipped.
         if (_disposed) return;
         // Existing paths are taken before absorbing, ignoring case; five video photographs with
         // two paths already present give Added 3 and AlreadyHere 2.
         var before = new HashSet<string>(from image in _draft.Images
         select image.Path, StringComparer.OrdinalIgnoreCase);
         videoArrival.Added = fromVideos.Photographs.Count(photograph
         => !before.Contains(photograph.Path));
         videoArrival.AlreadyHere
         = fromVideos.Photographs.Count - videoArrival.Added;
         RecordFrameSources(fromVideos.Photographs, frames);
         await AbsorbAsync(examined).ConfigureAwait(true);
         SayWhatTheVideosCameTo(videoArrival, fromVideos, fromFiles,
         images.Count);
         // Voice is offered only when every video was read to completion.
         if (videoArrival.End is IntakeEnd.Completed)
            OfferVoiceFromVideos(videos);
      }
      catch (Exception x) when (x is InvalidOperationException
      or IOException or UnauthorizedAccessException
      or JsonException)
      {
         RememberExamineFailure(x);
      }
      finally
      {
         PhotographCopies.HandedOver(examined);
         EndStoppableRead();
         IsImporting = false;
         ImportPercent = 0;
         LeavePhase();
      }
      RaiseWhatArrivedUnlessGone();
   }
}
