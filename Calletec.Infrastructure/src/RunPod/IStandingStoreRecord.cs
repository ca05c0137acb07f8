namespace Calletec.Infrastructure.RunPod;

/// <summary>The record of a store left standing between runs.</summary>
public interface IStandingStoreRecord
{
    StandingStore? Current { get; }

    bool Write(StandingStore store);

    void Clear(string volumeId);

    /// <summary>
    /// Attaches a SHA-256 and a byte length to the standing store named by volumeId.
    /// </summary>
    void NoteLikeness(string volumeId, string sha256, long length);
}
