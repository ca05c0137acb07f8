/*
 * Runs sittings-run: a sitting's plan journal (one JSON record a line: a header, then one brief per
 * scene) is rendered scene by scene through render.py while the GPU turn is held. Scenes whose
 * outcome the journal already records are not drawn again, so a stopped sitting picks up where it
 * left off. Each scene appends a heartbeat and then its outcome (made or failed, with the picture
 * and the seed it was drawn with); the sitting ends with a finished record saying why it stopped.
 * A picture is checked for a duplicated face and sealed with the output mark like any render.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calletec.Core.Rendering;
using Calletec.Core.Rendering.Sittings;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Worker.Render;

namespace Calletec.Worker.Sittings;

public sealed class SittingsRunJobRunner : IJobRunnerSource
{
    public const string NoPlanSentence =
        "The sitting could not start because its plan could not be read. Nothing has been changed.";

    public const string NothingMadeSentence =
        "The sitting stopped before any picture was made. Nothing left this machine.";

    /// <summary>How a plan journal is written and read: camelCase, enums by name, nulls left out.</summary>
    internal static readonly JsonSerializerOptions PlanJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IProcessRunner _processRunner;
    private readonly Func<RenderRunnerOptions> _options;
    private readonly IGpuLease _gpuLease;
    private readonly IRenderCommandFactory _commands;
    private readonly ICudaDevicePresence? _cuda;
    private readonly IDuplicateFaceCheck? _duplicates;
    private readonly OutputMarkSeal? _seal;
    private readonly IJobProcessRegistry? _processes;
    private readonly TimeProvider _clock;

    public SittingsRunJobRunner(
        IProcessRunner processRunner,
        Func<RenderRunnerOptions> options,
        IGpuLease gpuLease,
        IRenderCommandFactory? commands = null,
        ICudaDevicePresence? cuda = null,
        IDuplicateFaceCheck? duplicates = null,
        OutputMarkSeal? seal = null,
        IJobProcessRegistry? processes = null,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(gpuLease);
        _processRunner = processRunner;
        _options = options;
        _gpuLease = gpuLease;
        _commands = commands ?? new ScriptRenderCommandFactory(options);
        _cuda = cuda;
        _duplicates = duplicates;
        _seal = seal;
        _processes = processes;
        _clock = clock ?? TimeProvider.System;
    }

    public void RegisterInto(IJobRunnerRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        registry.Register(SittingsJobKinds.Run, new JobRunner(RunAsync));
    }

    /// <summary>The plan's readable records, in order; a line that is not a record is passed over.</summary>
    internal static IReadOnlyList<SittingPlanRecord> ReadPlan(string planPath)
    {
        var records = new List<SittingPlanRecord>();
        foreach (var line in File.ReadLines(planPath))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            try
            {
                if (JsonSerializer.Deserialize<SittingPlanRecord>(line, PlanJson) is { } record)
                    records.Add(record);
            }
            catch (JsonException)
            {
                // A torn last line from an interrupted writer.
            }
        }

        return records;
    }

    /// <summary>The briefs still to draw: those with no outcome yet, by index.</summary>
    internal static IReadOnlyList<SittingPlanRecord> Remaining(IReadOnlyList<SittingPlanRecord> records)
    {
        var settled = records
            .Where(r => r.Kind == SittingRecordKind.Outcome && r.Index is not null
                        && r.State is SceneOutcomeState.Made or SceneOutcomeState.Withheld or SceneOutcomeState.Failed)
            .Select(r => r.Index!.Value)
            .ToHashSet();
        return records
            .Where(r => r.Kind == SittingRecordKind.Brief && r.Index is { } index && !settled.Contains(index))
            .OrderBy(r => r.Index)
            .ToArray();
    }

    /// <summary>The render request one brief is drawn with, under the sitting's header.</summary>
    internal static JobRequest SceneRequest(SittingPlanRecord header, SittingPlanRecord brief, IReadOnlyDictionary<string, string> job)
    {
        string Text(double value) => value.ToString(CultureInfo.InvariantCulture);
        var p = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [WorkerParameters.Prompt] = brief.Prompt ?? string.Empty,
            [WorkerParameters.OutDir] = header.OutputDirectory ?? string.Empty,
            [WorkerParameters.Checkpoint] = header.CheckpointPath ?? string.Empty,
        };
        if (brief.Seed is { } seed) p[WorkerParameters.Seed] = seed.ToString(CultureInfo.InvariantCulture);
        if (brief.Width is { } width) p[WorkerParameters.Width] = width.ToString(CultureInfo.InvariantCulture);
        if (brief.Height is { } height) p[WorkerParameters.Height] = height.ToString(CultureInfo.InvariantCulture);
        if (header.Steps is { } steps) p[WorkerParameters.Steps] = steps.ToString(CultureInfo.InvariantCulture);
        if (header.Mu is { } mu) p[WorkerParameters.Mu] = Text(mu);
        if (header.GuidanceScale is { } guidance) p[WorkerParameters.GuidanceScale] = Text(guidance);
        if (header.Fp8Scaled is true) p[WorkerParameters.Fp8Scaled] = "true";
        if (brief.LoraMultiplier is { } multiplier) p[WorkerParameters.LoraMultiplier] = Text(multiplier);
        foreach (var key in new[] { WorkerParameters.MarkOutput, WorkerParameters.DeclaredCountry, WorkerParameters.SignUpCountry, WorkerParameters.BlocksToSwap, WorkerParameters.Traceparent })
            if (job.GetValueOrDefault(key) is { Length: > 0 } value)
                p[key] = value;
        return new JobRequest(WorkerJobKinds.Render) { Parameters = p };
    }

    private async Task RunAsync(JobRequest request, IJobContext context, CancellationToken cancellationToken)
    {
        CudaDeviceGate.EnsureDevice(_cuda, SittingsJobKinds.Run);
        var planPath = request.Parameters.GetValueOrDefault(WorkerParameters.PlanPath);
        if (string.IsNullOrWhiteSpace(planPath) || !File.Exists(planPath))
            throw new InvalidOperationException(NoPlanSentence);
        var records = ReadPlan(planPath);
        var header = records.FirstOrDefault(r => r.Kind == SittingRecordKind.Header)
            ?? throw new InvalidOperationException(NoPlanSentence);
        var remaining = Remaining(records);
        var total = records.Count(r => r.Kind == SittingRecordKind.Brief);
        var options = _options();
        int made = total - remaining.Count, failed = 0;

        var (turn, _) = await GpuTurn.TakeAsync(_gpuLease, context, cancellationToken).ConfigureAwait(false);
        await using (turn.ConfigureAwait(false))
        {
            foreach (var brief in remaining)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    Append(planPath, new SittingPlanRecord { Kind = SittingRecordKind.Finished, SittingId = header.SittingId, StopReason = SittingStopReason.StoppedByYou, CompletedUtc = _clock.GetUtcNow() });
                    throw new OperationCanceledException(cancellationToken);
                }

                var started = _clock.GetUtcNow();
                Append(planPath, new SittingPlanRecord { Kind = SittingRecordKind.Heartbeat, SittingId = header.SittingId, Index = brief.Index, HeartbeatUtc = started });
                var outcome = await DrawAsync(header, brief, request, options, context, cancellationToken).ConfigureAwait(false);
                Append(planPath, outcome with { StartedUtc = started, CompletedUtc = _clock.GetUtcNow() });
                if (outcome.State == SceneOutcomeState.Made)
                    made++;
                else
                    failed++;
                context.Report(new JobProgress
                {
                    Phase = "sittings-run",
                    Step = made + failed,
                    TotalSteps = total,
                    Percent = total == 0 ? 100 : (made + failed) * 100d / total,
                    Message = $"Scene {made + failed} of {total}.",
                });
            }
        }

        Append(planPath, new SittingPlanRecord
        {
            Kind = SittingRecordKind.Finished,
            SittingId = header.SittingId,
            StopReason = made == 0 && failed > 0 ? SittingStopReason.Failed : SittingStopReason.CountReached,
            CompletedUtc = _clock.GetUtcNow(),
        });
        if (made == 0 && failed > 0)
            throw new InvalidOperationException(NothingMadeSentence);
        context.Report(new JobProgress
        {
            Phase = "sittings-run",
            Percent = 100,
            Done = true,
            Message = failed == 0 ? $"The sitting made {made} pictures." : $"The sitting made {made} pictures; {failed} scenes could not be made.",
        });
    }

    /// <summary>Draws one scene and says how it went, as the outcome record to append.</summary>
    private async Task<SittingPlanRecord> DrawAsync(
        SittingPlanRecord header,
        SittingPlanRecord brief,
        JobRequest job,
        RenderRunnerOptions options,
        IJobContext context,
        CancellationToken cancellationToken)
    {
        var scene = SceneRequest(header, brief, job.Parameters);
        var manifest = Path.Combine(Path.GetTempPath(), $"calletec-sitting-{Guid.NewGuid():N}.json");
        try
        {
            var knobs = RenderJobRunner.KnobsFor(scene, options, manifest);
            if ((brief.Negative ?? header.NegativePrompt) is { Length: > 0 } negative)
                knobs = knobs with { Negative = negative };
            var spec = _commands.CreateRenderCommand(scene, knobs);
            ProcessResult result;
            try
            {
                result = await _processRunner.RunAsync(
                    spec with { OnStarted = process => _processes?.Register(context.JobId, process) },
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _processes?.Unregister(context.JobId);
            }

            WorkerRunnerCommon.ThrowIfCancelled(result, cancellationToken);
            var images = RenderJobRunner.ReadManifest(manifest);
            var outcome = new SittingPlanRecord { Kind = SittingRecordKind.Outcome, SittingId = header.SittingId, Index = brief.Index };
            if (WorkerRunnerCommon.Failed(result) || images.Count == 0)
                return outcome with { State = SceneOutcomeState.Failed, FailureText = WorkerRunnerCommon.OwnerFailure("render", images.Count, WorkerRunnerCommon.CauseOf(result)) };

            var picture = images[0];
            var withheld = false;
            if (_duplicates is not null)
            {
                var check = await _duplicates.InspectAsync([picture], 1, cancellationToken).ConfigureAwait(false);
                withheld = check.Any(o => DuplicateFacePolicy.Decide(o.Hit, DuplicateFacePolicy.MaxAttempts) == DuplicateFaceAction.Mark);
            }

            if (_seal is not null)
            {
                var country = scene.Parameters.GetValueOrDefault(WorkerParameters.DeclaredCountry)
                    ?? scene.Parameters.GetValueOrDefault(WorkerParameters.SignUpCountry) ?? string.Empty;
                var mark = string.Equals(scene.Parameters.GetValueOrDefault(WorkerParameters.MarkOutput), "true", StringComparison.OrdinalIgnoreCase);
                await _seal(context.JobId, picture, country, mark, cancellationToken).ConfigureAwait(false);
            }

            return outcome with
            {
                State = withheld ? SceneOutcomeState.Withheld : SceneOutcomeState.Made,
                OutputPath = picture,
                DrawnSeed = SavedFrameName.SeedOf(picture) ?? brief.Seed,
            };
        }
        finally
        {
            WorkerBackendScript.TryDelete(manifest);
        }
    }

    private static void Append(string planPath, SittingPlanRecord record)
        => File.AppendAllText(planPath, JsonSerializer.Serialize(record, PlanJson) + "\n");
}
