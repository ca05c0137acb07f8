/*
 * The UI thread as a service: view models post their changes through it, so a test can run them
 * inline, and the app runs them on Avalonia's UI thread.
 */
using Avalonia.Threading;

namespace DradeDor.Navigation;

/// <summary>Marshals work onto the UI thread.</summary>
public interface IUiDispatcher
{
    /// <summary>True when the caller is already on the UI thread.</summary>
    bool CheckAccess();

    /// <summary>Queues <paramref name="action"/> to run on the UI thread.</summary>
    void Post(Action action);
}

/// <summary>The <see cref="IUiDispatcher"/> over Avalonia's UI thread.</summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Dispatcher.UIThread.Post(action);
    }
}
