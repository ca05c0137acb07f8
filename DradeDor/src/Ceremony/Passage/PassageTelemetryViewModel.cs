/*
 * This machine's readout while work runs here: a sample of the GPU, memory and processor every
 * two seconds while started (raised as Sampled), and the highest graphics memory seen since the
 * peak was last forgotten. Samples land on the UI thread. IsSampling says whether the timer runs.
 */
using Calletec.Infrastructure.Hardware;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Navigation;

namespace DradeDor.Ceremony.Passage;

/// <summary>The local machine's live readout.</summary>
public sealed partial class PassageTelemetryViewModel(ISystemTelemetrySampler sampler, TimeProvider clock, IUiDispatcher dispatcher) : ObservableObject, IDisposable
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(2);
    private ITimer? _timer;
    private int _sampling;

    [ObservableProperty]
    private SystemTelemetrySample? _latest;

    [ObservableProperty]
    private int? _peakVramUsedMb;

    /// <summary>Raised on the UI thread with each sample.</summary>
    public event EventHandler<SystemTelemetrySample>? Sampled;

    public bool IsSampling => _timer is not null;

    /// <summary>Starts sampling; a second start changes nothing.</summary>
    public void Start()
    {
        if (_timer is not null) return;
        _timer = clock.CreateTimer(_ => _ = SampleAsync(), null, TimeSpan.Zero, Every);
        OnPropertyChanged(nameof(IsSampling));
    }

    /// <summary>Stops sampling and keeps the last sample.</summary>
    public void Stop()
    {
        if (_timer is null) return;
        _timer.Dispose();
        _timer = null;
        OnPropertyChanged(nameof(IsSampling));
    }

    public void Dispose() => Stop();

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
                // A sample that lands after a stop is dropped.
                if (_timer is null) return;
                Latest = sample;
                if (sample.VramUsedMb is int used && (PeakVramUsedMb is null || used > PeakVramUsedMb)) PeakVramUsedMb = used;
                Sampled?.Invoke(this, sample);
            });
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException) { }
        finally
        {
            Volatile.Write(ref _sampling, 0);
        }
    }
}
