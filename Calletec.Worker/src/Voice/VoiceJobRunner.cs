/*
 * Registers two job kinds with a job runner registry and holds the collaborators, settings factory
 * and fixed refusal sentences they share. Each job reads the options once, checks the likeness
 * reference against the consent gate, and validates its paths and model files. It then starts one
 * Python child through the process runner while holding the GPU lease the video pipeline also
 * uses. The child's exit code and any refusal code it printed become one of the sentences declared
 * here, or the generic failure. While a child runs, its recipe key sits in a concurrent map, so
 * PinnedRecipeKeys can report it from another thread until the child exits.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Calletec.Core.ModelChoice;
using Calletec.Core.Outputs;
using Calletec.Core.Pipelines;
using Calletec.Core.Speech;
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

/// <summary>
/// Runs the two voice commands on the worker, each in its own Python
/// process through the one shared process runner:
/// <c>voice-prepare</c> reads reference clips of a likeness and writes that
/// likeness's voice into <c>likenesses/&lt;id&gt;/voice/</c>; <c>voice-speak</c>
/// voices text in it and writes a <c>.wav</c> where the caller asks. Both sit
/// in the ordinary queue and event stream, so they are cancellable and
/// restart-visible, and both name the likeness as a gate reference, so a
/// consent revoked while the job waits refuses it.
///
/// <para>
/// Voicing takes the video pipeline's shared GPU lease (<see cref="IGpuLease"/>):
/// a voice never holds the GPU while another job holds it.
/// </para>
///
/// <para>
/// Progress is read from the child's progress lines, and a failure is
/// translated into a sentence, with the trimmed output tail kept for
/// diagnosis. The child is only ever told the paths it needs (the likeness's
/// voice folder, the text file, the output path).
/// </para>
/// </summary>
public sealed partial class VoiceJobRunner : IJobRunnerSource, IModelRecipePinSource
{
    /// <summary>
    /// The one model family this runner can run, which reads a recipe's
    /// settings.
    /// </summary>
    private static readonly Qwen3TtsModelFamily Family = new();

    /// <summary>
    /// The sentence a reader sees when a recording is longer than the 1800
    /// seconds the analysis pass accepts.
    /// </summary>
    public static readonly string RecordingTooLongSentence = string.Create(
        CultureInfo.InvariantCulture,
        $"That recording is longer than {30d:0} minutes. Listen to a shorter part of it.");

    /// <summary>
    /// The sentence a reader sees when the likeness named in a job is not a safe
    /// name of one this computer made. Said once here so the parameter check and
    /// its refusal cannot drift apart.
    /// </summary>
    public const string BadLikenessSentence =
        "That likeness id is not one Calletec made, so no voice was made.";

    /// <summary>
    /// Seen when the voice models are not all present and intact for the model
    /// the recipe names. Naming the download is the fix; Calletec itself
    /// fetches nothing.
    /// </summary>
    public const string ModelsMissingSentence =
        "The voice model files are not on this computer. Run calletec voice download, then try again.";

    /// <summary>
    /// Seen on a worker that was never handed a model choice.
    /// </summary>
    public const string NoModelChoiceSentence =
        "Voice cannot find its voice model on this computer, because model choice is not set up here.";

    /// <summary>
    /// Seen when a voice names a recipe key that is not in the catalogue any
    /// more. The key is never guessed at; making the voice again is how it
    /// becomes another model's.
    /// </summary>
    public const string PinnedModelGoneSentence =
        "This voice was made with a voice model that is no longer on this computer. Prepare the voice again.";

    /// <summary>Seen on a catalogued recipe whose family this version does not run.</summary>
    public const string UnknownFamilySentence =
        "This version of Calletec cannot run that voice model.";

    /// <summary>
    /// Seen when a recipe's reference range is empty, so no clip could ever
    /// satisfy it.
    /// </summary>
    public const string UnusableRecipeSentence =
        "This voice model's settings admit no reference clip, so Calletec cannot prepare a voice with it.";

    /// <summary>
    /// Seen when no GPU can be found, so the refusal is plain rather than
    /// failing in CUDA later.
    /// </summary>
    public const string NoGpuSentence =
        "Making a voice needs an NVIDIA GPU, and Calletec found none on this computer.";

    /// <summary>Seen when <c>voice-prepare</c> names no clips at all.</summary>
    public const string NoClipsSentence =
        "Give at least one reference clip of the voice.";

    /// <summary>
    /// Seen when a prepare names both clips and the parts of a recording -- the
    /// two ways there are of choosing the clips, and never both.
    /// </summary>
    public const string ClipsAndPartsSentence =
        "Give either reference clips or the parts of a recording, not both.";

    /// <summary>
    /// Seen when the parts of a recording passed to <c>voice-prepare</c> cannot be
    /// read back, or describe a part that cannot be.
    /// </summary>
    public const string PartsUnreadableSentence =
        "Calletec could not read the parts of that recording. Listen to the recording again.";

    /// <summary>
    /// Seen when a recording is missing, cannot be opened, or the analysis pass
    /// left no fresh result for it.
    /// </summary>
    public const string RecordingUnreadableSentence =
        "Calletec could not read that recording. Give a WAV, FLAC or MP3 file, or listen to it again.";

    /// <summary>
    /// Seen when a recording passed to the analysis pass holds no words at all.
    /// </summary>
    public const string RecordingNoSpeechSentence =
        "Calletec heard no words in that recording. Listen to a part where the likeness talks.";

    /// <summary>
    /// Seen when the recording's own language is not English.
    /// </summary>
    public const string RecordingLanguageSentence =
        "Calletec can learn a voice from a recording in English only. For another language, give reference clips of the voice instead.";

    /// <summary>
    /// Seen when a recording has no sound to listen to.
    /// </summary>
    public const string RecordingNoSoundSentence =
        "That video has no sound, so there is no voice in it to learn. Give a video in which the likeness talks.";

    /// <summary>
    /// Seen when the place to write what the listening pass found cannot be
    /// trusted, or the worker has not been handed one. The child names this path,
    /// so only a file this command asked for may be written.
    /// </summary>
    public const string BadAnalysisOutSentence =
        "Write what Calletec heard to a .json file, named by its full path.";

    /// <summary>
    /// Seen when the place to write the voice cannot be trusted, or the worker
    /// has not been handed one. The child names this path, so only a file this
    /// command asked for may be written.
    /// </summary>
    public const string BadOutSentence = "Write the voice to a .wav file, named by its full path.";

    /// <summary>Seen when the child reports success but the bytes will not read back.</summary>
    public const string UnreadableOutputSentence =
        "The voice file Calletec made could not be read back, so it was not kept. Try again.";

    /// <summary>
    /// The refusal sentences an analysis pass can raise, by the code the child
    /// printed, where a code means the recording rather than a clip.
    /// The other codes fall to <see cref="RefusalSentence(string, double, double)"/>.
    /// </summary>
    private static readonly Dictionary<string, string> AnalysisRefusals = new(StringComparer.Ordinal)
    {
        ["clip-unreadable"] = RecordingUnreadableSentence,
        ["clip-no-speech"] = RecordingNoSpeechSentence,
    };

    /// <summary>
    /// The refusal sentences a prepare from the parts of a recording can raise.
    /// The parts are cut from one recording, so a clip that cannot be read means
    /// the recording; every other code means the same as it does for clips.
    /// </summary>
    private static readonly Dictionary<string, string> PartsRefusals = new(StringComparer.Ordinal)
    {
        ["clip-unreadable"] = RecordingUnreadableSentence,
    };

    // Jobs whose child process is running right now, with the recipe key the
    // child uses. An entry leaves when the child exits.
    private readonly ConcurrentDictionary<JobId, string> _running = new();

    /// <summary>
    /// Supplies the gate that refuses a stale request at execution; <c>null</c>
    /// buys no refusal (tests).
    /// </summary>
    private readonly IPicturedConsentStore? _consent;
    /// <summary>
    /// Every child of both kinds goes through this runner. RunChildAsync gives it a ProcessSpec, a
    /// progress sink and a per-line callback. The ProcessResult that comes back, with its exit code
    /// and timed-out flag, decides between a refusal sentence and the generic failure.
    /// </summary>
    private readonly IProcessRunner _processRunner;
    /// <summary>
    /// This is a factory, not a snapshot. PrepareAsync, SpeakAsync and PinnedRecipeKeys each call
    /// it once at their start and use that one value throughout. A single job therefore sees one
    /// consistent set of paths, deadlines and Python executable, and the next job picks up any
    /// change.
    /// </summary>
    private readonly Func<VoiceRunnerOptions> _options;

    /// <summary>
    /// Serialises voicing against the video pipeline's other GPU work.
    /// </summary>
    private readonly IGpuLease _gpuLease;
    /// <summary>
    /// Optional. When it is null, Record still reads the written WAV back and reports the final
    /// progress, but appends nothing to the produced-output store.
    /// </summary>
    private readonly JsonLinesProducedOutputStore? _outputs;
    /// <summary>
    /// Optional. Only an answer of Absent refuses a job with NoGpuSentence. A null probe or any
    /// other answer lets the child start, so a probe that cannot decide does not block voicing.
    /// </summary>
    private readonly ICudaDevicePresence? _cuda;

    /// <summary>
    /// Records each voice child's process under its queue job id, so a cancel from
    /// another process can terminate it; a same-worker cancel already does
    /// through the job's own source.
    /// </summary>
    private readonly IJobProcessRegistry? _processes;

    /// <summary>Supplies "created at" via the injected clock, never <c>DateTime.Now</c>.</summary>
    private readonly TimeProvider _clock;

    /// <summary>Supplies the active voice recipe and each stored one's pinned files.</summary>
    private readonly IModelChoiceService? _models;

    /// <summary>
    /// Builds the runner. <paramref name="options"/> is consulted when each job
    /// runs, so a change of settings does not need a worker restart. Every job
    /// takes <paramref name="gpuLease"/>, the one the pipeline runner also holds:
    /// a voice never works the GPU while another holds it.
    /// </summary>
    public VoiceJobRunner(
        IProcessRunner processRunner,
        Func<VoiceRunnerOptions> options,
        IGpuLease gpuLease,
        IPicturedConsentStore? consent,
        JsonLinesProducedOutputStore? outputs = null,
        ICudaDevicePresence? cuda = null,
        IJobProcessRegistry? processes = null,
        TimeProvider? clock = null,
        IModelChoiceService? models = null)
    {
        // The three collaborators every job needs are checked here, so a missing one fails at
        // construction rather than on the first job. The optional ones stay nullable, and each
        // place that uses them skips its step when they are null. The exception is model choice,
        // whose absence is refused with NoModelChoiceSentence.
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(gpuLease);
        _processRunner = processRunner;
        _options = options;
        _gpuLease = gpuLease;
        // This has no default, so a caller must pass it explicitly, even as null. The same value
        // reaches both consent checks: the one in RequireLikeness and the one after the GPU turn
        // in RunChildAsync.
        _consent = consent;
        _outputs = outputs;
        _cuda = cuda;
        _processes = processes;
        // Falls back to the system clock. A test can pass its own provider so that the
        // CreatedAtUtc that Record writes is predictable.
        _clock = clock ?? TimeProvider.System;
        // When this is null, ActiveRecipe and PinnedRecipe refuse with NoModelChoiceSentence.
        // PinnedRecipeKeys never touches it and still reports running and stored keys.
        _models = models;
    }

    /// <summary>Claims both voice job kinds.</summary>
    public void RegisterInto(IJobRunnerRegistry registry)
    {
        // A null registry fails here, before either kind is registered.
        ArgumentNullException.ThrowIfNull(registry);
        // This one kind covers three requests: a prepare from clips, a prepare from the parts of a
        // recording, and an analysis pass over a whole recording. PrepareAsync sends a request
        // with a non-empty "recording" parameter to AnalyseAsync, so analysis has no job kind of
        // its own.
        registry.Register("voice-prepare", new JobRunner(PrepareAsync));
        // Speaking needs a voice folder that a completed voice-prepare has already filled, because
        // SpeakAsync refuses when voice.json is absent.
        registry.Register("voice-speak", new JobRunner(SpeakAsync));
    }

    /// <summary>
    /// The sentence a reader sees for a known refusal code the child printed.
    /// An unknown code always falls to the generic sentence, never leaking a
    /// raw exception. The reference range spelled is the default one of 9 to 14
    /// seconds.
    /// </summary>
    public static string RefusalSentence(string code) =>
        RefusalSentence(code, 9d, 14d);
}
