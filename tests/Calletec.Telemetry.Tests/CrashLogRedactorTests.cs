using Calletec.Telemetry.Redaction;

namespace Calletec.Telemetry.Tests;

public sealed class CrashLogRedactorTests
{
    [Theory]
    [InlineData("Could not open /home/alice/photos/me.png", "alice")]
    [InlineData(@"at C:\Users\Alice\AppData\Local\app\run.log:line 4", "Alice")]
    [InlineData("signed in as alice", "alice")]
    [InlineData("POST failed with rpa_AbCdEf0123456789", "rpa_AbCdEf0123456789")]
    [InlineData("bearer lkcp.abcd.efgh-1234", "lkcp.abcd")]
    [InlineData("token=hunter2secret", "hunter2secret")]
    [InlineData("-----BEGIN PRIVATE KEY-----\nMIIBVwIBADANBgkq\n-----END PRIVATE KEY-----", "MIIBVwIBADANBgkq")]
    public void Redact_leaves_no_user_path_name_or_secret(string text, string secret)
    {
        var redacted = new CrashLogRedactor("alice").Redact(text);

        Assert.DoesNotContain(secret, redacted, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void A_name_found_inside_the_marks_leaves_them_whole()
    {
        var redacted = new CrashLogRedactor("Ted").Redact("token=hunter2secret in /home/ted/run.log");

        Assert.Equal("token=<redacted-secret> in <redacted-path>", redacted);
    }

    [Fact]
    public void RedactKeepingFileNames_keeps_only_the_extension_of_a_private_file()
    {
        var redacted = new CrashLogRedactor("alice").RedactKeepingFileNames("wrote /home/alice/likeness/holiday.png");

        Assert.StartsWith("wrote <redacted-path>/", redacted);
        Assert.EndsWith(".png", redacted);
        Assert.DoesNotContain("holiday", redacted);
        Assert.DoesNotContain("alice", redacted);
    }
}
