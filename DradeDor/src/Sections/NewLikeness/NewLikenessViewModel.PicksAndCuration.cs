/*
 * Brings photographs into a draft likeness and decides which of them go to training. Folder picks,
 * file picks and drags each take the `IsImporting` claim and get a stoppable token from
 * `BeginStoppableRead`. Progress snapshots are posted through `_dispatcher`, the results go to
 * `AbsorbAsync`, and `finally` blocks clear the claim and the phase caption. The kept set comes
 * from `DatasetAutoSelector`, cached in `_lastPicks` against the exact candidates and targets, and
 * `CurateBestSet` merges it with the owner's Kept and Dropped choices. `FailureSentenceFor` turns
 * a failure into a sentence for the owner, and the technical record may get the exception beside
 * it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Diagnostics;
using DradeDor.Controls;
using DradeDor.Wizard;
using DradeDor.Wizard.FolderBrowsing;
using Calletec.Core.Analysis;
using Calletec.Core.Evaluation;
using Calletec.Core.Training;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using System.Globalization;
using System.Text.Json;

namespace DradeDor.Sections.NewLikeness;

public sealed partial class NewLikenessViewModel : ObservableObject, DradeDor.Ceremony.Passage.ICalletecCloudTrainWatch,
	IDisposable, Work.INamesItsTab, Navigation.IScreenWithSteps, WindowRecording.IWindowRecordingHost
{
	/// <summary>
	/// True only when some present image carries an owner choice and some present image's `Include`
	/// now differs from what the selector would keep. With every choice Unset it answers false
	/// without running the selector.
	/// </summary>
	private bool TicksDifferFromCalletecsPicks()
	{
		List<DraftImage> present = _draft.Images.Where(image => !image.IsMissing).ToList();
		if (!present.Any(image => image.Choice != OwnerChoice.Unset))
		{
			return false;
		}
		List<AutoSelectCandidate> candidates = ToCandidates(present);
		if (candidates.Count == 0)
		{
			return false;
		}
		// Served from `_lastPicks` when nothing changed, so calling this on every edit does not
		// re-run the selection.
		HashSet<string> kept = CalletecsPicks(candidates, _draft.EvaluateReadiness().Targets).kept;
		// Membership uses `PathComparer`, so path matching follows that comparer and not plain
		// string equality.
		return present.Any(image => image.Include != kept.Contains(image.Path));
	}

	/// <summary>
	/// A one-entry memo. It reuses the last outcome only when the candidate list matches element by
	/// element, in the same order, and the targets match. Reordered images therefore run the
	/// selector again.
	/// </summary>
	private (AutoSelectOutcome outcome, HashSet<string> kept) CalletecsPicks(List<AutoSelectCandidate> candidates, ReadinessTargets targets)
	{
		if (_lastPicks is { } last)
		{
			var (lastCandidates, lastTargets, lastOutcome, lastKept) = last;
			if (lastCandidates.SequenceEqual(candidates) && SameTargets(lastTargets, targets))
			{
				return (lastOutcome, lastKept);
			}
		}
		AutoSelectOutcome outcome = DatasetAutoSelector.Select(candidates, targets);
		HashSet<string> kept = outcome.KeptPaths.ToHashSet(PathComparer);
		// Every miss overwrites the single cached entry, so only the most recent inputs are
		// remembered.
		_lastPicks = (candidates, targets, outcome, kept);
		return (outcome, kept);
	}

	private static bool SameTargets(ReadinessTargets first, ReadinessTargets second)
	{
		// `&&` binds tighter than `||`, so this reads as the same reference, or else all three
		// framing sequences and both totals equal.
		return ReferenceEquals(first, second)
			|| first.Closeup.SequenceEqual(second.Closeup)
			&& first.Medium.SequenceEqual(second.Medium)
			&& first.Full.SequenceEqual(second.Full)
			&& first.TotalMin == second.TotalMin
			&& first.TotalMax == second.TotalMax;
	}

	[RelayCommand(CanExecute = nameof(CanResetToCalletecsPicks))]
	private void AskToResetToCalletecsPicks()
	{
		// Checked again because the method can be invoked without going through the command's
		// CanExecute.
		if (!CanResetToCalletecsPicks)
		{
			return;
		}
		// With no `_notice` nothing is asked and nothing is reset. Confirming runs
		// `ResetToCalletecsPicks`.
		_notice?.Show(Notice.Decision(ResetHeading, ResetQuestion,
			ResetConfirmLabel, ResetToCalletecsPicks, ResetCancelLabel));
	}

	// Reached only through the dialog, but guarded on its own: it restores Calletec's picks
	// (selection only), never anything else, and `IsImporting` is the same claim every gesture
	// takes.
	internal void ResetToCalletecsPicks()
	{
		if (IsImporting)
		{
			return;
		}
		// Clearing the choices and re-curating happen inside one deferral, so observers see a
		// single batch of changes.
		using (_draft.DeferChanges())
		{
			foreach (DraftImage image in _draft.Images)
			{
				if (!image.IsMissing)
				{
					image.Choice = OwnerChoice.Unset;
				}
			}
			// Every present choice is now Unset, so `CurateBestSet` sets each `Include` purely
			// from the selector's kept set.
			CurateBestSet();
		}
		// Set directly rather than recomputed. With all choices Unset,
		// `TicksDifferFromCalletecsPicks` would return false anyway.
		_ticksDifferFromPicks = false;
		OnPropertyChanged(nameof(CanResetToCalletecsPicks));
		AskToResetToCalletecsPicksCommand.NotifyCanExecuteChanged();
	}

	private void CurateBestSet()
	{
		List<AutoSelectCandidate> candidates = ToCandidates(_draft.Images);
		if (candidates.Count == 0)
		{
			// With no present images, every `Include` is left exactly as it was.
			return;
		}
		using (NewLikenessTelemetry.StartWait("newlikeness.curate", candidates.Count))
		{
			(AutoSelectOutcome outcome, HashSet<string> kept) = CalletecsPicks(candidates, _draft.EvaluateReadiness().Targets);
			Remember(outcome);
			using (_draft.DeferChanges())
			{
				foreach (DraftImage image in _draft.Images)
				{
					if (!image.IsMissing)
					{
						// The owner's choice wins. Kept includes the image only if it `CanTrain`,
						// Dropped always excludes it, and Unset follows the selector. A Kept image
						// that cannot train ends up excluded.
						image.Include = image.Choice switch
						{
							OwnerChoice.Kept => image.CanTrain,
							OwnerChoice.Dropped => false,
							_ => kept.Contains(image.Path)
						};
					}
				}
			}
		}
	}

	private static List<AutoSelectCandidate> ToCandidates(IEnumerable<DraftImage> images)
	{
		// Missing images are filtered out first, and looks are computed over the whole present
		// group so each candidate's look is relative to its neighbours.
		List<DraftImage> present = images.Where(image => !image.IsMissing).ToList();
		Dictionary<string, string> looks = DraftLooks.Of(present);
		// Relies on `DraftLooks.Of` returning an entry for every present path, because the indexer
		// throws `KeyNotFoundException` when a key is absent.
		return present.Select(image => ToCandidate(image) with { Look = looks[image.Path] }).ToList();
	}

	private static AutoSelectCandidate ToCandidate(DraftImage image)
	{
		// `Look` is left null here and filled in by `ToCandidates`. Any non-default `Status` is
		// passed as true.
		return new AutoSelectCandidate(
			image.Path,
			image.EffectiveFraming,
			image.Score,
			image.EffectiveFacing,
			image.Status != default,
			image.Analysis.Phash,
			ExpressionFacet.Fold(image.Analysis.Expression),
			null);
	}

	internal static void RecordFrameSources(IReadOnlyList<DraftImage> photographs, IReadOnlyList<VideoFrame> frames)
	{
		ArgumentNullException.ThrowIfNull(photographs);
		ArgumentNullException.ThrowIfNull(frames);
		// Keys are content tags, compared ignoring case. `TryAdd` keeps the first source when two
		// frames share a tag.
		Dictionary<string, VideoFrameSource> sourcesByContent = new(StringComparer.OrdinalIgnoreCase);
		foreach (VideoFrame frame in frames)
		{
			sourcesByContent.TryAdd(PhotographIntake.ContentTag(frame.Bytes.Span), frame.Source);
		}
		// A photograph keeps its source over whatever the owner then does to it: removing it,
		// or dropping it and re-adding the folder, finds the same bytes and the same source.
		foreach (DraftImage photograph in photographs)
		{
			// The tag is read from the text after the last hyphen of the file name. For a name
			// `clip-ab12.jpg` it looks up `ab12`, and a name with no hyphen is never matched.
			string fileName = Path.GetFileNameWithoutExtension(photograph.Path);
			int separator = fileName.LastIndexOf('-');
			VideoFrameSource source;
			// A photograph that already has a `FrameSource` is never overwritten.
			if (photograph.FrameSource is null && separator >= 0 && sourcesByContent.TryGetValue(fileName[(separator + 1)..], out source))
			{
				photograph.FrameSource = source;
			}
		}
	}

	private void Recompute()
	{
		_plan = _draft.PlanTraining(_draft.FreeVramMb);
		RaiseEstimate();
		// The estimate refreshes the moment the plan changes, and the quote refreshes
		// WITH it, on the step that owns the order. Only while that step is showing, so a
		// triage edit never dials a number nobody will bind.
		if (IsTrainStep)
		{
			// Started without waiting and without a cancellation token, so its result arrives
			// whenever the quote call finishes.
			_ = RefreshTrainLaneQuoteAsync(CancellationToken.None);
		}
		SyncRentedCards();
	}

	private void ApplyProgress(JobProgress snapshot)
	{
		// Out-of-range percentages are pinned, so 130 shows as 100 and -5 as 0.
		ImportPercent = Math.Clamp(snapshot.Percent, 0d, 100d);
		// An empty message keeps the previous caption rather than blanking it.
		if (!string.IsNullOrEmpty(snapshot.Message))
		{
			ImportMessage = Compose(snapshot.Message);
		}
	}

	private void EnterPhase(string phase)
	{
		_phase = phase;
		ImportMessage = phase;
	}

	// The count stays on the model AS WELL as in the caption, because a screen reader voices the
	// caption once when it changes; a count the caption carries but no binding holds twice going
	// to a growing folder could never be said at all.
	private void EnterArrival(int? count)
	{
		// Zero or a negative count becomes null, so the caption never speaks of arriving nothing.
		ArrivingCount = count is > 0 ? count : null;
		EnterPhase(ComposeExaminingPhrase(ArrivingCount));
	}

	/// <summary>
	/// Clearing `_phase` here is what stops `Compose` prefixing later messages with a stale
	/// question.
	/// </summary>
	private void LeavePhase()
	{
		_phase = null;
		ImportMessage = null;
		ArrivingCount = null;
	}

	// Shows the phase question and the progress message together, so the owner is never left
	// with an empty caption.
	private string Compose(string detail) => _phase is null ? detail : $"{_phase} {detail}";

	public DradeDor.Wizard.FolderBrowsing.FolderPreviewViewModel Preview { get; }

	public bool IsDragOver
	{
		get => _isDragOver;
		set => SetProperty(ref _isDragOver, value);
	}

	[RelayCommand(CanExecute = nameof(CanChooseFolder))]
	private async Task ChooseFolderAsync()
	{
		// Set before the chooser opens, so the preview knows how many images the draft already
		// holds.
		Preview.ExistingCount = _draft.Images.Count;
		string folder = await Preview.PickAsync();
		if (string.IsNullOrEmpty(folder))
		{
			return;
		}
		// A second gesture landing during the dialog's ONE await names the gesture in flight and
		// changes nothing else, per the class contract; the pick is dropped, not queued.
		if (IsImporting)
		{
			return;
		}
		// Re-checked AFTER the dialog's one await: the owner may have switched a vendor back
		// off while the chooser was up, and starting now would read and score for a refused source.
		if (RefuseUnlessAgreed())
		{
			return;
		}
		await ExamineChosenFolderAsync(folder);
	}

	private async Task ExamineChosenFolderAsync(string folder)
	{
		if (IsImporting)
		{
			return;
		}
		if (RefuseUnlessAgreed())
		{
			return;
		}
		// The last folder and the last file list are kept mutually exclusive, and
		// `AbsorbFilesAsync` does the reverse.
		_lastExamineFolder = folder;
		_lastExaminePaths = null;
		BeginGesture();
		IsImporting = true;
		ImportPercent = 0d;
		EnterArrival(Preview.ImageCount);
		// This outer activity spans reading and absorbing and is disposed in the outer `finally`,
		// even on the early return.
		System.Diagnostics.Activity arrival = NewLikenessTelemetry.StartWait("newlikeness.arrival", Preview.ImageCount);
		try
		{
			// Snapshots are posted through `_dispatcher` rather than applied in place, so the
			// bound properties change where the dispatcher runs them.
			SynchronousProgress<JobProgress> progress = new(snapshot => _dispatcher.Post(() => ApplyProgress(snapshot)));
			CancellationToken stop = BeginStoppableRead();
			try
			{
				bool overdue = false;
				IReadOnlyList<DraftImage> imported;
				using (NewLikenessTelemetry.StartWait("newlikeness.examine", Preview.ImageCount))
				{
					try
					{
						imported = await _import.ImportFolderAsync(
							folder,
							_draft.SubjectClass,
							_draft.TrainingSettings.Resolution,
							progress,
							stop).ConfigureAwait(true);
					}
					catch (FolderReadOverdueException overdueRead)
					{
						// A stall costs the owner nothing already read: the photographs that
						// arrived so far are kept, and the owner gets a sorry, never a hung application.
						imported = overdueRead.Read;
						overdue = true;
					}
				}
				// Captured before `EndStoppableRead` releases the source, so a stop that arrived
				// during the read is still known.
				bool stopped = stop.IsCancellationRequested;
				EndStoppableRead();
				// After disposal nothing is absorbed or announced. The `finally` still resets the
				// import state, but `RaiseWhatArrivedUnlessGone` is skipped.
				if (_disposed)
				{
					return;
				}
				// Partial results from a stopped or stalled read are absorbed just like a complete
				// read.
				await AbsorbAsync(imported).ConfigureAwait(true);
				if (overdue)
				{
					ImportOutcome = null;
					ImportFailure = "The photograph reader stopped answering, so Calletec stopped reading these photographs.";
				}
				else if (stopped)
				{
					SayStopped(imported.Count);
				}
			}
			catch (OperationCanceledException) when (stop.IsCancellationRequested)
			{
				// The owner asked to stop before the worker answered, so there is nothing to
				// score. The draft is untouched.
				ImportFailure = null;
				ImportOutcome = StoppedBeforeAnyReadPhrase;
			}
			catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException or JsonException)
			{
				RememberExamineFailure(exception);
			}
			finally
			{
				// A second `EndStoppableRead` after the one in the `try` only clears a flag and a
				// null field.
				EndStoppableRead();
				IsImporting = false;
				ImportPercent = 0d;
				LeavePhase();
			}
			RaiseWhatArrivedUnlessGone();
		}
		finally
		{
			arrival?.Dispose();
		}
	}

	private void RememberExamineFailure(Exception failure)
	{
		string sentence = FailureSentenceFor(failure);
		ImportOutcome = null;
		ImportFailure = sentence;
		ITechnicalRecord record = _technicalRecord;
		if (record is null)
		{
			return;
		}
		// The underlying exception is recorded beside the sentence only when the sentence did
		// not already repeat it; a missing runtime is named instead.
		bool carriesTheDetail = !DatasetPipelineRunners.IsRuntimeNotInstalled(sentence) && !string.Equals(sentence, failure.Message, StringComparison.Ordinal);
		record.Write("examine", carriesTheDetail
			? [sentence, $"{failure.GetType().Name}: {failure.Message}"]
			: DatasetPipelineRunners.IsRuntimeNotInstalled(sentence)
				? [sentence, "The managed Python runtime is not installed."]
				: [sentence]);
	}

	internal static string FailureSentenceFor(Exception failure)
	{
		ArgumentNullException.ThrowIfNull(failure);
		// Arms are tried in order, so a disk-full `IOException` is caught before the generic
		// default. An `InvalidOperationException` with an empty message falls through to the
		// default sentence.
		return failure switch
		{
			IOException io when FileDraftStore.IsDiskFull(io) => "The drive Calletec keeps its work on is full, so these photographs could not be added. Free some space on it, then add them again.",
			TimeoutException => "The photograph reader stopped answering, so Calletec stopped reading these photographs.",
			InvalidOperationException { Message: { Length: > 0 } detail } => detail,
			_ => "Calletec could not finish examining your photographs. Your photographs are unchanged, and nothing left this machine."
		};
	}

	public bool CanStopImport
	{
		get => _canStopImport;
		private set => SetProperty(ref _canStopImport, value);
	}

	[RelayCommand]
	private void StopImport()
	{
		// Read into a local so the checks and the `Cancel` all act on the same source.
		CancellationTokenSource source = _importStop;
		if (source is not null && !source.IsCancellationRequested)
		{
			// The control clears at once, so a second press has no second answer coming.
			CanStopImport = false;
			source.Cancel();
		}
	}

	// The one place a read's token is made, so `StopImport` has a handle that exists
	// for exactly as long as the owner can stop.
	private CancellationToken BeginStoppableRead()
	{
		// Any earlier source is disposed before it is replaced, so only the current read can be
		// stopped.
		_importStop?.Dispose();
		_importStop = new CancellationTokenSource();
		CanStopImport = true;
		return _importStop.Token;
	}

	private void EndStoppableRead()
	{
		CanStopImport = false;
		_importStop?.Dispose();
		_importStop = null;
	}

	private void RaiseWhatArrivedUnlessGone()
	{
		if (!_disposed)
		{
			RaiseWhatArrived();
		}
	}

	// The sentence a failed read already named is the one the owner sees; the outcome line
	// never contradicts it with what looks like a different account of the same folder.
	private void SayStopped(int read)
	{
		if (ImportFailure is not null)
		{
			return;
		}
		// With 3 read and an outcome "X", the line becomes the stopped phrase followed by "X".
		// With 0 read, any earlier outcome is dropped and only the before-any-read phrase remains.
		string head = read > 0 ? StoppedPhrase : StoppedBeforeAnyReadPhrase;
		ImportOutcome = read > 0 && ImportOutcome is not null ? $"{head} {ImportOutcome}" : head;
	}

	[RelayCommand(CanExecute = nameof(CanChooseFolder))]
	private async Task AddPhotographsAsync()
	{
		IReadOnlyList<string> paths;
		try
		{
			paths = await _picker.PickPhotographsAsync(AddPhotographsTitle);
		}
		catch (OperationCanceledException)
		{
			// The owner gave it away: nothing happened and nothing is said.
			return;
		}
		catch (Exception)
		{
			// Any other picker failure is reported with a fixed sentence. The exception itself is
			// not recorded.
			ImportOutcome = null;
			ImportFailure = PhotographsNotChosenCopy;
			return;
		}
		// An empty pick is treated like a cancel and changes nothing.
		if (paths.Count == 0)
		{
			return;
		}
		await AbsorbFilesAsync(paths);
	}

	// The one way specific files arrive, by dragging or by the picker, so both gestures share
	// the progress, the guard and the honest outcome instead of each inventing their own.
	internal async Task AbsorbFilesAsync(IReadOnlyList<string> paths)
	{
		ArgumentNullException.ThrowIfNull(paths);
		if (IsImporting)
		{
			return;
		}
		// One video among the paths sends the whole list to `BeginImportPathsAsync`, photographs
		// included, and this method does nothing more with them.
		if (paths.Any(VideoFormats.IsAccepted))
		{
			await BeginImportPathsAsync(paths).ConfigureAwait(true);
			return;
		}
		if (RefuseUnlessAgreed())
		{
			return;
		}
		_lastExamineFolder = null;
		_lastExaminePaths = paths;
		BeginGesture();
		// `BeginGesture` has already run, but `IsImporting` is never set, so nothing is read and
		// the owner only gets the explanation.
		if (_intake.IntakeRoot is null)
		{
			ImportFailure = null;
			ImportOutcome = "Photographs added this way need a chosen data root to live under.";
			RaiseWhatArrived();
			return;
		}
		IsImporting = true;
		ImportPercent = 0d;
		EnterArrival(paths.Count);
		System.Diagnostics.Activity arrival = NewLikenessTelemetry.StartWait("newlikeness.arrival", paths.Count);
		try
		{
			SynchronousProgress<JobProgress> progress = new(snapshot => _dispatcher.Post(() => ApplyProgress(snapshot)));
			// Starts empty so the `finally` can always hand over, even when the intake throws
			// before returning.
			IReadOnlyList<DraftImage> handedBack = Array.Empty<DraftImage>();
			CancellationToken stop = BeginStoppableRead();
			try
			{
				PhotographIntakeOutcome outcome;
				using (NewLikenessTelemetry.StartWait("newlikeness.examine", paths.Count))
				{
					outcome = await _intake.IntakeAllAsync(
						_draft.SubjectClass,
						_draft.TrainingSettings.Resolution,
						paths,
						progress,
						stop).ConfigureAwait(true);
				}
				handedBack = outcome.Photographs;
				EndStoppableRead();
				// The photographs are already held in `handedBack`, so
				// `PhotographCopies.HandedOver` still runs in the `finally`.
				if (_disposed)
				{
					return;
				}
				await AbsorbAsync(outcome.Photographs).ConfigureAwait(true);
				SayWhatTheFilesCameTo(outcome, paths.Count, Array.Empty<string>());
			}
			catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException or JsonException)
			{
				RememberExamineFailure(exception);
			}
			finally
			{
				PhotographCopies.HandedOver(handedBack);
				EndStoppableRead();
				IsImporting = false;
				ImportPercent = 0d;
				LeavePhase();
			}
			RaiseWhatArrivedUnlessGone();
		}
		finally
		{
			arrival?.Dispose();
		}
	}

	internal static string ComposeTakingFramesPhrase(string video) => $"Taking photographs from {video}";

	/// <summary>
	/// The arms are tried in order, so "already in this set" takes precedence over the overlay
	/// wording when nothing was added. For example, added 0, already here 0, others 1 and overlay 2
	/// gives "took no photographs", then "1 frame of another person", then "2 frames where text…".
	/// Counts are formatted with the invariant culture.
	/// </summary>
	internal static string ComposeVideoOutcome(string video, int added, int alreadyHere, int otherPeople, int overlayOnPerson = 0)
	{
		string taken = added switch
		{
			0 when alreadyHere > 0 => $"Every photograph Calletec took from {video} is already in this set.",
			0 when overlayOnPerson > 0 => $"Calletec took no photographs from {video}.",
			0 => $"Calletec found no frames in {video} sharp enough to train on.",
			1 => $"Calletec took 1 photograph from {video}.",
			_ => string.Create(CultureInfo.InvariantCulture, $"Calletec took {added} photographs from {video}.")
		};
		string withPeople = otherPeople switch
		{
			<= 0 => taken,
			1 => taken + " It left out 1 frame of another person.",
			_ => taken + string.Create(CultureInfo.InvariantCulture, $" It left out {otherPeople} frames of other people.")
		};
		return overlayOnPerson switch
		{
			<= 0 => withPeople,
			1 => withPeople + " It left out 1 frame where text on the video covers the person.",
			_ => withPeople + string.Create(CultureInfo.InvariantCulture, $" It left out {overlayOnPerson} frames where text on the video covers the person.")
		};
	}

	internal static string ComposeVideosNotReadNotice(IReadOnlyList<string> names)
	{
		ArgumentNullException.ThrowIfNull(names);
		// An empty list yields null rather than a sentence, so callers have to handle null.
		if (names.Count == 0)
		{
			return null;
		}
		return $"Calletec could not take photographs from {NameThem(names)}.";
	}
}
