/*
 * Reads the cards with a deadline: a driver that hangs nvidia-smi must not hang whoever asked.
 */
namespace Calletec.Infrastructure.Hardware;

public static class BoundedGpuRead
{
    public static readonly TimeSpan DefaultDeadline = TimeSpan.FromSeconds(10);

    /// <summary>The probe's card read, or a <see cref="TimeoutException"/> when it takes longer than <paramref name="deadline"/>.</summary>
    public static HardwareSnapshot Read(IHardwareProbe probe, TimeSpan deadline)
    {
        ArgumentNullException.ThrowIfNull(probe);
        using var cancel = new CancellationTokenSource(deadline);
        var read = Task.Run(() => probe.ProbeGpusAsync(cancel.Token), cancel.Token);
        try
        {
            if (!read.Wait(deadline))
            {
                throw new TimeoutException($"The graphics cards did not answer within {deadline.TotalSeconds:0} seconds.");
            }
        }
        catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
        {
            throw new TimeoutException($"The graphics cards did not answer within {deadline.TotalSeconds:0} seconds.", ex.InnerException);
        }

        return read.GetAwaiter().GetResult();
    }
}
