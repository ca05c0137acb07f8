/*
 * Proves that a render tied to a likeness whose consent was withdrawn fails with
 * RevokedModelException before the scripted child process is asked to run anything.
 */
using Calletec.Core.Consent;
using Calletec.Core.Rendering;
using Calletec.Core.Training;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Worker.Render;

namespace Calletec.Worker.Tests.Safeguards;

/// <summary>A likeness whose consent was withdrawn is not rendered on this computer.</summary>
public sealed class WithdrawnConsentRenderTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("calletec-withdrawn-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task A_render_of_a_withdrawn_likeness_is_refused_before_the_child_starts()
    {
        // The consent store lives under the temporary root, so saving and withdrawing touch only
        // this test's files.
        var consent = new FilePicturedConsentStore(new AppDataPaths(_root));
        consent.Save(new PicturedConsentRecord("ada", "Ada", "Ada model", PicturedConsentWording.Current, ["consents"],
            DateTimeOffset.UnixEpoch, PicturedTrainingPlace.ThisComputer));
        // Withdrawn one day after it was given, so the store holds the record together with a
        // later withdrawal.
        consent.Withdraw("ada", DateTimeOffset.UnixEpoch.AddDays(1));
        // Would report success for any command, so only the empty Specs list below shows the
        // refusal came first.
        var child = new ScriptedProcessRunner((_, _) => new ProcessResult(0, false, []));
        var runner = new RenderJobRunner(child, () => new RenderRunnerOptions
        {
            Models = new BaseModelCatalogue([new Krea2Profile()]),
            InferencePythonExecutable = "/usr/bin/python3",
            RenderScript = "/opt/inference/render.py",
            Settings = new RenderSettings(),
        }, new GpuLease(), consent: consent);
        // Looked up by job kind through the registry rather than called directly.
        Assert.True(new JobRunnerRegistry(() => [runner]).TryGet(WorkerJobKinds.Render, out var run));
        // The picturedConsentLikenessId parameter links this render to the consent record saved
        // above.
        var request = new JobRequest(WorkerJobKinds.Render)
        {
            Parameters = new Dictionary<string, string>
            {
                [WorkerParameters.Prompt] = "ohwx ada on a beach",
                [WorkerParameters.OutDir] = Path.Combine(_root, "out"),
                ["picturedConsentLikenessId"] = "ada",
            },
        };

        var refused = await Assert.ThrowsAsync<RevokedModelException>(() => run(request, new RecordingContext(request), CancellationToken.None));

        // The message is the exception's fixed sentence, not text from any child.
        Assert.Equal(RevokedModelException.Sentence, refused.Message);
        Assert.Empty(child.Specs);
    }
}
