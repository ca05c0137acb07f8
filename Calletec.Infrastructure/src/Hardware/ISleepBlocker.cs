/*
 * Keeps the device awake for the life of a disposable hold; IsSupported reports whether this
 * device supports it.
 */
using System;

namespace Calletec.Infrastructure.Hardware;

/// <summary>
/// Asks the device not to sleep or turn its screen off while something that must not be
/// interrupted is running.
/// </summary>
public interface ISleepBlocker
{
    bool IsSupported { get; }

    /// <summary>
    /// Keeps the device awake until the returned handle is disposed.
    /// </summary>
    IDisposable Hold(string reason);
}
