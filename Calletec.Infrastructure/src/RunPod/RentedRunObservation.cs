/*
 * What can be seen of a rented run from outside: its stage, the card and data centre it runs on,
 * the worker, and whether RunPod confirmed no worker holds it. It is read off the endpoint's
 * worker listing while the run is live, and otherwise carried forward from the last reading with
 * the stage the job's own state implies.
 */
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod.Observability;

namespace Calletec.Infrastructure.RunPod;

public sealed record RentedRunObservation(
    RentedRunStage Stage,
    string? Card,
    string? DataCentre,
    string? WorkerId,
    bool NoWorkerConfirmed)
{
    /// <summary>How often a run whose card is already known has its workers read again.</summary>
    public static readonly TimeSpan KnownCardRefresh = TimeSpan.FromMinutes(1);

    public bool HasCard => Card is { Length: > 0 };

    /// <summary>The observation a worker listing gives for a run in <paramref name="state"/>.</summary>
    public static RentedRunObservation Derive(JobState state, ObservedWorkerListing workers, RentedRunObservation? previous)
    {
        ArgumentNullException.ThrowIfNull(workers);
        var live = workers.Workers
            .Where(worker => !worker.IsStale)
            .OrderByDescending(worker => worker.Status == ObservedWorkerStatus.Running)
            .FirstOrDefault(worker => worker.Status is ObservedWorkerStatus.Running or ObservedWorkerStatus.Initializing or ObservedWorkerStatus.Idle);
        if (live is null)
        {
            return (previous ?? FromStateAlone(state, null)) with
            {
                Stage = StageOf(state, starting: false),
                NoWorkerConfirmed = workers.Summary.Total == 0,
            };
        }

        return new RentedRunObservation(
            state == JobState.Queued && live.Status == ObservedWorkerStatus.Initializing ? RentedRunStage.Starting : StageOf(state, starting: false),
            Blank(live.GpuTypeId) ?? previous?.Card,
            Blank(live.DataCenterId) ?? previous?.DataCentre,
            live.Id,
            NoWorkerConfirmed: false);
    }

    /// <summary>The observation the job's state alone gives, keeping what an earlier reading knew.</summary>
    public static RentedRunObservation FromStateAlone(JobState state, RentedRunObservation? previous) =>
        previous is null
            ? new RentedRunObservation(StageOf(state, starting: false), null, null, null, false)
            : previous with { Stage = StageOf(state, starting: false) };

    private static RentedRunStage StageOf(JobState state, bool starting) => state switch
    {
        JobState.Queued => starting ? RentedRunStage.Starting : RentedRunStage.Queued,
        _ => RentedRunStage.Running,
    };

    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
}
