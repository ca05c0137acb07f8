/*
 * Training vocabulary: which use a base model serves, and a catalogue of profiles that resolves a
 * key for a use or returns null. It also covers resource tiers numbered Fail, Warn, Pass, the
 * three training phases, and the names of submission parameters.
 */
namespace Calletec.Core.Training;

public enum BaseModelUse
{
    Training,
    Rendering,
}

public interface IBaseModelCatalogue
{
    IReadOnlyList<IBaseModelProfile> Profiles { get; }

    IBaseModelProfile Head { get; }

    IBaseModelProfile? Resolve(string key, BaseModelUse use);
}

public enum ResourceTier
{
    Fail,
    Warn,
    Pass,
}

public enum TrainingPhase
{
    CacheLatents,
    CacheTextEncoder,
    Train,
}

public static class TrainingSubmissionParameters
{
    public const string RentedGpuMemoryMb = "rentedGpuMemoryMb";
    public const string BaseModelKey = "baseModelKey";
    public const string TrainingResolution = "trainingResolution";
}
