/*
 * Carries out the voice jobs from parameters to child process. PrepareAsync either hands a whole
 * recording to AnalyseAsync or validates clips or a parts file. SpeakAsync validates the text and
 * the output path and writes the text to a file for the child to read. All three build an argument
 * list and end in RunChildAsync. It checks for a GPU, waits for the GPU turn, checks consent
 * again, runs the child, and maps exit code 3 plus a printed refusal code to a sentence. Preparing
 * uses the active recipe and speaking uses the one named in voice.json, and PinnedRecipeKeys
 * reports both kinds of key.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Calletec.Core.ModelChoice;
using Calletec.Core.Outputs;
using Calletec.Core.Pipelines;
using Calletec.Core.Speech;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.ModelChoice;
using Calletec.Infrastructure.Outputs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;
using Calletec.Worker.Render;

namespace Calletec.Worker.Voice;

public sealed partial class VoiceJobRunner
{
    /// <summary>
    /// Not an async method: it returns the task of AnalyseAsync or RunChildAsync directly. A
    /// refusal raised by the checks below is therefore thrown from the call itself rather than
    /// stored in a returned task.
    /// </summary>
    private Task PrepareAsync(JobRequest request, IJobContext context, CancellationToken cancellationToken)
    {
        // Read once, so every path and deadline below comes from the same settings.
        var options = _options();
        // This runs before the recording branch, so an analysis pass is also gated on consent and
        // on a safe likeness id.
        var likenessId = RequireLikeness(request);
        var recording = request.Parameters.GetValueOrDefault("recording");
        // Only a non-empty value counts as a recording. An empty "recording" parameter falls
        // through to the clips-or-parts rules.
        if (recording is { Length: > 0 })
            return AnalyseAsync(request, context, options, recording, cancellationToken);

        // Exactly one way to choose the clips: either the clips
        // themselves, or the parts of a recording the desktop has already read
        // back. A request naming both has nobody's intent to follow.
        var parts = request.Parameters.GetValueOrDefault("parts");
        // An empty "parts" value counts as absent, the same way an empty recording does.
        var usingParts = parts is { Length: > 0 };
        var clipSource = request.Parameters.GetValueOrDefault("clips") ?? string.Empty;
        // Clips arrive one per line. Blank lines and surrounding spaces are dropped, so "a.wav\n\n
        // b.wav " gives the two entries "a.wav" and "b.wav".
        var clips = clipSource.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Parts and clips exclude each other, and a request with neither is refused. So exactly
        // one source of reference audio reaches the child.
        if (usingParts && clips.Length > 0) throw new InvalidOperationException(ClipsAndPartsSentence);
        if (!usingParts && clips.Length == 0) throw new InvalidOperationException(NoClipsSentence);

        // Every path is checked here, before anything runs, so a refusal is
        // named rather than a child's stderr.
        foreach (var clip in clips)
        {
            // A relative path is refused even if it would resolve somewhere. The child runs with
            // the scripts directory as its working directory, so the same relative path could name
            // a different file there.
            if (!Path.IsPathFullyQualified(clip) || !File.Exists(clip))
            {
                // The clip-unreadable sentence spells no range, so the default-range overload
                // gives the same text the recipe's range would.
                throw new InvalidOperationException(RefusalSentence("clip-unreadable"));
            }
        }

        if (usingParts)
        {
            // The "!" holds because usingParts is true only for a non-empty value.
            RequirePartsFile(parts!);
        }

        // Without model choice, an active recipe, a known family and every pinned recipe file at
        // its pinned length, the job is refused before the GPU is touched.
        var recipe = ActiveRecipe();
        RequireRecipeFiles(recipe);

        // Preparing needs only the transcriber folder. The analysis pass checks two more folders
        // as well.
        if (!FilesPresent(options.ModelRoot, "voice/whisper-large-v3-turbo"))
            throw new InvalidOperationException(ModelsMissingSentence);

        // Read after the model checks, so a missing model is reported ahead of an unusable recipe.
        // For a recipe with a range of 9 to 14, the child gets "--reference-min-seconds 9" and
        // "--reference-max-seconds 14".
        var (reference_min_seconds, reference_max_seconds) = ReferenceRange(recipe);
        // The id was checked as safe, so the folder cannot escape the store.
        var voiceDirectory = options.VoiceDirectory(likenessId);
        // The child writes the voice into this folder, so it must exist before the child starts.
        // It is created even if the child later refuses.
        Directory.CreateDirectory(voiceDirectory);
        // The script path comes first, then flag and value pairs. Numbers are formatted with the
        // invariant culture, so the child always sees a dot as the decimal separator.
        var arguments = new List<string>
        {
            Path.Combine(options.ScriptsDirectory, "voice_prepare.py"),
            "--out-dir", voiceDirectory,
            "--whisper", Path.GetFullPath(Path.Combine(options.ModelRoot, "voice/whisper-large-v3-turbo")),
            // The transcriber is named by one pinned upstream revision, since the
            // child never sees the catalogue.
            "--transcriber", "openai/whisper-large-v3-turbo@41f01f3fe87f28c78e2fbf8b568835947dd65ed9",
            "--recipe", recipe.Key,
            "--reference-min-seconds", Invariant(reference_min_seconds),
            "--reference-max-seconds", Invariant(reference_max_seconds),
        };

        // A parts file goes as one path, which the child reads itself. Clips follow "--clips" as
        // one argument each.
        if (usingParts) { arguments.Add("--parts"); arguments.Add(parts!); }
        else { arguments.Add("--clips"); arguments.AddRange(clips); }

        // The range is passed so a clip refusal spells the recipe's bounds. Only a parts prepare
        // supplies a refusal map, turning clip-unreadable into the recording sentence. A clips
        // prepare passes none, so every code goes through RefusalSentence with the range.
        return RunChildAsync(request, context, options, recipe, arguments, options.PrepareDeadline, cancellationToken,
            referenceRange: (reference_min_seconds, reference_max_seconds),
            refusals: usingParts ? PartsRefusals : null);
    }

    /// <summary>
    /// Refuses a parts file it cannot read, one whose recording is gone, or one
    /// naming a part that cannot be.
    /// </summary>
    /// <remarks>
    /// The desktop writes this file after it has read the completed analysis
    /// pass back, but the parameter is ordinary JSON any local writer can
    /// send, so a parts file that does not hold up never reaches the renderer.
    /// </remarks>
    private static void RequirePartsFile(string parts)
    {
        // Like the clips, the parts file must be a full path to an existing file.
        if (!Path.IsPathFullyQualified(parts) || !File.Exists(parts))
            throw new InvalidOperationException(PartsUnreadableSentence);
        VoicePrepareRequest analysis;
        try
        {
            // Only a parse failure or a read error becomes PartsUnreadableSentence. Any other
            // exception from Parse propagates unchanged.
            analysis = VoicePrepareRequest.Parse(File.ReadAllText(parts));
        }
        catch (Exception exception) when (exception is FormatException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(PartsUnreadableSentence, exception);
        }

        // The recording the parts were cut from is checked as well, since the child opens it to
        // cut the parts. A moved or deleted recording gets the recording sentence, not the parts
        // one.
        if (!Path.IsPathFullyQualified(analysis.Recording) || !File.Exists(analysis.Recording))
            throw new InvalidOperationException(RecordingUnreadableSentence);
        // Every part must start at zero or later, end after it starts, and carry a transcript. A
        // part from 4.0 to 4.0 has no length and is refused, as is one whose transcript is only
        // spaces.
        if (analysis.Clips.Any(c =>
                !(c.End > c.Start)
                || c.Start < 0
                || string.IsNullOrWhiteSpace(c.Transcript)))
            throw new InvalidOperationException(PartsUnreadableSentence);
    }

    /// <summary>
    /// The prepare's reference range, read from the recipe through the family
    /// that knows what its settings mean.
    /// </summary>
    private static (double Min, double Max) ReferenceRange(ModelRecipe recipe)
    {
        // The family decides how a recipe's settings are read. Both bounds come from that one
        // settings object.
        var settings = Family.Read(recipe);
        var min = settings.Number("reference_min_seconds");
        var max = settings.Number("reference_max_seconds");
        // No clip could satisfy an empty range: that is a recipe that was
        // wrong, not a user who gave bad clips, so it is named as itself.
        if (min > max) throw new InvalidOperationException(UnusableRecipeSentence);
        // Equal bounds pass, so a range of 10 to 10 is kept and admits only a clip of exactly that
        // length.
        return (min, max);
    }

    /// <summary>
    /// An analysis pass over a recording: listen to it once, put the
    /// likeness's words against the times they were spoken in, and write what was
    /// heard. Nothing is prepared (<see cref="InvalidOperationException"/> for
    /// any failure).
    /// </summary>
    /// <remarks>
    /// A recording that is missing or not named by a full path is refused before
    /// the child runs; one that turns out not to read is named by the child
    /// (<see cref="RecordingUnreadableSentence"/>).
    /// </remarks>
    private async Task AnalyseAsync(
        JobRequest request,
        IJobContext context,
        VoiceRunnerOptions options,
        string recording,
        CancellationToken cancellationToken)
    {
        // This is checked before any model, so a missing recording is named even on a computer
        // without the listening models.
        if (!Path.IsPathFullyQualified(recording) || !File.Exists(recording))
            throw new InvalidOperationException(RecordingUnreadableSentence);

        // The output must be a non-empty full path ending in ".json", compared without case, so
        // "heard.JSON" is accepted and a relative "heard.json" is refused.
        var analysisOut = request.Parameters.GetValueOrDefault("analysisOut");
        if (analysisOut is not { Length: > 0 }
            || !Path.IsPathFullyQualified(analysisOut)
            || !analysisOut.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(BadAnalysisOutSentence);

        // Nothing is prepared here, but the recipe is still needed. Its range bounds which
        // stretches the pass may pick, and its key is pinned in the running map while the child
        // works.
        var recipe = ActiveRecipe();
        RequireRecipeFiles(recipe);

        // All three listening models must be present or the pass never starts;
        // nothing is downloaded here.
        if (!FilesPresent(options.ModelRoot, "voice/whisper-large-v3-turbo")
            || !FilesPresent(options.ModelRoot, "voice/wav2vec2-base-960h")
            || !FilesPresent(options.ModelRoot, "voice/wav2vec2-base-superb-sv"))
            throw new InvalidOperationException(ModelsMissingSentence);

        // The same bounds a later prepare will enforce, so stretches picked here should pass as
        // clips then.
        var (minimum, maximum) = ReferenceRange(recipe);
        var directory = Path.GetDirectoryName(analysisOut);
        // Only a path with a directory part creates one, since the child writes the output file
        // but may not create its folder.
        if (directory is { Length: > 0 }) Directory.CreateDirectory(directory);
        // A file left by an earlier pass must not stand in for this one's, so
        // its time is noted first; DateTime.MinValue stands for "no file".
        var before = File.Exists(analysisOut) ? File.GetLastWriteTimeUtc(analysisOut) : DateTime.MinValue;
        // The recording limit of 1800 seconds is the same 30 minutes that RecordingTooLongSentence
        // states, because 1800 divided by 60 is 30.
        var arguments = new List<string>
        {
            Path.Combine(options.ScriptsDirectory, "voice_recording.py"),
            "--recording", recording,
            "--out", analysisOut,
            "--whisper", Path.GetFullPath(Path.Combine(options.ModelRoot, "voice/whisper-large-v3-turbo")),
            "--aligner", Path.GetFullPath(Path.Combine(options.ModelRoot, "voice/wav2vec2-base-960h")),
            "--embedder", Path.GetFullPath(Path.Combine(options.ModelRoot, "voice/wav2vec2-base-superb-sv")),
            "--embedder-kind", "wav2vec2-sv",
            "--transcriber", "openai/whisper-large-v3-turbo@41f01f3fe87f28c78e2fbf8b568835947dd65ed9",
            "--reference-min-seconds", Invariant(minimum),
            "--reference-max-seconds", Invariant(maximum),
            "--recording-max-seconds", Invariant(RecordingAnalysis.MaxRecordingSeconds),
        };

        // The map turns clip-unreadable and clip-no-speech into the recording sentences. Any other
        // code, such as recording-language, goes through RefusalSentence with this range.
        await RunChildAsync(request, context, options, recipe, arguments, options.PrepareDeadline, cancellationToken,
            referenceRange: (minimum, maximum), refusals: AnalysisRefusals).ConfigureAwait(false);

        // A successful exit is not enough: the output must exist and carry a write time strictly
        // later than the one noted before the run. A child that exits 0 without writing leaves the
        // old time, or no file, and is refused.
        if (!File.Exists(analysisOut) || File.GetLastWriteTimeUtc(analysisOut) <= before)
            throw new InvalidOperationException(RecordingUnreadableSentence);
    }

    /// <summary>
    /// An async method, so unlike PrepareAsync its refusals arrive through the returned task.
    /// </summary>
    private async Task SpeakAsync(JobRequest request, IJobContext context, CancellationToken cancellationToken)
    {
        var options = _options();
        // Consent and id safety come first, before the text or the output path is looked at.
        var likenessId = RequireLikeness(request);

        var text = request.Parameters.GetValueOrDefault("text") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException(RefusalSentence("text-empty"));
        // The text is counted in Unicode scalar values, not UTF-16 units. A character outside the
        // basic plane, such as many emoji, counts once here but twice in string.Length. The limit
        // of 2000 matches the one the text-too-long sentence states.
        if (text.EnumerateRunes().Count() > VoiceLimits.MaxTextChars)
            throw new InvalidOperationException(RefusalSentence("text-too-long"));

        // Calletec picks this location and names it, so only a file it asked for
        // may be written -- and only a .wav: the extension is where a player reads
        // the format off.
        var outPath = request.Parameters.GetValueOrDefault("outPath");
        // "a.WAV" at a full path is accepted, while "a.wave" or a relative "a.wav" is refused with
        // BadOutSentence.
        if (string.IsNullOrWhiteSpace(outPath) || !Path.IsPathFullyQualified(outPath)
            || !string.Equals(Path.GetExtension(outPath), ".wav", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(BadOutSentence);

        var voiceDirectory = options.VoiceDirectory(likenessId);
        // The descriptor is what marks a voice as prepared. A voice folder without it is refused
        // with the voice-not-prepared sentence.
        if (!File.Exists(Path.Combine(voiceDirectory, "voice.json")))
            throw new InvalidOperationException(RefusalSentence("voice-not-prepared"));
        // The one its descriptor pinned, since two voices on a computer need not
        // have been made with the same recipe; a voice that names no recipe is
        // refused here until it is made again.
        var recipe = PinnedRecipe(voiceDirectory);
        // The folder handed to the child is the one holding the pinned recipe's files, checked at
        // their pinned lengths.
        var modelFolder = RequireRecipeFiles(recipe);
        var settings = Family.Read(recipe);

        // The output folder is created before the child runs, so the child only has to write the
        // file.
        Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
        // The text becomes a file rather than an argument, so nothing the user is
        // saying is ever spliced into a command line. It sits in the voice folder
        // and is removed whatever happens, since the words are not the product.
        var textFile = Path.Combine(voiceDirectory, $"speak-{context.JobId}.txt");
        await File.WriteAllTextAsync(textFile, text, cancellationToken).ConfigureAwait(false);
        try
        {
            // The sampling values all come from the recipe's settings. Numbers use round-trip
            // invariant formatting, so 0.95 reaches the child as "0.95" even on a worker whose
            // culture writes "0,95".
            var arguments = new List<string>
            {
                Path.Combine(options.ScriptsDirectory, "voice_speak.py"),
                "--voice-dir", voiceDirectory,
                "--model", modelFolder,
                "--text-file", textFile,
                "--out", outPath,
                // Every value the child will hand to the model is the one the
                // recipe committed to, read here rather than invented again on
                // the worker.
                "--recipe", recipe.Key,
                "--dtype", settings.Choice("dtype"),
                "--top-k", Invariant(settings.Whole("top_k")),
                "--top-p", Invariant(settings.Number("top_p")),
                "--temperature", Invariant(settings.Number("temperature")),
                "--repetition-penalty", Invariant(settings.Number("repetition_penalty")),
            };
            // The seed is optional: an empty or missing value adds no flag.
            var seed = request.Parameters.GetValueOrDefault("seed");
            if (seed is { Length: > 0 })
            {
                // NumberStyles.Integer accepts surrounding spaces and a sign, and the value is
                // written back out. So " 42" reaches the child as "42", while "4.2" or a value
                // beyond the int range is refused.
                if (!int.TryParse(seed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                    throw new InvalidOperationException("The seed must be a whole number.");
                arguments.Add("--seed"); arguments.Add(value.ToString(CultureInfo.InvariantCulture));
            }

            // Speaking passes no range or refusal map, so its codes use the default-range
            // sentences.
            await RunChildAsync(request, context, options, recipe, arguments, options.SpeakDeadline, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, refusal, cancellation and timeout alike. A failed delete is ignored
            // rather than hiding the job's real outcome.
            TryDelete(textFile);
        }

        // Reached only when the child finished without a refusal or failure. Otherwise the
        // exceptions above skip it.
        Record(request, context, likenessId, outPath);
    }

    /// <summary>
    /// Validates the likeness reference a voice job names, returning the id the
    /// store isolates by. A job with no reference is the same refusal an
    /// empty id gets, so no voice runs without one.
    /// </summary>
    private string RequireLikeness(JobRequest request)
    {
        // The same parameter is read again after the GPU turn, so both consent checks judge the
        // same id.
        var likenessId = request.Parameters.GetValueOrDefault("picturedConsentLikenessId");
        // Consent is checked before the id's shape, so a consent refusal is raised as
        // VoiceConsentRefusedException rather than as the bad-id sentence.
        var refusal = PicturedConsentEnforcement.VoiceRefusal(_consent, likenessId);
        if (refusal is not null) throw new VoiceConsentRefusedException(refusal);

        // The returned id is the one VoiceDirectory builds the voice folder from, which is why it
        // has to pass this check first.
        if (!VoiceLimits.IsSafeLikenessId(likenessId)) throw new InvalidOperationException(BadLikenessSentence);
        return likenessId!;
    }

    /// <summary>
    /// Runs one voice child with every gate a voice job is refused by.
    /// </summary>
    /// <exception cref="OperationCanceledException">Cancelled by the shared runner.</exception>
    /// <exception cref="InvalidOperationException">The child exited non-zero, or a known refusal code closed it.</exception>
    private async Task RunChildAsync(
        JobRequest request,
        IJobContext context,
        VoiceRunnerOptions options,
        ModelRecipe recipe,
        IReadOnlyList<string> arguments,
        TimeSpan deadline,
        CancellationToken cancellationToken,
        (double Min, double Max)? referenceRange = null,
        IReadOnlyDictionary<string, string>? refusals = null)
    {
        // A computer with no CUDA device is refused before any model is handed
        // to the GPU.
        if (_cuda?.Read().Answer == CudaDeviceAnswer.Absent) throw new InvalidOperationException(NoGpuSentence);
        // Scripts are placed, when the options ask for it, before the GPU turn is taken.
        if (options.PlaceScripts) BackendScripts.Ensure(RuntimeComponent.Voice, options.ScriptsDirectory);

        // A concurrent queue, because the line callback appends to it while the progress callback
        // copies it.
        var tail = new ConcurrentQueue<string>();
        // The child's own words for a known code, when it named one.
        // The last code printed is the one that closed the run.
        string? refusalCode = null;
        // An update with Current 3 and Total 10 reports "3 of 10", together with a copy of the
        // output tail at that moment.
        var progress = new SynchronousProgress<ProgressUpdate>(update =>
        {
            context.Report(new JobProgress
            {
                Phase = request.Kind,
                Percent = update.Percent,
                Message = string.Create(CultureInfo.InvariantCulture, $"{update.Current} of {update.Total}"),
                LogLines = [.. tail],
            });
        });
        // OnStarted is set only when a process registry exists, so registering the child with that
        // registry is skipped otherwise.
        var spec = new ProcessSpec
        {
            FileName = options.PythonExecutable,
            Arguments = arguments,
            WorkingDirectory = options.ScriptsDirectory,
            Deadline = deadline,
            OnStarted = _processes is null ? null : process => _processes.Register(context.JobId, process),
        };

        // A job cancelled before this point never enters the running map or waits for the GPU.
        cancellationToken.ThrowIfCancellationRequested();
        // Voice jobs share the one GPU lease with renders and standings;
        // a turn that does not fit is refused before any model loads.
        _running[context.JobId] = recipe.Key;
        ProcessResult result;
        try
        {
            // The ticket is disposed when the using block ends, after the child has exited and
            // been unregistered, so the GPU is released only then.
            var (ticket, fits) = await GpuTurn.TakeAsync(_gpuLease, context, cancellationToken).ConfigureAwait(false);
            await using (ticket)
            {
                // When the turn does not fit, RefuseTooLittleFreeMemory decides. It returns
                // without refusing when there is no floor or no readable "freeVramMb" parameter.
                if (!fits) RefuseTooLittleFreeMemory(request, recipe);
                // Consent is checked again after the wait for the GPU, because the turn can queue
                // behind other jobs while consent is revoked.
                var gateRefusal = PicturedConsentEnforcement.VoiceRefusal(
                    _consent,
                    request.Parameters.GetValueOrDefault("picturedConsentLikenessId"));
                if (gateRefusal is not null) throw new VoiceConsentRefusedException(gateRefusal);

                try
                {
                    result = await _processRunner.RunAsync(
                        spec,
                        progress,
                        line =>
                        {
                            // Every line from either channel feeds the tail. Only a stderr line
                            // beginning "VOICE-REFUSED " sets the code, so "VOICE-REFUSED
                            // clip-too-short" gives "clip-too-short", and a later such line
                            // replaces an earlier one.
                            WorkerRunnerCommon.AppendTail(tail, line.Text);
                            // The child's words for itself, which exit code 3
                            // alone could not say.
                            if (line is { Channel: OutputChannel.StandardError, Text: var text }
                                && text.StartsWith("VOICE-REFUSED ", StringComparison.Ordinal))
                                refusalCode = text["VOICE-REFUSED ".Length..].Trim();
                        },
                        cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // Runs whether the child succeeded, failed or threw, so the registry never
                    // keeps a process that has ended.
                    _processes?.Unregister(context.JobId);
                }
            }
        }
        finally
        {
            // Also runs when the GPU turn or the consent check throws, so PinnedRecipeKeys stops
            // reporting this key once the job stops working.
            _running.TryRemove(context.JobId, out _);
        }

        // Cancellation is checked first, so a cancelled child is never reported as a refusal or
        // failure.
        WorkerRunnerCommon.ThrowIfCancelled(result, cancellationToken);

        // A refusal needs all three conditions: exit code 3, a printed code, and no timeout. A
        // timed-out child that exits 3 goes on to the generic failure checks.
        if (result.ExitCode == 3 && refusalCode is not null && !result.TimedOut)
        {
            // The map wins, then the range, then the default. In an analysis pass, clip-no-speech
            // gives RecordingNoSpeechSentence, while recording-language is not in the map and goes
            // through RefusalSentence with the range.
            var message = (referenceRange, refusals) switch
            {
                (_, { } dictionary) when dictionary.GetValueOrDefault(refusalCode) is { } analysis => analysis,
                ({ } range, _) => RefusalSentence(refusalCode, range.Min, range.Max),
                _ => RefusalSentence(refusalCode),
            };
            throw new InvalidOperationException(message);
        }

        // Any other non-zero exit falls to the shared failure check, with the tail kept for
        // diagnosis.
        WorkerRunnerCommon.NoteOutputFault(tail, result);
        WorkerRunnerCommon.ThrowIfFailed(result, "voice", 0);
    }

    /// <summary>Refuses before a model load if free VRAM cannot host this pass.</summary>
    private static void RefuseTooLittleFreeMemory(JobRequest request, ModelRecipe recipe)
    {
        // A kind with no descriptor, or a descriptor with no floor, is never refused for memory.
        var need = PipelineDescriptors.VoiceGpuNeed(request.Kind);
        if (need?.MinimumVramMb is not { } floor) return;
        var raw = request.Parameters.GetValueOrDefault("freeVramMb");
        // A missing or non-numeric "freeVramMb" also skips the check, so free memory is judged
        // only from what the request reports.
        if (raw is not { Length: > 0 } || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var freeMb)) return;
        // Speaking also needs the recipe's own GPU need; preparing guards on the
        // floor alone.
        var required = request.Kind == "voice-speak" ? Math.Max(floor, recipe.GpuNeedMb) : floor;
        // If the floor were 6000 and the recipe needed 8000, speaking would require 8000. A
        // request reporting 7000 free would then read "7,000 MB free ... needs 8,000 MB", with the
        // invariant "N0" grouping.
        if (freeMb < required)
            throw new InvalidOperationException(
                $"Your GPU has {freeMb.ToString("N0", CultureInfo.InvariantCulture)} MB free, and making a voice needs {required.ToString("N0", CultureInfo.InvariantCulture)} MB. Close what you can spare, then try again.");
    }

    /// <summary>
    /// Every recipe key owned by a job working now or a stored voice on this
    /// computer. A voice whose descriptor cannot be read vetoes removal
    /// rather than letting its recipe go.
    /// </summary>
    public IEnumerable<string> PinnedRecipeKeys()
    {
        // Starts from a copy of the running keys, so jobs that are working now pin their recipes
        // even before they have written a voice.
        var pinned = new List<string>(_running.Values);
        var root = _options().LikenessesRoot;
        // With no likenesses folder, only the running keys are returned.
        if (!Directory.Exists(root)) return pinned;
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                var voice = Path.Combine(directory, "voice");
                // A likeness with no voice descriptor pins nothing.
                if (!File.Exists(Path.Combine(voice, "voice.json"))) continue;
                // A descriptor that cannot be read throws rather than being skipped. Guessing no
                // key would let a recipe that voice needs be removed.
                var (readable, key) = ReadRecipeKey(voice);
                if (!readable)
                    throw new IOException(
                        $"The voice in {directory} cannot be read, so no voice model recipe may be removed.");
                // A readable descriptor that names no key pins nothing. The same key may appear
                // more than once.
                if (key is not null) pinned.Add(key);
            }
        }
        catch (UnauthorizedAccessException exception)
        {
            // A root that cannot be opened vetoes rather than answering as if it
            // were empty.
            throw new IOException(
                "The likenesses folder cannot be read, so no voice model recipe may be removed.",
                exception);
        }

        // Only UnauthorizedAccessException is turned into the veto. Other errors from listing the
        // folder propagate as they are.
        return pinned;
    }

    /// <summary>
    /// The active recipe, checking only that it names the one family this
    /// runner knows rather than one exact member. An update's new member name
    /// is expected; an unknown family is a build that cannot run the
    /// recipe, named as itself.
    /// </summary>
    private ModelRecipe ActiveRecipe()
    {
        // No model choice and no active voice recipe are refused with different sentences, because
        // only the second one is fixed by downloading.
        var recipe = (_models ?? throw new InvalidOperationException(NoModelChoiceSentence))
                         .GetChoice("voice").Active
                     ?? throw new InvalidOperationException(ModelsMissingSentence);
        // Only the family is compared, ordinally, so "Qwen3-TTS" would not match.
        if (!string.Equals(recipe.Family, "qwen3-tts", StringComparison.Ordinal))
            throw new InvalidOperationException(UnknownFamilySentence);
        return recipe;
    }

    /// <summary>
    /// The stored voice's recipe, resolved in the catalogue by the key its
    /// descriptor named.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The descriptor names no key, a key the catalogue does not know, or a
    /// family this runner cannot run; Calletec will not substitute a model that
    /// never rendered the voice.
    /// </exception>
    private ModelRecipe PinnedRecipe(string voiceDirectory)
    {
        var models = _models ?? throw new InvalidOperationException(NoModelChoiceSentence);
        // A descriptor that names no key, or cannot be read, gives the voice-other-model sentence.
        var key = RecipeKeyOf(voiceDirectory) ?? throw new InvalidOperationException(RefusalSentence("voice-other-model"));
        // A key the catalogue no longer resolves is refused; the active recipe is never used in
        // its place.
        if (!models.TryResolvePinned(key, out var recipe))
            throw new InvalidOperationException(PinnedModelGoneSentence);
        // A resolved recipe from a family this runner does not know is refused just as the active
        // one would be.
        if (!string.Equals(recipe.Family, "qwen3-tts", StringComparison.Ordinal))
            throw new InvalidOperationException(UnknownFamilySentence);
        return recipe;
    }

    /// <summary>
    /// The model folder for a recipe, with every file it pins present at its
    /// pinned length.
    /// </summary>
    private string RequireRecipeFiles(ModelRecipe recipe)
    {
        // Each pinned file is checked under this folder at its exact pinned length, so a file cut
        // short by an interrupted copy is refused like a missing one.
        var folder = _models!.FolderOf(recipe);
        foreach (var file in recipe.Files)
        {
            var candidate = new FileInfo(Path.Combine(folder, file.Path));
            if (!candidate.Exists || candidate.Length != file.Length)
                throw new InvalidOperationException(ModelsMissingSentence);
        }

        // Returned so SpeakAsync can hand the child the same folder that was just checked.
        return folder;
    }

    /// <summary>
    /// The recipe key a stored voice's descriptor names, or <c>null</c> for one
    /// that named none or could not be read.
    /// </summary>
    private static string? RecipeKeyOf(string voiceDirectory)
    {
        var (readable, key) = ReadRecipeKey(voiceDirectory);
        // An unreadable descriptor collapses to null here, unlike in PinnedRecipeKeys, where it
        // vetoes removal.
        return readable ? key : null;
    }

    /// <summary>
    /// What a voice's descriptor says about its recipe key, carrying whether the
    /// read happened at all. A <c>false</c> first element tells a descriptor that
    /// cannot be read apart from one that names no key, so the pin errs on the
    /// side of keeping a recipe.
    /// </summary>
    private static (bool Readable, string? Key) ReadRecipeKey(string voiceDirectory)
    {
        var path = Path.Combine(voiceDirectory, "voice.json");
        try
        {
            // A missing file counts as readable with no key. PinnedRecipeKeys never reaches this
            // case, because it skips folders without the descriptor first.
            if (!File.Exists(path)) return (true, null);
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // A root that is not an object, a missing "recipe" property, or a non-string value all
            // give readable with no key.
            if (document.RootElement.ValueKind is not JsonValueKind.Object
                || !document.RootElement.TryGetProperty("recipe", out var element)
                || element.ValueKind is not JsonValueKind.String)
                return (true, null);
            var key = element.GetString();
            // An empty string is treated the same as no key.
            return (true, key is { Length: > 0 } ? key : null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only read and JSON errors mark the descriptor unreadable. Anything else propagates.
            return (false, null);
        }
    }

    /// <summary>
    /// The "R" format writes a number that parses back to the same double, so 9 becomes "9" and
    /// 0.95 becomes "0.95".
    /// </summary>
    private static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);

    private static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Appends the produced voice to the shared store, with facts read from the
    /// file the child wrote -- never ones the child asserted. A file that will
    /// not read back is refused rather than recorded.
    /// </summary>
    private void Record(JobRequest request, IJobContext context, string likenessId, string outPath)
    {
        // A WAV that will not read back refuses the job, so no output record is kept for it.
        var facts = WavFacts.TryRead(outPath) ?? throw new InvalidOperationException(UnreadableOutputSentence);

        // The size and duration come from the file on disk. A duration of 4.12345 seconds is
        // stored as 4.123.
        var output = new ProducedOutput
        {
            Path = outPath,
            MediaType = "audio",
            MimeType = "audio/wav",
            DurationSeconds = Math.Round(facts.DurationSeconds, 3),
            SizeBytes = new FileInfo(outPath).Length,
            SourceJobId = context.JobId.ToString(),
            SourceJobKind = request.Kind,
            LikenessId = likenessId,
            CreatedAtUtc = _clock.GetUtcNow(),
        };
        _outputs?.Append(output);

        // The final report uses one decimal place, so a duration of 4.123 reads "4.1 seconds of
        // voice written."
        context.Report(new JobProgress
        {
            Phase = request.Kind,
            Percent = 100,
            Message = $"{output.DurationSeconds?.ToString("0.0", CultureInfo.InvariantCulture)} seconds of voice written.",
        });
    }

    private static bool FilesPresent(string modelRoot, string directory)
    {
        // A model's files are every descriptor under its folder, so
        // present is every one at its expected length, not one file that
        // happens to exist.
        foreach (var artifact in VoiceModelArtifacts.All)
        {
            // The trailing "/" keeps a folder "voice/a" from matching an artifact under a sibling
            // such as "voice/ab/".
            if (!artifact.FileName.StartsWith(directory + "/", StringComparison.Ordinal)) continue;
            var file = new FileInfo(Path.Combine(modelRoot, artifact.FileName));
            if (!file.Exists) return false;
            // An artifact with no expected length is checked only for existence.
            if (artifact.ExpectedLength is { } length && file.Length != length) return false;
        }

        return true;
    }

    private static void TryDelete(string path)
    {
        // File.Delete does not throw for a missing file, so a text file that was never written is
        // also fine here.
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
