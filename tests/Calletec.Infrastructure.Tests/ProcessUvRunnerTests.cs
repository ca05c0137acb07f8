/*
 * Drives the uv runner with /bin/sh standing in as the executable, so each invocation's arguments
 * run as a shell script. One test checks the working folder, environment and input files. The
 * other checks that exit code and output let UvFailureReason.Classify tell apart a tool that never
 * started, an install that could not be prepared and a tool that was killed.
 */
using Calletec.Infrastructure.Runtime;
using Calletec.Runtime.Provisioning;
using Calletec.Runtime.Resolution;

namespace Calletec.Infrastructure.Tests;

public sealed class ProcessUvRunnerTests
{
    /// <summary>
    /// With /bin/sh as the executable, "-c" and a script can observe what the runner set up.
    /// </summary>
    private static ProcessUvRunner Shell() => new(new RuntimeOptions { UvExecutable = "/bin/sh" });

    [Fact]
    public async Task Runs_the_tool_in_its_folder_with_its_environment_and_input_file()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // The folder does not exist yet, and the input file is written under it before the script
        // runs, which cat then reads from the working folder.
        var folder = Path.Combine(Path.GetTempPath(), "calletec-uv-" + Guid.NewGuid().ToString("N"));
        var lines = new List<string>();
        var result = await Shell().RunAsync(
            new UvInvocation(["-c", "cat requirements.txt; echo \"$GREETING\" >&2"], new Dictionary<string, string> { ["GREETING"] = "hello" }, folder)
            {
                InputFiles = [new UvInputFile(Path.Combine(folder, "requirements.txt"), "numpy==2.0\n")],
            },
            new Progress<string>(lines.Add));

        Assert.True(result.Succeeded);
        // Standard output and standard error come back as separate strings, each with its trailing
        // newline.
        Assert.Equal("numpy==2.0\n", result.StandardOutput);
        Assert.Equal("hello\n", result.StandardError);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task Failures_are_classified_by_what_went_wrong()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        // A missing executable yields exit code -1 and is classified as ToolNotStarted.
        var missing = await new ProcessUvRunner(new RuntimeOptions { UvExecutable = "/nonexistent/uv" })
            .RunAsync(new UvInvocation([], new Dictionary<string, string>()));
        Assert.Equal(-1, missing.ExitCode);
        Assert.Equal(UvFailureCause.ToolNotStarted, UvFailureReason.Classify(missing.ExitCode, missing.StandardError, missing.StandardOutput));

        // A plain file sits where the input file's folder should be, so writing requirements.txt
        // fails before the tool starts.
        var blocked = Path.Combine(Path.GetTempPath(), "calletec-uv-file-" + Guid.NewGuid().ToString("N"));
        await File.WriteAllTextAsync(blocked, "a file where a folder should be");
        var unprepared = await Shell().RunAsync(new UvInvocation(["-c", "true"], new Dictionary<string, string>())
        {
            InputFiles = [new UvInputFile(Path.Combine(blocked, "requirements.txt"), "x\n")],
        });
        // Deleted before the assertions so the file is gone even if they fail.
        File.Delete(blocked);
        // This is the same -1 as a missing tool, yet it classifies as InstallNotPrepared, so
        // Classify must look beyond the exit code to the output text.
        Assert.Equal(-1, unprepared.ExitCode);
        Assert.Equal(UvFailureCause.InstallNotPrepared, UvFailureReason.Classify(unprepared.ExitCode, unprepared.StandardError, unprepared.StandardOutput));

        // The shell kills itself with SIGKILL, giving a nonzero exit that classifies as
        // ToolStopped.
        var killed = await Shell().RunAsync(new UvInvocation(["-c", "kill -9 $$"], new Dictionary<string, string>()));
        Assert.NotEqual(0, killed.ExitCode);
        Assert.Equal(UvFailureCause.ToolStopped, UvFailureReason.Classify(killed.ExitCode, killed.StandardError, killed.StandardOutput));
    }
}
