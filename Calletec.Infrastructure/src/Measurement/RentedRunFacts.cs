using System.Linq;

namespace Calletec.Infrastructure.Measurement;

/// <summary>
/// The training facts measured on one rented run: step counts, per-step
/// seconds, VRAM peak, GPU power limit and final loss. A figure the machine
/// didn't report is null, never zero.
/// </summary>
/// <param name="Steps">Per-epoch step count.</param>
/// <param name="TotalSteps">Total step count across epochs.</param>
/// <param name="Epochs">Epoch count on this invocation.</param>
/// <param name="TotalEpochs">Total epoch count of the run.</param>
/// <param name="Samples">Sample count the medians came from.</param>
/// <param name="SecPerStepMedian">Median per-step train seconds; null when absent.</param>
/// <param name="LastEpochSamples">Sample count of the last epoch.</param>
/// <param name="SecPerStepLastEpochMedian">Median per-step train seconds of the last epoch; null when absent.</param>
/// <param name="WallSecondsPerStep">Wall-clock seconds per step; null when not measurable.</param>
/// <param name="VramPeakMb">Peak VRAM in megabytes; null when absent.</param>
/// <param name="GpuPowerLimitWatts">GPU board power limit in watts; null when absent.</param>
/// <param name="LossLast">Final loss; null when no loss was logged.</param>
/// <param name="Method">The extraction method.</param>
public sealed record RentedRunTraining(
    int Steps,
    int TotalSteps,
    int Epochs,
    int TotalEpochs,
    int Samples,
    double? SecPerStepMedian,
    int LastEpochSamples,
    double? SecPerStepLastEpochMedian,
    double? WallSecondsPerStep,
    int? VramPeakMb,
    double? GpuPowerLimitWatts,
    double? LossLast,
    string Method);

/// <summary>
/// The download facts measured on one rented run: one file's delivered
/// Bytes, DownloadSeconds and goodput.
/// </summary>
/// <param name="Bytes">Delivered file size.</param>
/// <param name="DownloadSeconds">Transfer wall seconds; null when absent.</param>
/// <param name="BytesPerSecond">Realized goodput; null when absent.</param>
/// <param name="FileName">The downloaded file name.</param>
/// <param name="Arrived">True if the download was recorded as arrived.</param>
/// <param name="Method">The extraction method.</param>
public sealed record RentedRunLikeness(
    long Bytes,
    double? DownloadSeconds,
    double? BytesPerSecond,
    string FileName,
    bool Arrived,
    string Method);

/// <summary>
/// The storage facts of one rented run: the volume id, data centre, whether
/// the volume was mounted, and its remaining life.
/// </summary>
/// <param name="VolumeId">The block volume id.</param>
/// <param name="DataCentre">The data centre reported.</param>
/// <param name="Mounted">Whether the volume was mounted.</param>
/// <param name="LifeSeconds">Remaining life in seconds; null when absent.</param>
/// <param name="Method">The extraction method.</param>
public sealed record RentedRunStoreFacts(
    string VolumeId,
    string DataCentre,
    bool Mounted,
    double? LifeSeconds,
    string Method);
