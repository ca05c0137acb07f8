/*
 * A render session: the store its frames are rendered against, when it began, when the last
 * frame landed and the job that rendered it. A timed store life ends the session once the quiet
 * period has passed with no frame.
 */
using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.RunPod;

public sealed record RenderSession(RentedRunStore Store, DateTimeOffset BeganUtc, DateTimeOffset LastFrameUtc, JobId? LastJob)
{
    /// <summary>Whether the session is over at <paramref name="now"/> under the settings.</summary>
    public bool IsOver(DateTimeOffset now, RenderSessionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.StoreLife.QuietPeriod is { } quiet && now - LastFrameUtc >= quiet;
    }
}
