using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Processes;
using Calletec.Worker.Render;
using Calletec.Worker.Voice;

namespace Calletec.Worker.Tests;

public sealed class VoiceRunnerTests
{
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
        Assert.Equal(PicturedConsentEnforcement.VoiceRefusal(null, "ada"), e.Message);
        Assert.Empty(children.Specs);
    }

    [Theory]
    [InlineData("clip-too-short", "That clip is shorter than 9 seconds.")]
    [InlineData("voice-other-model", "This voice was made with another voice model.")]
    [InlineData("no-such-code", "Calletec could not make that voice.")]
    public void A_refusal_code_the_child_printed_reads_as_its_sentence(string code, string opening)
        => Assert.StartsWith(opening, VoiceJobRunner.RefusalSentence(code));
}
