/*
 * Defines the immutable snapshot of a job's state that the daemon sends to the ViewModel with each
 * progress notification, covering phase, download, training, timing, worker, rental, upload,
 * hardware, pause and outcome details. FromTraining builds a fresh snapshot by projecting a
 * TrainingProgress into the trainer-specific fields, and leaves every other member at its default.
 * WithHardwareReadings then returns a copy carrying one telemetry sample's eleven readings, so a
 * caller can build from training and then attach hardware in either order of refreshes. Any other
 * field is filled by the caller through an object initialiser or a with expression, since nothing
 * on the record can be changed after construction.
 */
using System.Diagnostics.CodeAnalysis;
using Calletec.Core.Rendering;
using Calletec.Core.Training;
using Calletec.Infrastructure.Hardware;

namespace Calletec.Infrastructure.Jobs;

/// <summary>A point-in-time snapshot of a job, sent from the daemon to the ViewModel as the payload of
/// progress notifications. The trainer-specific fields (<c>Step</c>, <c>TotalSteps</c>, <c>Epoch</c>,
/// <c>TotalEpochs</c>, <c>Loss</c>, <c>LossHistory</c>, <c>EpochBoundaries</c>, <c>Checkpoints</c>,
/// <c>RecommendedCheckpoint</c>, <c>EtaSeconds</c>, <c>SecPerStep</c>) are null/empty for non-train
/// jobs. All members are init-only properties, assigned by name (object initialiser or
/// <see langword="with"/>).
/// </summary>
public sealed record JobProgress
{
    /// <summary>Which <see cref="TrainingPhase"/> is running (<c>TrainingPhase.ToString()</c>),
    /// or <see langword="null"/> outside a training job. An enum name rather than a localised label:
    /// the View owns the human-readable wording.</summary>
    public string? Phase { get; init; }

    /// <summary>1-based index of <see cref="Phase"/> in the trainer's full run, from
    /// <see cref="TrainingPhase"/>'s declaration order (<c>(int)phase + 1</c>).</summary>
    public int PhaseIndex { get; init; }

    /// <summary>Number of phases the trainer's full run has.</summary>
    public int PhaseTotal { get; init; }

    /// <summary>0–100 progress of the whole run. For a snapshot produced by
    /// <see cref="FromTraining"/>, equals <see cref="TrainingProgress.Percent"/>.</summary>
    public double Percent { get; init; }

    /// <summary>Bytes moved so far during the current download phase (0 when unknown).</summary>
    public long BytesTransferred { get; init; }

    /// <summary>Total bytes for the current download phase, <c>0</c> when unknown.</summary>
    public long BytesTotal { get; init; }

    /// <summary>Transfer throughput of the current download, or <see langword="null"/>
    /// when not measured.</summary>
    public double? BytesPerSecond { get; init; }

    /// <summary>Set while the current download's byte counter hasn't advanced. Always
    /// <see langword="false"/> outside a download phase.</summary>
    public bool Stalled { get; init; }

    /// <summary>Free-form human-readable message, or <see langword="null"/> when none was given.</summary>
    public string? Message { get; init; }

    /// <summary>1-based absolute training step.</summary>
    public int Step { get; init; }

    /// <summary>The full planned number of training steps for the run; 0 for a non-training job.</summary>
    public int TotalSteps { get; init; }

    /// <summary>1-based epoch number; 0 before the first epoch is known / for a non-train job.</summary>
    public int Epoch { get; init; }

    /// <summary>Total number of epochs of the run; 0 for a job with no "epoch of N" arithmetic.</summary>
    public int TotalEpochs { get; init; }

    /// <summary>The latest epoch's loss, or <see langword="null"/> when not known.</summary>
    public double? Loss { get; init; }

    /// <summary>Loss samples, one per completed epoch of this run. Empty for a job that's
    /// not training, or before the first epoch has completed.</summary>
    public IReadOnlyList<double> LossHistory { get; init; } = [];

    /// <summary>Indices where epoch-boundary markers should be drawn on the loss chart. Empty when
    /// the job isn't training.</summary>
    public IReadOnlyList<int> EpochBoundaries { get; init; } = [];

    /// <summary>Paths of the checkpoints available to resume from.</summary>
    public IReadOnlyList<string> Checkpoints { get; init; } = [];

    /// <summary>Path of the checkpoint the trainer recommends, or <see langword="null"/> when there is
    /// nothing to recommend yet.</summary>
    public string? RecommendedCheckpoint { get; init; }

    /// <summary>ETA in whole seconds, or <see langword="null"/> when no reliable estimate exists yet.</summary>
    public int? EtaSeconds { get; init; }

    /// <summary>Smoothed seconds-per-step, or <see langword="null"/> when not known. The View reads it;
    /// never computes it.</summary>
    public double? SecPerStep { get; init; }

    /// <summary>When the job started, or <see langword="null"/> when not known.</summary>
    public DateTimeOffset? StartedUtc { get; init; }

    /// <summary>Seconds elapsed since the job started, or <see langword="null"/> when not known.</summary>
    public double? ElapsedSeconds { get; init; }

    /// <summary>Process id of the job's current worker process, or <see langword="null"/> when none.</summary>
    public int? CurrentPid { get; init; }

    /// <summary>Milliseconds the job spent queued.</summary>
    public long QueuedMilliseconds { get; init; }

    /// <summary>Milliseconds the job has been running.</summary>
    public long RunningMilliseconds { get; init; }

    /// <summary>Identifier of the worker running the job, or <see langword="null"/> when not known.</summary>
    public string? WorkerId { get; init; }

    /// <summary>The GPU pool the job runs in, or <see langword="null"/> when not known.</summary>
    public string? GpuPool { get; init; }

    /// <summary>Version of the worker running the job, or <see langword="null"/> when not known.</summary>
    public string? WorkerVersion { get; init; }

    /// <summary>Which rented-run stage is active, or <see langword="null"/> for a local
    /// (non-rented) run.</summary>
    public RentedRunStage? RentedStage { get; init; }

    /// <summary>The GPU model granted for a rented run, or <see langword="null"/> before provisioning
    /// completes / for a local run.</summary>
    public string? RentedCard { get; init; }

    /// <summary>The granted offer's datacentre location, or <see langword="null"/> like
    /// <see cref="RentedCard"/>.</summary>
    public string? RentedDataCentre { get; init; }

    /// <summary>Whether the rented worker has been confirmed.</summary>
    public bool RentedNoWorkerConfirmed { get; init; }

    /// <summary>Photographs uploaded so far in the current upload step.</summary>
    public int PhotographsSent { get; init; }

    /// <summary>Total photographs in the current upload step — the denominator for
    /// <see cref="PhotographsSent"/>.</summary>
    public int PhotographsTotal { get; init; }

    /// <summary>GPU core utilisation (0–100), or <see langword="null"/> when not measured.</summary>
    public double? GpuUtilPercent { get; init; }

    /// <summary>GPU VRAM in use in MiB, or <see langword="null"/> when not measured.</summary>
    public int? VramUsedMb { get; init; }

    /// <summary>Total GPU VRAM in MiB (same rules as <see cref="VramUsedMb"/>).</summary>
    public int? VramTotalMb { get; init; }

    /// <summary>CPU usage in percent, or <see langword="null"/> when not measured.</summary>
    public double? CpuPercent { get; init; }

    /// <summary>RAM in use in MiB, or <see langword="null"/> when not measured
    /// (same rules as <see cref="CpuPercent"/>).</summary>
    public int? RamUsedMb { get; init; }

    /// <summary>Total system RAM in MiB (same rules as <see cref="RamUsedMb"/>) — the denominator.</summary>
    public int? RamTotalMb { get; init; }

    /// <summary>Current GPU core temperature (°C), or <see langword="null"/> when not measured;
    /// <see langword="null"/> means “unknown”, never “cool”.</summary>
    public double? GpuTemperatureC { get; init; }

    /// <summary>Current GPU power draw in watts, or <see langword="null"/> when not measured
    /// (same rules as <see cref="GpuTemperatureC"/>).</summary>
    public double? GpuPowerDrawWatts { get; init; }

    /// <summary>The card's power cap in watts, or <see langword="null"/> alongside
    /// <see cref="GpuPowerDrawWatts"/>.</summary>
    public double? GpuPowerLimitWatts { get; init; }

    /// <summary>Whether the GPU clock is thermally throttled, or <see langword="null"/> when
    /// not measured.</summary>
    public bool? GpuThermalThrottling { get; init; }

    /// <summary>Whether the GPU clock is throttled at its power cap, or <see langword="null"/> when
    /// not measured. Separate from <see cref="GpuThermalThrottling"/>.</summary>
    public bool? GpuPowerCapThrottling { get; init; }

    /// <summary>New output lines produced by this job since the previous snapshot (oldest first).
    /// </summary>
    public IReadOnlyList<string> LogLines { get; init; } = [];

    /// <summary>The job is paused.</summary>
    public bool Paused { get; init; }

    /// <summary>The job is queued, waiting for the GPU.</summary>
    public bool WaitingForGpu { get; init; }

    /// <summary>A rented run is paused until the renter adds credit.</summary>
    public bool CreditPaused { get; init; }

    /// <summary>The shortfall, in US dollars, that the renter is asked to top up, or
    /// <see langword="null"/> when the run isn't credit-paused. Unformatted; the View owns the format.</summary>
    public decimal? CreditPauseShortfallUsd { get; init; }

    /// <summary>The checkpoint path of a credit-paused run, or <see langword="null"/>.</summary>
    public string? CreditPauseCheckpoint { get; init; }

    /// <summary>The newest checkpoint needs to be checked by the owner.</summary>
    public bool NeedsOwnerCheck { get; init; }

    /// <summary>Mark badge text, or <see langword="null"/> when the project carries no marks.</summary>
    public string? MarkBadge { get; init; }

    /// <summary>Per-folder faces-found counts, or <see langword="null"/> outside a detect run.</summary>
    public IReadOnlyDictionary<string, int>? FaceCounts { get; init; }

    /// <summary>Per-folder identity outcomes, or <see langword="null"/> outside a render run.</summary>
    public IReadOnlyDictionary<string, FrameIdentityOutcome>? IdentityOutcomes { get; init; }

    /// <summary>The job produced its artifact successfully.</summary>
    public bool Done { get; init; }

    /// <summary>The job was cancelled.</summary>
    public bool Cancelled { get; init; }

    /// <summary>Non-null when the job failed.</summary>
    public string? Error { get; init; }

    /// <summary>The full multi-line error body, or <see langword="null"/> when there is none.</summary>
    public string? ErrorDetail { get; init; }

    /// <summary>Build a progress snapshot from a <see cref="TrainingProgress"/>, projecting the
    /// trainer-specific fields. <paramref name="message"/> is carried as given.</summary>
    public static JobProgress FromTraining(
        TrainingProgress progress, string? message = null,
        int stepsPerEpoch = 0, int plannedEpochs = 0)
    {
        // A null progress throws here, before any member is read; message may be null and is
        // passed through unchanged. The two trailing arguments default to 0, which switches off
        // both epoch fallbacks below: with stepsPerEpoch 0 the fallback epoch is always 0, and
        // with plannedEpochs 0 a missing trainer total stays 0.
        ArgumentNullException.ThrowIfNull(progress);

        // Computed once and used twice: as the EpochBoundaries list sent to the chart and, through
        // its count, as the basis of the fallback epoch number. The fallback uses the count only
        // when stepsPerEpoch is positive and at least one loss sample exists; otherwise it is 0.
        // For example, with stepsPerEpoch 100, a non-empty loss history and two boundary indices,
        // the fallback is 3, while an empty history gives 0 whatever the boundary count.
        IReadOnlyList<int> boundaryIndices = progress.EpochBoundaryIndices(stepsPerEpoch);

        // Fallback epoch number when the trainer reported none: one more than the epoch
        // boundaries behind the loss history.
        int totalEpochs = stepsPerEpoch > 0 && progress.LossHistory.Count > 0
            ? boundaryIndices.Count + 1
            : 0;

        // Only the phase, percent, message and training fields are set; byte counters, timings,
        // worker, rental, pause and outcome fields keep their defaults (0, false, null or empty),
        // and every hardware reading is null until WithHardwareReadings is applied. PhaseIndex
        // adds one to the enum's underlying value, so a phase whose value is 2 reports 3, and
        // PhaseTotal counts the enum's values through Enum.GetValues. Epoch and TotalEpochs prefer
        // the trainer's own positive figures and fall back only when the trainer reports 0 or
        // less: a trainer epoch of 0 with the example fallback above gives Epoch 3, and a trainer
        // total of 0 with plannedEpochs 10 gives TotalEpochs 10. LossHistory and Checkpoints are
        // projected to plain arrays of loss values and paths via ToArray, so the snapshot keeps
        // its own lists rather than views over the trainer's collections. RecommendedCheckpoint is
        // null whenever RecommendBestCheckpoint returns null, because of the null-conditional
        // access.
        return new JobProgress
        {
            // The phase's enum name; its wording is View-owned.
            Phase = progress.Phase.ToString(),
            PhaseIndex = (int)progress.Phase + 1,
            PhaseTotal = Enum.GetValues<TrainingPhase>().Length,
            Percent = progress.Percent,
            Message = message,
            Step = progress.Step,
            TotalSteps = progress.TotalSteps,
            Epoch = progress.Epoch > 0 ? progress.Epoch : totalEpochs,
            TotalEpochs = progress.TotalEpochs > 0 ? progress.TotalEpochs : plannedEpochs,
            Loss = progress.Loss,
            LossHistory = progress.LossHistory.Select(sample => sample.Loss).ToArray(),
            EpochBoundaries = boundaryIndices,
            Checkpoints = progress.Checkpoints.Select(checkpoint => checkpoint.Path).ToArray(),
            RecommendedCheckpoint = progress.RecommendBestCheckpoint()?.Path,
            EtaSeconds = progress.EtaSeconds,
            SecPerStep = progress.SecPerStep,
        };
    }

    /// <summary>Returns a copy of this snapshot with the hardware readings of
    /// <paramref name="sample"/>.</summary>
    public JobProgress WithHardwareReadings(SystemTelemetrySample sample)
    {
        // A null sample throws before any copy is made. The with expression copies every other
        // member of this snapshot as it stands, so phase, training, pause and outcome fields pass
        // through untouched, and the list and dictionary members refer to the same instances as
        // the original. Only these eleven properties take their values from the sample. Calling
        // this repeatedly with successive samples therefore refreshes hardware readings without
        // rebuilding the rest of the snapshot. A later FromTraining call, in contrast, starts from
        // defaults and drops any readings attached earlier.
        ArgumentNullException.ThrowIfNull(sample);

        // Every reading is replaced: an unmeasured value clears a previously-measured one rather
        // than serving a stale reading beside a fresh sibling.
        return this with
        {
            GpuUtilPercent = sample.GpuUtilPercent,
            VramUsedMb = sample.VramUsedMb,
            VramTotalMb = sample.VramTotalMb,
            CpuPercent = sample.CpuPercent,
            RamUsedMb = sample.RamUsedMb,
            RamTotalMb = sample.RamTotalMb,
            GpuTemperatureC = sample.GpuTemperatureC,
            GpuPowerDrawWatts = sample.GpuPowerDrawWatts,
            GpuPowerLimitWatts = sample.GpuPowerLimitWatts,
            GpuThermalThrottling = sample.GpuThermalThrottling,
            GpuPowerCapThrottling = sample.GpuPowerCapThrottling,
        };
    }
}
