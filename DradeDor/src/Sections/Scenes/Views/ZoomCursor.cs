/*
 * The cursor a picture wears where a press opens it at full size. Made once, on the UI thread,
 * the first time a view asks for it.
 */
using Avalonia.Input;

namespace DradeDor.Sections.Scenes.Views;

/// <summary>The "open larger" cursor over a picture.</summary>
internal static class ZoomCursor
{
    /// <summary>The cursor; null until <see cref="EnsureReady"/> has run.</summary>
    public static Cursor? Instance { get; private set; }

    /// <summary>Makes the cursor if it is not made yet.</summary>
    public static void EnsureReady() => Instance ??= new Cursor(StandardCursorType.Hand);
}
