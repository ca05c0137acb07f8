using Calletec.Runtime.Provisioning;

namespace Calletec.Runtime.Tests;

public sealed class UvFailureReasonTests
{
    public static TheoryData<int, string, UvFailureCause> Failures => new()
    {
        { 0, "error: ignored on success", UvFailureCause.Unknown },
        { 1, UvFailureReason.ToolNotStartedLine("No such file or directory"), UvFailureCause.ToolNotStarted },
        { 2, "error: Failed to install\n  ╰─▶ No space left on device (os error 28)", UvFailureCause.StorageFull },
        { -1, UvFailureReason.InstallNotPreparedLine("/r/envs/backend/req.txt", "Access denied"), UvFailureCause.InstallNotPrepared },
        { 2, "error: Failed to write\n  ╰─▶ Read-only file system (os error 30)", UvFailureCause.StorageUnwritable },
        { 2, "error: Request failed after 3 retries\n  ╰─▶ tcp connect error: Connection refused (os error 111)", UvFailureCause.Network },
        { 137, "Resolved 214 packages", UvFailureCause.ToolStopped },
        { 1, "", UvFailureCause.ToolStopped },
        { 1, "  × No solution found when resolving dependencies:\n  ╰─▶ Because torch==2.13.0 has no wheels with a matching platform tag (e.g., `macosx_14_0_arm64`), we can conclude it cannot be used.", UvFailureCause.PlatformArtefactMissing },
        { 1, "error: Failed to build `foo`\n  ╰─▶ Build backend failed", UvFailureCause.Unknown },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void Classify_names_the_cause_of_a_failed_run(int exitCode, string standardError, UvFailureCause expected)
        => Assert.Equal(expected, UvFailureReason.Classify(exitCode, standardError, string.Empty));

    [Theory]
    [InlineData("  × No solution found\n  ╰─▶ Because torch==2.13.0 has no wheels with a matching platform tag (e.g., `macosx_14_0_arm64`)\nhelp: try another", "torch==2.13.0 has no wheel for this platform (macosx_14_0_arm64).")]
    [InlineData("error: Failed to download `pillow`\n  ├─▶ Request failed\n  ╰─▶ dns error: failed to lookup address\n      information\nhelp: check the network", "dns error: failed to lookup address information")]
    [InlineData("Resolved 3 packages\nsomething went wrong\nhint: retry\nlater", "something went wrong")]
    public void From_gives_the_one_line_reason(string standardError, string expected)
        => Assert.Equal(expected, UvFailureReason.From(standardError, "ignored"));
}
