/*
 * A lazily made value whose factory is tried again on the next read when it threw, so one failed
 * start of the host is not remembered for the life of the worker.
 */
namespace Calletec.Worker.Hosting;

public sealed class RetryingLazy<T>
    where T : class
{
    private readonly Func<T> _factory;
    private readonly Lock _gate = new();
    private T? _value;

    public RetryingLazy(Func<T> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        _factory = factory;
    }

    public bool IsValueCreated => Volatile.Read(ref _value) is not null;

    public T Value
    {
        get
        {
            if (Volatile.Read(ref _value) is { } made)
                return made;
            using (_gate.EnterScope())
            {
                // A throwing factory leaves _value null, so the next read tries again.
                _value ??= _factory();
                return _value;
            }
        }
    }
}
