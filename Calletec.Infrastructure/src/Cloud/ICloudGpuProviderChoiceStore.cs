/*
 * Contract for the chosen cloud GPU supplier, where null means none. By default TrySet assigns the
 * property and reports success without calling CanSelect, and Changed discards its handlers, so it
 * never fires.
 */
namespace Calletec.Infrastructure.Cloud;

/// <summary>Nullable active supplier; does not own credentials.</summary>
public interface ICloudGpuProviderChoiceStore
{
    string? SelectedProviderId { get; set; }

    /// <summary>
    /// Writes the choice and returns whether it landed.
    /// </summary>
    bool TrySetSelectedProviderId(string? providerId)
    {
        SelectedProviderId = providerId;
        return true;
    }

    bool CanSelect(string providerId);
    void ClearHostingerSelection();

    /// <summary>Raised when the effective supplier changes.</summary>
    event EventHandler? Changed { add { } remove { } }
}
