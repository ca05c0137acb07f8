namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// The store's remote withdrawal side.
/// Deliberately absent from <see cref="IHostingerRunStores"/>.
/// </summary>
public interface IHostingerRemoteWithdrawStore
{
    /// <summary>
    /// Whether an earlier finish reached its deletion and verification. Derived
    /// from the host's artefact area being gone, so no flag exists that a
    /// failure could strand.
    /// </summary>
    bool IsWithdrawn { get; }

    /// <summary>Checks with the host whether the store has been withdrawn.</summary>
    Task<bool> CheckWithdrawnAsync(CancellationToken cancellationToken = default);
}
