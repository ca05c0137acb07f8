/*
 * Tests the voice job runner: both voice job kinds are refused before any child starts when the
 * likeness's consent cannot be read, refusal codes a child prints become sentences, speaking hands
 * the words over in a file and reports the seconds written, and preparing passes the clips and the
 * recipe's reference range. HeldVoiceRecipe answers the model-choice questions with the shipped
 * voice recipe and one test folder.
 */
using System.Diagnostics.CodeAnalysis;
using Calletec.Core.Consent;
using Calletec.Core.ModelChoice;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.ModelChoice;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.Outputs;
using Calletec.Infrastructure.Processes;
using Calletec.Worker.Render;
using Calletec.Worker.Voice;

namespace Calletec.Worker.Tests;

public sealed class VoiceRunnerTests
{
    /// <summary>
    /// Fixed paths used only by the consent refusal tests.
    /// </summary>
    private static VoiceRunnerOptions Options() => new()
    {
        PythonExecutable = "/usr/bin/python3",
        ScriptsDirectory = "/opt/voice",
        ModelRoot = "/opt/models",
        LikenessesRoot = "/tmp/likenesses",
    };

    [Theory]
    [InlineData(VoiceJobKinds.Prepare)]
    [InlineData(VoiceJobKinds.Speak)]
    public async Task A_voice_job_whose_likeness_consent_cannot_be_read_is_refused_before_any_child_starts(string kind)
    {
        var children = new ScriptedProcessRunner((_, _) => new ProcessResult(0, false, []));
        // No consent store is supplied, so the likeness's consent cannot be read.
        var registry = new JobRunnerRegistry(() => [new VoiceJobRunner(children, Options, new GpuLease(), consent: null)]);
        registry.TryGet(kind, out var run);
        var request = new JobRequest(kind)
        {
            Parameters = new Dictionary<string, string>
            {
                [VoiceParameters.LikenessId] = "ada",
                [VoiceParameters.Clips] = "/clips/a.wav",
                [VoiceParameters.Text] = "Hello.",
                [VoiceParameters.OutPath] = "/tmp/out.wav",
            },
        };

        var e = await Assert.ThrowsAsync<VoiceConsentRefusedException>(() => run(request, new RecordingContext(request), CancellationToken.None));
        // The sentence is the one VoiceRefusal builds for a null record and this likeness id.
        Assert.Equal(PicturedConsentEnforcement.VoiceRefusal(null, "ada"), e.Message);
        Assert.Empty(children.Specs);
    }

    /// <summary>
    /// Only the opening of each sentence is compared; an unknown code gets the general
    /// could-not-make sentence.
    /// </summary>
    [Theory]
    [InlineData("clip-too-short", "That clip is shorter than 9 seconds.")]
    [InlineData("voice-other-model", "This voice was made with another voice model.")]
    [InlineData("no-such-code", "Calletec could not make that voice.")]
    public void A_refusal_code_the_child_printed_reads_as_its_sentence(string code, string opening)
        => Assert.StartsWith(opening, VoiceJobRunner.RefusalSentence(code));

    /// <summary>A model choice that holds the shipped voice recipe in one folder.</summary>
    private sealed class HeldVoiceRecipe(string folder) : IModelChoiceService
    {
        public bool OptedIn => true;

        /// <summary>
        /// Members these tests do not rely on throw NotSupportedException, so any call to them
        /// fails the test.
        /// </summary>
        public void SetOptedIn(bool optedIn) => throw new NotSupportedException();

        public Task<CatalogueCheck> CheckAsync(CancellationToken cancellationToken) => throw new NotSupportedException();

        /// <summary>
        /// Both recipe arguments are the shipped voice, reported as up to date.
        /// </summary>
        public FeatureModelChoice GetChoice(string feature) => new(feature, ShippedModelChoice.Voice, ShippedModelChoice.Voice, ModelChoiceStatus.UpToDate);

        public Task<FeatureModelChoice> FollowRecommendationAsync(string feature, IProgress<JobProgress> progress, CancellationToken cancellationToken) => throw new NotSupportedException();

        /// <summary>
        /// Only the shipped voice recipe key resolves; any other key yields null and false.
        /// </summary>
        public bool TryResolvePinned(string key, [NotNullWhen(true)] out ModelRecipe? recipe)
        {
            recipe = key == ShippedModelChoice.VoiceRecipeKey ? ShippedModelChoice.Voice : null;
            return recipe is not null;
        }

        /// <summary>
        /// Every recipe lives in the one folder given to the constructor.
        /// </summary>
        public string FolderOf(ModelRecipe recipe) => folder;

        public IReadOnlyList<ModelRecipe> RemoveUnreferenced(IEnumerable<string> pinnedKeys) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Speaking_with_a_prepared_voice_hands_the_words_over_in_a_file_and_records_the_wav_it_wrote()
    {
        var dir = Directory.CreateTempSubdirectory("calletec-voice-").FullName;
        try
        {
            var paths = new AppDataPaths(dir);
            var consent = new FilePicturedConsentStore(paths);
            // Consent with the voice-only wording, both the consent and voice boxes ticked, taken
            // on this computer.
            consent.Save(new PicturedConsentRecord("ada", "Ada", "Ada", PicturedConsentWording.VoiceOnly,
                [PicturedConsentWording.ConsentsBox, PicturedConsentWording.VoiceBox], DateTimeOffset.UtcNow, PicturedTrainingPlace.ThisComputer));
            var options = new VoiceRunnerOptions { PythonExecutable = "/usr/bin/python3", ScriptsDirectory = dir, ModelRoot = dir, LikenessesRoot = Path.Combine(dir, "likenesses") };
            Directory.CreateDirectory(options.VoiceDirectory("ada"));
            // The prepared voice's voice.json names the shipped recipe key, which TryResolvePinned
            // above resolves.
            File.WriteAllText(Path.Combine(options.VoiceDirectory("ada"), "voice.json"), $$"""{"recipe": "{{ShippedModelChoice.VoiceRecipeKey}}"}""");
            var weights = Path.Combine(dir, "qwen3-tts");
            // Each shipped file is created at its listed length with SetLength, so the weights
            // folder matches the recipe's file list without real data.
            foreach (var file in ShippedModelChoice.Voice.Files)
            {
                var path = Path.Combine(weights, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var stream = File.Create(path);
                stream.SetLength(file.Length);
            }

            string? said = null;
            // The scripted child reads the words from the --text-file path and writes a WAV to the
            // --out path.
            var children = new ScriptedProcessRunner((spec, _) =>
            {
                said = File.ReadAllText(ScriptedProcessRunner.ValueAfter(spec, "--text-file"));
                var wav = ScriptedProcessRunner.ValueAfter(spec, "--out");
                using var writer = new BinaryWriter(File.Create(wav));
                // A 16-bit mono PCM WAV at 24,000 Hz: the RIFF size is 36 plus the data bytes, the
                // byte rate 48,000 is 24,000 times 2 bytes, and 24,000 zero samples make 1.0
                // second.
                var samples = new short[24_000];
                writer.Write("RIFF"u8); writer.Write(36 + samples.Length * 2); writer.Write("WAVEfmt "u8);
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(24_000); writer.Write(48_000); writer.Write((short)2); writer.Write((short)16);
                writer.Write("data"u8); writer.Write(samples.Length * 2);
                foreach (var sample in samples) writer.Write(sample);
                return new ProcessResult(0, false, []);
            });
            var outputs = new JsonLinesProducedOutputStore(paths);
            // Produced outputs go to a JSON-lines store under the test's app data folder.
            var runner = new VoiceJobRunner(children, () => options, new GpuLease(), consent, outputs, models: new HeldVoiceRecipe(weights));
            var registry = new JobRunnerRegistry(() => [runner]);
            registry.TryGet(VoiceJobKinds.Speak, out var run);
            var outPath = Path.Combine(dir, "out", "hello.wav");
            var request = new JobRequest(VoiceJobKinds.Speak)
            {
                Parameters = new Dictionary<string, string>
                {
                    [VoiceParameters.LikenessId] = "ada", [VoiceParameters.Text] = "Hello, it is me.", [VoiceParameters.OutPath] = outPath, [VoiceParameters.Seed] = "7",
                },
            };
            var context = new RecordingContext(request);

            await run(request, context, CancellationToken.None);

            var spec = Assert.Single(children.Specs);
            Assert.Equal("Hello, it is me.", said);
            // The words never appear in the argument list, only in the file.
            Assert.DoesNotContain("Hello, it is me.", spec.Arguments);
            Assert.Equal("7", ScriptedProcessRunner.ValueAfter(spec, "--seed"));
            // The one second of samples shows up in the final report's sentence.
            Assert.Equal("1.0 seconds of voice written.", context.Reports[^1].Message);
            // No file starting with speak- is left in the voice folder after the run.
            Assert.Empty(Directory.GetFiles(options.VoiceDirectory("ada"), "speak-*"));
        }
        finally
        {
            // Deleting in finally removes the temporary folder even when an assertion fails.
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task Preparing_a_voice_sends_the_clips_and_the_recipes_range_and_a_clip_the_child_refuses_is_said_in_that_range()
    {
        var dir = Directory.CreateTempSubdirectory("calletec-voice-").FullName;
        try
        {
            var paths = new AppDataPaths(dir);
            var consent = new FilePicturedConsentStore(paths);
            consent.Save(new PicturedConsentRecord("ada", "Ada", "Ada", PicturedConsentWording.VoiceOnly,
                [PicturedConsentWording.ConsentsBox, PicturedConsentWording.VoiceBox], DateTimeOffset.UtcNow, PicturedTrainingPlace.ThisComputer));
            var options = new VoiceRunnerOptions { PythonExecutable = "/usr/bin/python3", ScriptsDirectory = dir, ModelRoot = Path.Combine(dir, "models"), LikenessesRoot = Path.Combine(dir, "likenesses") };
            // Each model artifact is placed under ModelRoot at its expected length, as are the
            // shipped recipe files below.
            foreach (var artifact in VoiceModelArtifacts.All)
                Sparse(Path.Combine(options.ModelRoot, artifact.FileName), artifact.ExpectedLength);
            var weights = Path.Combine(dir, "qwen3-tts");
            foreach (var file in ShippedModelChoice.Voice.Files)
                Sparse(Path.Combine(weights, file.Path), file.Length);
            var clip = Path.Combine(dir, "clip.wav");
            // A one-byte clip is enough, since the scripted child never reads it.
            File.WriteAllBytes(clip, [0]);

            // The lambda captures this local, so flipping it later makes the next run refuse.
            var refuse = false;
            // A refusal is exit code 3 with a VOICE-REFUSED line naming the code on standard
            // error.
            var children = new ScriptedProcessRunner((spec, _) => refuse
                ? new ProcessResult(3, false, [new ProcessOutputLine(OutputChannel.StandardError, "VOICE-REFUSED clip-too-short")])
                : new ProcessResult(0, false, []));
            var runner = new VoiceJobRunner(children, () => options, new GpuLease(), consent, models: new HeldVoiceRecipe(weights));
            var registry = new JobRunnerRegistry(() => [runner]);
            registry.TryGet(VoiceJobKinds.Prepare, out var run);
            var request = new JobRequest(VoiceJobKinds.Prepare)
            {
                Parameters = new Dictionary<string, string> { [VoiceParameters.LikenessId] = "ada", [VoiceParameters.Clips] = clip },
            };

            await run(request, new RecordingContext(request), CancellationToken.None);
            var spec = Assert.Single(children.Specs);
            Assert.EndsWith("voice_prepare.py", spec.Arguments[0], StringComparison.Ordinal);
            Assert.Equal(options.VoiceDirectory("ada"), ScriptedProcessRunner.ValueAfter(spec, "--out-dir"));
            Assert.Equal(clip, ScriptedProcessRunner.ValueAfter(spec, "--clips"));
            // The minimum reference length the runner sent is kept so the refusal sentence can be
            // checked against it.
            var min = ScriptedProcessRunner.ValueAfter(spec, "--reference-min-seconds");

            refuse = true;
            var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => run(request, new RecordingContext(request), CancellationToken.None));
            // The clip-too-short sentence quotes the same minimum that was sent to the child, so
            // it follows the recipe's range.
            Assert.StartsWith($"That clip is shorter than {min} seconds.", refusal.Message, StringComparison.Ordinal);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>
    /// Creates a file of the given length, making its folder first, without writing data.
    /// </summary>
    private static void Sparse(string path, long length)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        stream.SetLength(length);
    }
}
