namespace Calletec.Infrastructure.RunPod;

using Jobs;

/// <summary>Records the render session running against a rented store.</summary>
public interface IRenderSessionStore
{
    RenderSession? Current { get; }

    RenderSession? Recorded { get; }

    /// <summary>
    /// Begin reports its result as a bool, and Clear takes the volume id, which is the key a
    /// session is removed by.
    /// </summary>
    bool Begin(RentedRunStore store);

    void FrameLanded(JobId? job);

    void Clear(string volumeId);
}
