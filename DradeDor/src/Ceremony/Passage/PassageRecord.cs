/*
 * The record of the training run the passage started: its job, the saved project it trains, when
 * it was chosen, and the optional run stamp and rented-GPU provider. It outlives the app, so a
 * restart can re-attach to the run it names.
 */
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Ceremony.Passage;

/// <summary>One started training run, as kept for re-attaching after a restart.</summary>
public sealed record PassageRecord(JobId JobId, string ProjectPath, DateTimeOffset ChosenUtc)
{
    /// <summary>The run stamp the request carried, or null.</summary>
    public string? RunStamp { get; init; }

    /// <summary>The rented-GPU provider the run went to, or null for this machine.</summary>
    public string? CloudGpuProviderId { get; init; }
}
