/*
 * Ends the desktop app the way a closed last window does: the lifetime's shutdown, asked for on
 * the UI thread, so the close sequence (AppClose) still runs on the way out.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace DradeDor.Composition;

/// <summary>The app's own exit, used by the relaunch after a setting that needs a restart.</summary>
public sealed class AppExit
{
    /// <summary>Asks the desktop lifetime to shut down; nothing happens under any other lifetime.</summary>
    public void Exit() => Dispatcher.UIThread.Post(() =>
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());
}
