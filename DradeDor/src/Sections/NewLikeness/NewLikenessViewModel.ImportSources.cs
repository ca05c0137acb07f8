/*
 * Gathers photographs into the screen through several entry paths (files promised by a drag,
 * clipboard contents, pictures the window draws, bytes made on demand and fetched addresses) and
 * turns each result into one sentence shown as `ImportOutcome` or `ImportFailure`. Every path
 * keeps the same order: refuse while `IsImporting` or when `RefuseUnlessAgreed` says no, call
 * `BeginGesture`, require an intake root, mark the screen busy and enter a phase, open a stoppable
 * read, run `_intake`, end the read, stop if disposed, hand the photographs to `AbsorbAsync`, and
 * report. The `finally` blocks always hand the copies over, end the read, clear the busy flags and
 * leave the phase. A blocking failure replaces the outcome text, and a failure already shown stops
 * any later outcome from being written over it. The explicit `ICalletecCloudTrainWatch` members
 * expose the screen's cloud training state read-only.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony;
using DradeDor.Ceremony.Passage;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Work;
using DradeDor.Wizard;
using Calletec.Core.Evaluation;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Velopack;

namespace DradeDor.Sections.NewLikeness
{
	/// <summary>
	/// The one screen that brings a likeness into being. Its photographs arrive by several roads:
	/// dropped files, clipboard paste, pictures the window draws and addresses that are fetched.
	/// Every road runs the same intake, so the screen says the same things about what arrived
	/// whichever road it took.
	/// </summary>
	public sealed partial class NewLikenessViewModel : ObservableObject, ICalletecCloudTrainWatch, IDisposable, INamesItsTab, IScreenWithSteps, IWindowRecordingHost
	{
		/// <summary>
		/// States, honestly, what a take of "accepting video" photographs came to. A film that yielded
		/// nothing is never counted as having arrived useless, because it produced no photographs at
		/// all — and it is never hidden, because a video Calletec read to the end and could not use is
		/// exactly the thing the operator needs to hear. The counts are formatted in the invariant
		/// culture, which is what this screen reports in.
		/// </summary>
		private void SayWhatTheVideosCameTo(VideoArrival reading, PhotographIntakeOutcome fromFrames, PhotographIntakeOutcome fromFiles, int photographsOffered)
		{
			// True only when neither the frames nor the files produced a single photograph.
			bool arrivedEmpty = fromFrames.Photographs.Count == 0 && fromFiles.Photographs.Count == 0;
			// Also true when no videos were read and none were listed as unread, since both counts
			// are then zero.
			bool everyVideoServedNothing = reading.Unread.Count == reading.Videos;
			// The first non-null wins: the frames' failure, then the files' failure, then a
			// timeout from any of the three, and last the reading's own failure. That last one
			// counts only when nothing arrived, no photographs were offered and every video went
			// unread, so a video failure never blocks photographs that did come in.
			string? blocking = fromFrames.Failure
				?? fromFiles.Failure
				?? (reading.End == IntakeEnd.TimedOut || fromFrames.End == IntakeEnd.TimedOut || fromFiles.End == IntakeEnd.TimedOut
					? "The photograph reader stopped answering, so Calletec stopped reading these photographs."
					: null)
				?? (arrivedEmpty && photographsOffered == 0 && everyVideoServedNothing ? reading.Failure : null);
			// A blocking reason clears the outcome, so the screen shows only the failure.
			if (blocking is not null)
			{
				ImportOutcome = null;
				ImportFailure = blocking;
				return;
			}

			// A failure set earlier in the gesture stays on screen, and nothing below overwrites
			// it.
			if (ImportFailure is not null)
			{
				return;
			}

			// Timeouts have already returned above, so this only chooses between Stopped and
			// Finished; any one of the three stopping counts as stopped.
			IntakeEnd ended = reading.End == IntakeEnd.Stopped || fromFrames.End == IntakeEnd.Stopped || fromFiles.End == IntakeEnd.Stopped
				? IntakeEnd.Stopped
				: IntakeEnd.Completed;
			if (ended == IntakeEnd.Stopped)
			{
				// A stop reports only the stop, with wording that depends on whether anything
				// arrived.
				ImportOutcome = arrivedEmpty ? StoppedBeforeAnyReadPhrase : StoppedPhrase;
				return;
			}

			// The sentence already on screen is read before this method replaces it, so it can be
			// kept at the end.
			string? carried = ImportOutcome;
			List<string> lines = new(capacity: 5);
			// The counts sentence is left out when every video was unread, because it would have
			// nothing to count.
			if (!everyVideoServedNothing)
			{
				lines.Add(ComposeVideoOutcome(reading.Named, reading.Added, reading.AlreadyHere, reading.OtherPeople, reading.OverlayOnPerson));
			}
			// The reading's own reason follows the unread notice, except when it is exactly the
			// generic sentence compared here.
			if (ComposeVideosNotReadNotice(reading.Unread) is { } videosLine)
			{
				lines.Add(videosLine);
				if (reading.Failure is { } reason && !string.Equals(reason, "Calletec could not take photographs from that video.", StringComparison.Ordinal))
				{
					lines.Add(reason);
				}
			}
			if (ComposeFaultedNotice(fromFiles.Faulted) is { } faultedLine)
			{
				lines.Add(faultedLine);
			}

			// What offered itself like a photograph is not only what arrived, so this names the
			// shortfall of the files against what they offered.
			string? shortfall = ComposeIntakeOutcome(
				fromFiles.Photographs.Count,
				photographsOffered - fromFiles.Faulted.Count);
			// Worked example: 5 offered, 1 faulted and 3 taken gives "Calletec took in 3 of these 4
			// files."; 4 taken of 4 gives no sentence.
			if (shortfall is not null)
			{
				lines.Add(shortfall);
			}
			// The earlier sentence is carried forward only when this intake added something,
			// whether from the videos or from the files.
			if (reading.Added + fromFiles.Photographs.Count > 0 && carried is not null)
			{
				lines.Add(carried);
			}

			// When nothing new was composed, the earlier sentence stays as it was, or stays null.
			ImportOutcome = lines.Count > 0 ? string.Join(' ', lines) : carried;
		}

		/// <summary>
		/// A sentence about what a drop offered and Calletec could not take; <see langword="null"/>
		/// when nothing was offered or everything offered was taken.
		/// </summary>
		internal static string? ComposeIntakeOutcome(int taken, int offered)
		{
			// Zero or negative offers, or taking at least as many as were offered, mean there is
			// nothing to report. The negative case can occur because callers subtract named files
			// from the offer.
			if (offered <= 0 || taken >= offered)
			{
				return null;
			}

			// Example: taken 0 of 1 gives the single-file sentence, 0 of 4 gives "None of these 4
			// files…", and 2 of 4 gives "Calletec took in 2 of these 4 files."
			return taken == 0
				? offered == 1
					? "That file is not a photograph Calletec reads."
					: string.Create(CultureInfo.InvariantCulture, $"None of these {offered} files are photographs Calletec reads.")
				: string.Create(CultureInfo.InvariantCulture, $"Calletec took in {taken} of these {offered} files.");
		}

		/// <summary>
		/// A sentence naming the files whose reading stopped the photograph reader.
		/// </summary>
		internal static string? ComposeFaultedNotice(IReadOnlyList<string> names)
		{
			ArgumentNullException.ThrowIfNull(names);
			// The count chooses "it" or "them"; an empty list gives no sentence.
			return names.Count switch
			{
				0 => null,
				1 => string.Create(CultureInfo.InvariantCulture, $"{NameThem(names)} stopped the photograph reader, so Calletec left it out."),
				_ => string.Create(CultureInfo.InvariantCulture, $"{NameThem(names)} stopped the photograph reader, so Calletec left them out.")
			};
		}

		/// <summary>
		/// A sentence naming the files of a drop that could not be read as photographs, so a drop the
		/// operator believed held three pictures and closed with two says which name it never took.
		/// </summary>
		internal static string? ComposeUnreadNotice(IReadOnlyList<string> names)
		{
			ArgumentNullException.ThrowIfNull(names);
			// Every name is passed to `NameThem`, so a long list is shortened to the first two
			// names and a count.
			return names.Count == 0
				? null
				: string.Create(CultureInfo.InvariantCulture, $"{NameThem(names)} could not be read from the drop.");
		}

		/// <summary>
		/// Reports what a file intake produced. Files that stopped the reader and files that could
		/// not be read are named, a shortfall is counted, and when photographs arrived the sentence
		/// already shown is kept after the new ones.
		/// </summary>
		private void SayWhatTheFilesCameTo(PhotographIntakeOutcome outcome, int offered, IReadOnlyList<string> unread)
		{
			// Only a failure or a timeout blocks; a stopped read is reported as an outcome further
			// down.
			string? blocking = outcome.Failure
				?? (outcome.End == IntakeEnd.TimedOut
					? "The photograph reader stopped answering, so Calletec stopped reading these photographs."
					: null);
			if (blocking is not null)
			{
				ImportOutcome = null;
				ImportFailure = blocking;
				return;
			}

			// An earlier failure in the same gesture is left as shown.
			if (ImportFailure is not null)
			{
				return;
			}

			int taken = outcome.Photographs.Count;
			List<string> lines = new(capacity: 4);
			// The stop phrase depends on whether any photograph made it in before the stop.
			if (outcome.End == IntakeEnd.Stopped)
			{
				lines.Add(taken > 0 ? StoppedPhrase : StoppedBeforeAnyReadPhrase);
			}

			if (ComposeFaultedNotice(outcome.Faulted) is { } faultedLine)
			{
				lines.Add(faultedLine);
			}

			if (ComposeUnreadNotice(unread) is { } unreadLine)
			{
				lines.Add(unreadLine);
			}

			// A stopped read left the remaining files untried, so they are not counted as a
			// shortfall.
			if (outcome.End != IntakeEnd.Stopped)
			{
				// What is already named above is left out, so only the rest of the shortfall is counted.
				string? shortfall = ComposeIntakeOutcome(
					taken,
					offered - outcome.Faulted.Count - unread.Count);
				if (shortfall is not null)
				{
					lines.Add(shortfall);
				}
			}

			// With nothing new to say, `ImportOutcome` is left untouched and the carried sentence
			// is not appended.
			if (lines.Count == 0)
			{
				return;
			}

			// The earlier sentence follows the new ones only when this intake took at least one
			// photograph.
			if (taken > 0 && ImportOutcome is { } carried)
			{
				lines.Add(carried);
			}

			ImportOutcome = string.Join(' ', lines);
		}

		/// <summary>
		/// Reads the files an external drag promised once the drop told us it was over, and passes
		/// them through the same intake every other road into this screen uses.
		/// </summary>
		internal async Task AbsorbPromisedAsync(PromisedFiles promised)
		{
			// A null promise throws before any state changes.
			ArgumentNullException.ThrowIfNull(promised);
			// One taking of photographs at a time, as on every other road into this screen.
			if (IsImporting || RefuseUnlessAgreed())
			{
				return;
			}

			BeginGesture();
			// Without an intake root nothing can be stored. This is reported as an outcome rather
			// than a failure, and `IsImporting` is never set.
			if (_intake.IntakeRoot is null)
			{
				ImportFailure = null;
				ImportOutcome = "Photographs added this way need a chosen data root to live under.";
				RaiseWhatArrived();
				return;
			}

			if (promised.Files.Count == 0)
			{
				// A drop that carried no readable file still says what it could not take.
				ImportFailure = null;
				// Example: 3 offered and all 3 unread gives the unread notice and an offer of 0,
				// so no shortfall sentence; 3 offered and 1 unread gives the notice plus "None of
				// these 2 files…".
				string?[] findings =
				[
					ComposeUnreadNotice(promised.Unread),
					ComposeIntakeOutcome(0, promised.Offered - promised.Unread.Count)
				];
				// When neither sentence applies, the generic nothing-in-the-drop phrase is shown,
				// so the screen never stays silent.
				ImportOutcome = findings.Any(line => line is not null)
					? string.Join(' ', findings.OfType<string>())
					: NothingInTheDropPhrase;
				RaiseWhatArrived();
				return;
			}

			// From here on the `finally` below is responsible for clearing the busy flag and the
			// percent.
			IsImporting = true;
			ImportPercent = 0;
			EnterArrival(promised.Files.Count);
			// A slow wait is named here, where it begins.
			using Activity? arrival = NewLikenessTelemetry.StartWait("newlikeness.arrival", promised.Files.Count);

			// Progress snapshots are posted to the dispatcher, so `ApplyProgress` runs there and
			// not on the thread that reported.
			SynchronousProgress<JobProgress> progress = new(snapshot =>
				_dispatcher.Post(() => ApplyProgress(snapshot)));

			// Starts empty so that, if the intake throws, the `finally` hands over nothing.
			IReadOnlyList<DraftImage> handedBack = [];
			// The token comes from `BeginStoppableRead`, which ties this read to the screen's stop
			// action.
			CancellationToken stop = BeginStoppableRead();
			try
			{
				PhotographIntakeOutcome outcome;
				using (NewLikenessTelemetry.StartWait("newlikeness.examine", promised.Files.Count))
				{
					outcome = await _intake
						.IntakePromisedAsync(
							_draft.SubjectClass,
							_draft.TrainingSettings.Resolution,
							promised.Files,
							progress,
							stop)
						.ConfigureAwait(true);
				}
				handedBack = outcome.Photographs;
				// The read is over; from here the photographs take their place in the batch.
				EndStoppableRead();
				// After disposal no photographs are added; the `finally` still runs, and the
				// report below is skipped.
				if (_disposed)
				{
					return;
				}
				await AbsorbAsync(outcome.Photographs).ConfigureAwait(true);

				// Reporting happens only after `AbsorbAsync`, so the sentences describe
				// photographs that are already in the batch.
				SayWhatTheFilesCameTo(outcome, promised.Offered, promised.Unread);
			}
			catch (Exception ex) when (ex is InvalidOperationException
				or IOException
				or UnauthorizedAccessException
				or System.Text.Json.JsonException)
			{
				// Only the four listed exception types are turned into a remembered failure; any
				// other exception leaves after the `finally` has run.
				RememberExamineFailure(ex);
			}
			finally
			{
				// Copies are handed over first, whether or not `AbsorbAsync` ran, and only then
				// are the read and busy state cleared.
				PhotographCopies.HandedOver(handedBack);
				EndStoppableRead();
				IsImporting = false;
				ImportPercent = 0;
				LeavePhase();
			}

			// Runs only when no exception escaped; the method name suggests it skips the report
			// when the screen is gone.
			RaiseWhatArrivedUnlessGone();
		}

		/// <summary>True when the photograph came in too small to train on at all.</summary>
		internal static bool ArrivedSmall(DraftImage photograph)
		{
			ArgumentNullException.ThrowIfNull(photograph);
			// The resolution criterion is found by an exact ordinal key match; if it is missing or
			// not applicable, the photograph is not treated as small.
			Criterion? resolution = photograph.Evaluation.Criteria
				.FirstOrDefault(criterion => string.Equals(criterion.Key, ResolutionCriterion, StringComparison.Ordinal));
			// Small means the criterion applies and the minimum was not met.
			return resolution is { Applicable: true, MeetsMin: false };
		}

		/// <summary>True when the photograph meets the minimum resolution but stays below the soft border.</summary>
		internal static bool ArrivedSoft(DraftImage photograph)
		{
			ArgumentNullException.ThrowIfNull(photograph);
			Criterion? resolution = photograph.Evaluation.Criteria
				.FirstOrDefault(criterion => string.Equals(criterion.Key, ResolutionCriterion, StringComparison.Ordinal));
			// Soft means the minimum is met but the actual value is below the border
			// `ResolutionSoftForGate` derives from that minimum, which is cast to `int` first and
			// so loses any fraction.
			return resolution is { Applicable: true, MeetsMin: true }
				&& resolution.Actual.NumberValue < EvaluationThresholds.ResolutionSoftForGate((int)resolution.Min.NumberValue);
		}

		/// <summary>What to say about photographs that were too small to accept, or merely small.</summary>
		internal static string? ComposeSmallArrivalNotice(IReadOnlyList<string> refused, IReadOnlyList<string> soft)
		{
			ArgumentNullException.ThrowIfNull(refused);
			ArgumentNullException.ThrowIfNull(soft);

			// Refused photographs get one sentence and soft ones another, each worded for a single
			// name or for several.
			string? firstSentence = refused.Count switch
			{
				0 => null,
				1 => string.Create(CultureInfo.InvariantCulture, $"{NameThem(refused)} is too small to train on. Add its larger original and Calletec will use it."),
				_ => string.Create(CultureInfo.InvariantCulture, $"{NameThem(refused)} are too small to train on. Add their larger originals and Calletec will use them.")
			};
			string? secondSentence = soft.Count switch
			{
				0 => null,
				1 => string.Create(CultureInfo.InvariantCulture, $"{NameThem(soft)} is small. Add its larger original if you have one."),
				_ => string.Create(CultureInfo.InvariantCulture, $"{NameThem(soft)} are small. Add their larger originals if you have them.")
			};
			// Both sentences joined by a space when both exist; otherwise whichever one exists, or
			// null.
			return firstSentence is null
				? secondSentence
				: secondSentence is null
					? firstSentence
					: string.Create(CultureInfo.InvariantCulture, $"{firstSentence} {secondSentence}");
		}

		/// <summary>
		/// Names up to three files outright, and beyond that the first two and how many more.
		/// </summary>
		private static string NameThem(IReadOnlyList<string> names) => names.Count switch
		{
			1 => names[0],
			2 => string.Create(CultureInfo.InvariantCulture, $"{names[0]} and {names[1]}"),
			3 => string.Create(CultureInfo.InvariantCulture, $"{names[0]}, {names[1]} and {names[2]}"),
			_ => string.Create(CultureInfo.InvariantCulture, $"{names[0]}, {names[1]} and {names.Count - 2} more")
		};

		/// <summary>
		/// Reads whatever the clipboard carries and lets the same intake treat it: files go the way
		/// a drop of them would, a picture the way any made bytes do, and a clipboard that carries
		/// neither says so plainly.
		/// </summary>
		[RelayCommand]
		private async Task PasteAsync(Avalonia.Input.Platform.IClipboard? clipboard)
		{
			// A missing clipboard, a busy screen or a refused agreement returns without saying
			// anything.
			if (clipboard is null || IsImporting || RefuseUnlessAgreed())
			{
				return;
			}

			// The gesture begins before the clipboard is read, so the read's own failure message
			// belongs to this gesture.
			BeginGesture();
			PastedPhotographs? read;
			try
			{
				// Any read error except cancellation becomes a plain failure; cancellation
				// propagates to the caller.
				read = await _clipboard.ReadAsync(clipboard, CancellationToken.None).ConfigureAwait(true);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				ImportOutcome = null;
				ImportFailure = "The clipboard could not be read.";
				RaiseWhatArrived();
				return;
			}

			// A null read, or one with neither files nor an image, counts as nothing to paste.
			if (read is not { } found || (found.Files.Count == 0 && found.Image is null))
			{
				ImportFailure = null;
				ImportOutcome = NothingToPastePhrase;
			}
			else if (found.Files.Count > 0)
			{
				// Files win over an image when the clipboard carries both. Those paths report for
				// themselves, so this method returns without raising anything further.
				await AbsorbFilesAsync(found.Files).ConfigureAwait(true);
				return;
			}
			else
			{
				// `Image` is known non-null here because the first branch took the case where both
				// were missing.
				await AbsorbPastedImageAsync(found.Image!).ConfigureAwait(true);
				return;
			}

			// Only the nothing-to-paste branch arrives here.
			RaiseWhatArrived();
		}

		private Task AbsorbPastedImageAsync(PastedImage image)
		{
			// Pasted pictures all take the same `PastedStem` as their stem.
			return AbsorbBytesAsync(image.Bytes, image.Extension, PastedStem);
		}

		/// <summary>
		/// Funnels freshly acquired bytes — a pasted image, a screen grab — through the same
		/// arrival handling a dropped photograph takes, using the same intake the wizard's drag
		/// zones use.
		/// </summary>
		internal Task AbsorbBytesAsync(ReadOnlyMemory<byte> bytes, string extension, string stem)
		{
			// Bytes already in hand are wrapped in a completed task so they still pass through the
			// busy guard in `AbsorbMadeBytesAsync`.
			return AbsorbMadeBytesAsync(() => Task.FromResult(bytes), extension, stem);
		}

		/// <summary>
		/// Hands over a picture the window drew; it is encoded on its way into the same intake.
		/// </summary>
		internal Task AbsorbDrawnAsync(Bitmap drawn, string extension, string stem)
		{
			ArgumentNullException.ThrowIfNull(drawn);
			// Encoding the bitmap is deferred until `AbsorbMadeBytesAsync` has taken the busy
			// guard.
			return AbsorbMadeBytesAsync(() => DroppedPayload.EncodeAsync(drawn), extension, stem);
		}

		/// <summary>
		/// Funnels freshly acquired bytes through the same arrival handling a dropped photograph
		/// takes. The bytes are made inside the busy guard rather than handed in already made, so
		/// no second gesture can start while they are being made.
		/// </summary>
		internal async Task AbsorbMadeBytesAsync(Func<Task<ReadOnlyMemory<byte>>> makeBytes, string extension, string stem)
		{
			// Checked before the bytes are made, so a refused gesture never runs `makeBytes`.
			if (IsImporting || RefuseUnlessAgreed())
			{
				return;
			}

			BeginGesture();
			if (_intake.IntakeRoot is null)
			{
				ImportFailure = null;
				ImportOutcome = "Photographs added this way need a chosen data root to live under.";
				RaiseWhatArrived();
				return;
			}

			IsImporting = true;
			ImportPercent = 0;
			// Exactly one photograph is expected from made bytes.
			EnterArrival(1);
			// A slow wait is named here, where it begins.
			using Activity? arrival = NewLikenessTelemetry.StartWait("newlikeness.arrival", 1);

			SynchronousProgress<JobProgress> progress = new(snapshot =>
				_dispatcher.Post(() => ApplyProgress(snapshot)));

			// Set when the making yields no bytes; it is acted on only after the `finally` has
			// cleared the busy state.
			bool cameToNothing = false;
			// Declared up here so the finally can hand over whatever came back.
			IReadOnlyList<DraftImage> handedBack = [];
			CancellationToken stop = BeginStoppableRead();
			try
			{
				ReadOnlyMemory<byte> bytes = await makeBytes().ConfigureAwait(true);
				// Empty bytes skip the intake entirely, so `handedBack` stays empty.
				if (bytes.IsEmpty)
				{
					// Nothing came of the making; that is said once the read is over.
					cameToNothing = true;
				}
				else
				{
					DraftImage? candidate;
					using (NewLikenessTelemetry.StartWait("newlikeness.examine", 1))
					{
						candidate = await _intake.IntakeAsync(
							_draft.SubjectClass,
							_draft.TrainingSettings.Resolution,
							bytes,
							extension,
							stem,
							progress,
							stop)
						.ConfigureAwait(true);
					}
					// A null candidate becomes an empty list, so `AbsorbAsync` and `HandedOver`
					// always receive a list.
					handedBack = candidate is not null ? [candidate] : [];
					EndStoppableRead();
					if (_disposed)
					{
						return;
					}
					await AbsorbAsync(handedBack).ConfigureAwait(true);
				}
			}
			catch (OperationCanceledException) when (stop.IsCancellationRequested)
			{
				ImportFailure = null;
				ImportOutcome = StoppedBeforeAnyReadPhrase;
			}
			catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or IOException
				or UnauthorizedAccessException or System.Text.Json.JsonException)
			{
				// Timeouts are remembered here too, along with the four types caught on the
				// promised-file path.
				RememberExamineFailure(ex);
			}
			finally
			{
				PhotographCopies.HandedOver(handedBack);
				EndStoppableRead();
				IsImporting = false;
				ImportPercent = 0;
				LeavePhase();
			}

			// Checked again after the `finally`, because the screen may have been disposed while
			// the bytes were read.
			if (_disposed)
			{
				return;
			}
			if (cameToNothing)
			{
				// `NoteDropCameToNothing` starts a fresh gesture and shows the nothing-in-the-drop
				// phrase.
				NoteDropCameToNothing();
				return;
			}
			RaiseWhatArrived();
		}

		/// <summary>
		/// The promise of a dropped file this screen holds, if any.
		/// </summary>
		internal DradeDor.Wizard.IDroppedFilePromise? DroppedFilePromise
		{
			// Get-only, so only a constructor can set it.
			get;
		}

		/// <summary>
		/// A drop concluded with nothing in it that could be read as a photograph. This says so
		/// plainly rather than leaving the screen quiet, as though no drop had happened.
		/// </summary>
		internal void NoteDropCameToNothing()
		{
			// Begins its own gesture, so whatever was shown before is replaced.
			BeginGesture();
			ImportFailure = null;
			ImportOutcome = NothingInTheDropPhrase;
			RaiseWhatArrived();
		}

		/// <summary>
		/// Follows one arriving address — a dropped image link or a pasted one — and treats what it
		/// answers like any other file: the bytes are made into a training image and appended, and
		/// every failure the act can meet is named rather than left to vanish. An address that is
		/// unreachable or does not answer with a picture is refused as exactly that.
		/// </summary>
		internal async Task AbsorbFetchedAsync(Uri address, Uri? referer = null)
		{
			ArgumentNullException.ThrowIfNull(address);
			if (IsImporting || RefuseUnlessAgreed())
			{
				return;
			}

			BeginGesture();
			if (_intake.IntakeRoot is null)
			{
				ImportFailure = null;
				ImportOutcome = "Photographs added this way need a chosen data root to live under.";
				RaiseWhatArrived();
				return;
			}

			IsImporting = true;
			ImportPercent = 0;
			// The phase names the address being fetched. `ArrivingCount` is set directly because
			// `EnterArrival` waits until the picture is in.
			EnterPhase(ComposeFetchingPhrase(address));
			ArrivingCount = 1;
			// One photograph is readied now; the arrival itself begins once the picture is in.
			// A slow wait is named here, where it begins.
			using Activity? arrival = NewLikenessTelemetry.StartWait("newlikeness.arrival", 1);

			SynchronousProgress<JobProgress> progress = new(snapshot =>
				_dispatcher.Post(() => ApplyProgress(snapshot)));

			IReadOnlyList<DraftImage> handedBack = [];
			CancellationToken stop = BeginStoppableRead();
			try
			{
				FetchedPhotograph fetched;
				using (NewLikenessTelemetry.StartWait("newlikeness.fetch", 1))
				{
					// The fetch shares the read's token, so stopping also interrupts the download.
					fetched = await _fetch.FetchAsync(address, referer, stop).ConfigureAwait(true);
				}
				// An unreachable address is shown as a failure; any other verdict besides `Took`
				// is shown as an outcome that explains the refusal.
				if (fetched.Verdict != FetchVerdict.Took)
				{
					if (fetched.Verdict == FetchVerdict.Unreachable)
					{
						ImportOutcome = null;
						ImportFailure = ComposeFetchFailure(address);
					}
					else
					{
						ImportFailure = null;
						ImportOutcome = ComposeFetchOutcome(address, fetched.Verdict);
					}
				}
				else
				{
					// The arrival phase begins only once the bytes are in hand.
					EnterArrival(1);
					DraftImage? candidate;
					using (NewLikenessTelemetry.StartWait("newlikeness.examine", 1))
					{
						candidate = await _intake.IntakeAsync(
							_draft.SubjectClass,
							_draft.TrainingSettings.Resolution,
							fetched.Bytes,
							fetched.Extension,
							fetched.Stem,
							progress,
							stop)
						.ConfigureAwait(true);
					}
					// A null candidate becomes an empty list, as on the made-bytes path.
					handedBack = candidate is not null ? [candidate] : [];
					EndStoppableRead();
					if (_disposed)
					{
						return;
					}
					await AbsorbAsync(handedBack).ConfigureAwait(true);
				}
			}
			catch (OperationCanceledException) when (stop.IsCancellationRequested)
			{
				ImportFailure = null;
				ImportOutcome = StoppedBeforeAnyReadPhrase;
			}
			catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or IOException
				or UnauthorizedAccessException or System.Text.Json.JsonException)
			{
				// Timeouts are remembered alongside the other four types; all other exceptions
				// propagate after the `finally`.
				RememberExamineFailure(ex);
			}
			finally
			{
				PhotographCopies.HandedOver(handedBack);
				EndStoppableRead();
				IsImporting = false;
				ImportPercent = 0;
				LeavePhase();
			}

			RaiseWhatArrivedUnlessGone();
		}
		/// <summary>
		/// These explicit interface members only read the screen's own training fields and
		/// properties; none of them changes state.
		/// </summary>
		bool ICalletecCloudTrainWatch.HoldsATraining => _cloudTrainInFlight;
		string? ICalletecCloudTrainWatch.WatchedJobId => _cloudTrainJobId;
		bool ICalletecCloudTrainWatch.WatchPressedHere => _cloudTrainPressed;
		string? ICalletecCloudTrainWatch.KeptJobId => KeptOrLastShownJobId;
		string? ICalletecCloudTrainWatch.WatchedLikenessName
		{
			get
			{
				// The current identity's name is preferred when it is non-empty; otherwise the
				// typed name is used, trimmed, or null when it is blank.
				string? identity = _identities?.Current?.Name;
				if (identity is { Length: > 0 })
				{
					return identity;
				}
				return string.IsNullOrWhiteSpace(Name) ? null : Name.Trim();
			}
		}
		// The live line, only while the screen has a train in hand.
		string? ICalletecCloudTrainWatch.WatchLine => _cloudTrainJobId is null ? null : _cloudTrainLiveLine;
		string? ICalletecCloudTrainWatch.WatchStatus => CloudTrainStatus;
		bool ICalletecCloudTrainWatch.ShowsStartedBar => ShowsCloudTrainStartedBar;
		string? ICalletecCloudTrainWatch.StartedBarMessage => CloudTrainStartedBarMessage;
		bool ICalletecCloudTrainWatch.WatchDeliveredALikeness => _cloudTrainDelivered;
		bool ICalletecCloudTrainWatch.CanStopWatch => CanStopCloudTrain;
		IRelayCommand ICalletecCloudTrainWatch.StopWatchCommand => StopCloudTrainCommand;
	}
}
