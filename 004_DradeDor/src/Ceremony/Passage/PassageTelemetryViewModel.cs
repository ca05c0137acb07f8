/*
 * This machine's readout while work runs here: a sample of the GPU, memory and processor every
 * two seconds while started, and the highest graphics memory seen since the peak was last
 * forgotten. Samples land on the UI thread.
 */
using Calletec.Infrastructure.Hardware;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Navigation;

namespace DradeDor.Ceremony.Passage;

/// <summary>The local machine's live readout.</summary>
public sealed partial class PassageTelemetryViewModel(ISystemTelemetrySampler sampler, TimeProvider clock, IUiDispatcher dispatcher) : ObservableObject
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(2);
    private ITimer? _timer;
    private int _sampling;

    [ObservableProperty]
    private SystemTelemetrySample? _latest;

    [ObservableProperty]
    private int? _peakVramUsedMb;

    /// <summary>Starts sampling; a second start changes nothing.</summary>
    public void Start() => _timer ??= clock.CreateTimer(_ => _ = SampleAsync(), null, TimeSpan.Zero, Every);

    /// <summary>Stops sampling and keeps the last sample.</summary>
    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>Forgets the highest graphics memory seen.</summary>
    public void ForgetPeak() => PeakVramUsedMb = null;

    private async Task SampleAsync()
    {
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
        try
        {
            var sample = await sampler.SampleAsync().ConfigureAwait(false);
            dispatcher.Post(() =>
            {
                Latest = sample;
                if (sample.VramUsedMb is int used && (PeakVramUsedMb is null || used > PeakVramUsedMb)) PeakVramUsedMb = used;
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException) { }
        finally
        {
            Volatile.Write(ref _sampling, 0);
        }
    }
}
