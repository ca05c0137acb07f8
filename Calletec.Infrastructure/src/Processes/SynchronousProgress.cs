namespace Calletec.Infrastructure.Processes;

/// <summary>
/// An <see cref="IProgress{T}"/> that calls its handler on the reporting thread, in order,
/// rather than posting to a captured context the way <see cref="Progress{T}"/> does.
/// </summary>
public sealed class SynchronousProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;

    public SynchronousProgress(Action<T> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _handler = handler;
    }

    public void Report(T value) => _handler(value);
}
