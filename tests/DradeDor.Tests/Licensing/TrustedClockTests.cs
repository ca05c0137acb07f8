using Calletec.Infrastructure.Licensing;

namespace DradeDor.Tests.Licensing;

/// <summary>The clock the licence checks run on does not go back when the system clock is wound back.</summary>
public sealed class TrustedClockTests : IDisposable
{
    private sealed class SettableTime(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    private readonly string _folder = Directory.CreateTempSubdirectory("dradedor-clock-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void A_clock_wound_back_between_runs_still_reads_the_latest_time_seen()
    {
        var seen = new DateTimeOffset(2026, 12, 18, 12, 0, 0, TimeSpan.Zero);
        var anchor = Path.Combine(_folder, "anchor.json");
        var first = new TamperEvidentClock(new SettableTime(seen), [new JsonTimeAnchorStore(anchor)]);
        Assert.Equal(seen, first.UtcNow);

        // The next run starts with the system clock a month earlier; the anchor on disk holds.
        var woundBack = new SettableTime(seen.AddDays(-30));
        var next = new TamperEvidentClock(woundBack, [new JsonTimeAnchorStore(anchor)]);

        Assert.Equal(seen, next.UtcNow);
        Assert.Null(next.UnwritableAnchorFolder);

        // Once the system clock passes the floor again, it is followed.
        woundBack.Now = seen.AddHours(1);
        Assert.Equal(seen.AddHours(1), next.UtcNow);
    }

    [Fact]
    public void A_signed_time_ahead_of_the_system_clock_raises_the_floor()
    {
        var now = new DateTimeOffset(2026, 12, 18, 12, 0, 0, TimeSpan.Zero);
        var clock = new TamperEvidentClock(new SettableTime(now), [new JsonTimeAnchorStore(Path.Combine(_folder, "anchor.json"))]);

        clock.ObserveSignedTime(now.AddDays(2));

        Assert.Equal(now.AddDays(2), clock.UtcNow);
    }
}
