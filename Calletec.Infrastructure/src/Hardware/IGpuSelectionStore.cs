/*
 * Holds the operator's GPU selection; because the property setter cannot report failure,
 * TrySetSelection tells callers whether the write persisted.
 */
using Calletec.Core.Hardware;

namespace Calletec.Infrastructure.Hardware;

public interface IGpuSelectionStore
{
    GpuSelection? Selection { get; set; }

    /// <summary>Writes the selection; unlike <see cref="Selection"/>, reports whether the store kept it.</summary>
    /// <remarks>
    /// The default sets <see cref="Selection"/> and reports success; a store that can fail to persist
    /// (permission loss, a locked file) answers <c>false</c> instead.
    /// </remarks>
    public bool TrySetSelection(GpuSelection? value)
    {
        Selection = value;
        return true;
    }
}
