using Calletec.Telemetry;
using Calletec.Telemetry.Redaction;
using Sentry;
using Sentry.Protocol;

namespace Calletec.Telemetry.Tests;

// The gate keeps its state in statics, so every test touching it lives in this one class (run in sequence).
public sealed class SentryCrashGateTests : IDisposable
{
    private const string Dsn = "https://key@127.0.0.1:9/1";

    public void Dispose()
    {
        SentryCrashGate.WatchConsentFile(null);
        SentryCrashGate.Detach();
        SentryCrashGate.SetRecordedConsent(false);
    }

    [Theory]
    [InlineData(true, Dsn, true)]
    [InlineData(false, Dsn, false)]
    [InlineData(true, null, false)]
    [InlineData(true, "   ", false)]
    public void Apply_attaches_only_with_consent_and_a_dsn(bool consent, string? dsn, bool attached)
    {
        SentryCrashGate.Apply(consent, dsn, new CrashLogRedactor("alice"));

        Assert.Equal(attached, SentryCrashGate.IsAttached);
    }

    [Fact]
    public void Each_event_is_rechecked_for_consent_and_redacted()
    {
        SentryCrashGate.Configure(new SentryOptions(), Dsn, new CrashLogRedactor("alice"));
        var beforeSend = SentryCrashGate.BeforeSend!;

        SentryCrashGate.SetRecordedConsent(false);
        Assert.Null(beforeSend(Event(), new SentryHint()));

        SentryCrashGate.SetRecordedConsent(true);
        var sent = beforeSend(Event(), new SentryHint());
        Assert.NotNull(sent);
        Assert.Null(sent.Message);
        Assert.Null(sent.ServerName);
        var exception = Assert.Single(sent.SentryExceptions!);
        Assert.Equal("System.IO.IOException", exception.Type);
        Assert.Null(exception.Value);
        Assert.DoesNotContain("alice", exception.Module!, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void A_watched_consent_file_decides_and_an_unreadable_one_blocks()
    {
        SentryCrashGate.Configure(new SentryOptions(), Dsn, new CrashLogRedactor("alice"));
        var beforeSend = SentryCrashGate.BeforeSend!;
        var path = Path.Combine(Path.GetTempPath(), $"consent-{Guid.NewGuid():N}.json");
        try
        {
            SentryCrashGate.SetRecordedConsent(true);
            Write(path, """{"crashReportsConsent": false}""", 1);
            SentryCrashGate.WatchConsentFile(path);
            Assert.Null(beforeSend(Event(), new SentryHint()));

            Write(path, """{"crashReportsConsent": true}""", 2);
            Assert.NotNull(beforeSend(Event(), new SentryHint()));

            Write(path, "not json", 3);
            Assert.Null(beforeSend(Event(), new SentryHint()));
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static void Write(string path, string text, int minutes)
    {
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(minutes));
    }

    private static SentryEvent Event() => new()
    {
        Message = "failed to open /home/alice/photos/me.png",
        ServerName = "alice-laptop",
        SentryExceptions =
        [
            new SentryException
            {
                Type = "System.IO.IOException",
                Value = "Could not find /home/alice/photos/me.png",
                Module = "/home/alice/.local/share/app/lib.dll",
            },
        ],
    };
}
