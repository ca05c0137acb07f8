/*
 * Puts text on the system clipboard through the main window's top level.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;

namespace DradeDor.Navigation;

/// <summary>The clipboard, for text.</summary>
public interface ITextClipboard
{
    /// <summary>Puts <paramref name="text"/> on the clipboard; false when no clipboard could be reached.</summary>
    Task<bool> SetTextAsync(string text);
}

/// <summary>The <see cref="ITextClipboard"/> of the app's main window.</summary>
public sealed class TopLevelTextClipboard : ITextClipboard
{
    public async Task<bool> SetTextAsync(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var window = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (TopLevel.GetTopLevel(window)?.Clipboard is not { } clipboard)
        {
            return false;
        }
        await clipboard.SetTextAsync(text).ConfigureAwait(true);
        return true;
    }
}
