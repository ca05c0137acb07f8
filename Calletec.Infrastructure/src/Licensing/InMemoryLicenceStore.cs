using Calletec.Core.Licensing;

namespace Calletec.Infrastructure.Licensing;

/// <summary>The licence store of a process that persists nothing: a saved licence lasts until exit.</summary>
public sealed class InMemoryLicenceStore : ILicenceStore
{
    private readonly Lock _gate = new();
    private string? _current;

    public event EventHandler? Changed;

    public string? Current
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _current;
            }
        }
    }

    public void Save(string certificateText)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(certificateText);
        using (_gate.EnterScope())
        {
            _current = certificateText;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        using (_gate.EnterScope())
        {
            _current = null;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
