/*
 * The sleep blocker where none is given: it cannot keep the device awake and says so, and a hold
 * does nothing.
 */
namespace Calletec.Infrastructure.Hardware;

/// <summary>A sleep blocker that blocks nothing.</summary>
public sealed class NullSleepBlocker : ISleepBlocker
{
    public static NullSleepBlocker Instance { get; } = new();

    private NullSleepBlocker()
    {
    }

    public bool IsSupported => false;

    public IDisposable Hold(string reason) => Nothing.Instance;

    private sealed class Nothing : IDisposable
    {
        public static Nothing Instance { get; } = new();

        public void Dispose()
        {
        }
    }
}
