/*
 * The app's way out. Closing runs one sequence exactly once: write every live draft autosave, tell
 * an idle worker it may go (bounded by the retire step's own wait), then stop the host, dispose the
 * window's shell and dispose the host.
 * A shutdown asked for while windows are open is left to the windows, whose close asks decide; one
 * asked for with no window open is held until the sequence has run, then let through. If the
 * process ends some other way, the sequence runs at process exit.
 */
using Avalonia.Controls.ApplicationLifetimes;
using DradeDor.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DradeDor.Composition;

/// <summary>Runs the close sequence once, whichever way the app ends.</summary>
internal sealed class AppClose
{
    /// <summary>The longest the host is given to stop its services.</summary>
    internal static readonly TimeSpan HostStopCap = TimeSpan.FromSeconds(5);

    private readonly IHost _host;
    private readonly Func<IHost, Task> _retireWorker;
    private readonly Func<bool> _anyWindowOpen;
    private readonly Action _shutdown;
    private readonly Action _writeAutosaves;
    private readonly Lock _gate = new();
    private Task? _closing;
    private bool _done;

    private AppClose(IHost host, Func<IHost, Task> retireWorker, Func<bool> anyWindowOpen, Action shutdown, Action writeAutosaves)
    {
        _host = host;
        _retireWorker = retireWorker;
        _anyWindowOpen = anyWindowOpen;
        _shutdown = shutdown;
        _writeAutosaves = writeAutosaves;
    }

    /// <summary>The close sequence over <paramref name="host"/>, also run at process exit.</summary>
    public static AppClose Compose(
        IHost host, Func<IHost, Task> retireWorker, Func<bool> anyWindowOpen, Action shutdown, Action writeAutosaves)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(retireWorker);
        ArgumentNullException.ThrowIfNull(anyWindowOpen);
        ArgumentNullException.ThrowIfNull(shutdown);
        ArgumentNullException.ThrowIfNull(writeAutosaves);
        var close = new AppClose(host, retireWorker, anyWindowOpen, shutdown, writeAutosaves);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => close.RunOnce().Wait(HostStopCap + HostStopCap);
        return close;
    }

    /// <summary>The sequence once it has started; null before.</summary>
    internal Task? Closing => _closing;

    /// <summary>The lifetime's ShutdownRequested.</summary>
    public void OnShutdownRequested(ShutdownRequestedEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        if (_done || _anyWindowOpen())
        {
            return;
        }
        // Held until the sequence has run; the shutdown it then asks for passes.
        e.Cancel = true;
        _ = RunOnce().ContinueWith(_ => _shutdown(), TaskScheduler.FromCurrentSynchronizationContext());
    }

    private Task RunOnce()
    {
        lock (_gate)
        {
            return _closing ??= Task.Run(CloseAsync);
        }
    }

    private async Task CloseAsync()
    {
        try
        {
            _writeAutosaves();
        }
        catch (Exception)
        {
            // A draft that could not be written must not keep the app open.
        }
        try
        {
            await _retireWorker(_host).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        try
        {
            using var stop = new CancellationTokenSource(HostStopCap);
            await _host.StopAsync(stop.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        finally
        {
            // The window's shell lets go of the work it follows before the container disposes that work.
            _host.Services.GetService<RootShellViewModel>()?.Dispose();
            _host.Dispose();
            _done = true;
        }
    }
}
