/*
 * Reads this machine while a run trains: Start samples the telemetry sampler every two seconds
 * (once at once), each reading raised as Sampled on the UI dispatcher; Stop ends the sampling.
 * IsSampling says whether the timer runs. A failed reading is skipped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Calletec.Infrastructure.Hardware;
using DradeDor.Navigation;

namespace DradeDor.Ceremony.Passage;

public sealed class PassageTelemetryViewModel : ObservableObject, IDisposable
{
    internal static readonly TimeSpan Every = TimeSpan.FromSeconds(2);

    private readonly ISystemTelemetrySampler _sampler;
    private readonly TimeProvider _clock;
    private readonly IUiDispatcher _dispatcher;
    private ITimer? _timer;
    private CancellationTokenSource? _sampling;
    private int _reading;
    private bool _disposed;

    public PassageTelemetryViewModel(ISystemTelemetrySampler sampler, TimeProvider clock, IUiDispatcher dispatcher)
    {
        _sampler = sampler ?? throw new ArgumentNullException(nameof(sampler));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public event EventHandler<SystemTelemetrySample>? Sampled;

    public bool IsSampling => _timer is not null;

    public void Start()
    {
        if (_disposed || _timer is not null)
            return;
        _sampling = new CancellationTokenSource();
        var token = _sampling.Token;
        _timer = _clock.CreateTimer(_ => _ = SampleAsync(token), null, TimeSpan.Zero, Every);
        OnPropertyChanged(nameof(IsSampling));
    }

    public void Stop()
    {
        if (_timer is null)
            return;
        _timer.Dispose();
        _timer = null;
        _sampling?.Cancel();
        _sampling?.Dispose();
        _sampling = null;
        OnPropertyChanged(nameof(IsSampling));
    }

    public void Dispose()
    {
        Stop();
        _disposed = true;
    }

    private async Task SampleAsync(CancellationToken token)
    {
        // One reading at a time: a tick that finds the last reading still out is skipped.
        if (Interlocked.Exchange(ref _reading, 1) == 1)
            return;
        try
        {
            var sample = await _sampler.SampleAsync(token).ConfigureAwait(false);
            _dispatcher.Post(() =>
            {
                if (!token.IsCancellationRequested)
                    Sampled?.Invoke(this, sample);
            });
        }
        catch (Exception)
        {
            // A reading that failed or was cancelled is skipped; the next tick tries again.
        }
        finally
        {
            Volatile.Write(ref _reading, 0);
        }
    }
}
