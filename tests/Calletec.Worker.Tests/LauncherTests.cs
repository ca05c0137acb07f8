/*
 * Checks two pieces of the worker client: the process start info that ProcessWorkerLauncher builds
 * for a worker, and RetryingLazy, which caches a value only once its factory succeeds.
 */
using Calletec.Worker.Client;
using Calletec.Worker.Hosting;

namespace Calletec.Worker.Tests;

public sealed class LauncherTests
{
    [Fact]
    public void A_launch_starts_the_same_program_as_a_worker_on_the_pipe_and_lock_under_the_worker_service_name()
    {
        var launcher = new ProcessWorkerLauncher("/usr/bin/dotnet", ["/opt/app/DradeDor.dll"]);
        var start = launcher.StartInfoFor("calletec-jobs-abc", "/data/worker.lock");
        Assert.Equal("/usr/bin/dotnet", start.FileName);
        Assert.Equal(["/opt/app/DradeDor.dll", "worker", "--pipe", "calletec-jobs-abc", "--lock", "/data/worker.lock"], start.ArgumentList);
        Assert.Equal("calletec.worker", start.Environment["CALLETEC_TELEMETRY_SERVICE"]);
        Assert.False(start.UseShellExecute);
    }

    [Fact]
    public void A_failed_start_is_tried_again_on_the_next_read()
    {
        var calls = 0;
        // The factory throws on its first call only. The second read therefore retries and
        // succeeds, and the third is served from the cache, for two factory calls in all.
        var cell = new RetryingLazy<string>(() => ++calls == 1 ? throw new InvalidOperationException("first") : "host");
        Assert.Throws<InvalidOperationException>(() => cell.Value);
        Assert.False(cell.IsValueCreated);
        Assert.Equal("host", cell.Value);
        Assert.Equal("host", cell.Value);
        Assert.Equal(2, calls);
    }
}
