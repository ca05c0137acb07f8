/*
 * The ledger's running time: how long the work has gone since it started, read against the
 * clock each time the view ticks.
 */
using System.Globalization;

namespace DradeDor.Navigation;

public sealed partial class EffortLedgerViewModel
{
    /// <summary>How long the work has gone, or null before it starts.</summary>
    public TimeSpan? Elapsed => StartedAt is { } at ? _clock.GetUtcNow() - at : null;

    /// <summary>The running time as the ledger shows it, "1:05".</summary>
    public string? ElapsedText => Elapsed is { } elapsed
        ? elapsed.TotalHours >= 1
            ? elapsed.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : elapsed.ToString(@"m\:ss", CultureInfo.InvariantCulture)
        : null;

    /// <summary>Reads the running time again; the view calls this every tick.</summary>
    public void Tick()
    {
        OnPropertyChanged(nameof(Elapsed));
        OnPropertyChanged(nameof(ElapsedText));
    }
}
