using Calletec.Core.Training;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The standing store read for display: how much of the model and how many likenesses it
/// holds, a better place to move it to if there is one, and whether a rented run is using it.
/// </summary>
public sealed record StandingStoreReading(
    StandingStore Standing,
    int? ModelFilesPresent,
    int ModelFiles,
    int? LikenessesPresent,
    string? BetterPlace,
    bool InUse);
