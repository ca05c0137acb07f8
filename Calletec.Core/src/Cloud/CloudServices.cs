/*
 * Declares the services a cloud job passes through. They cover the person's stored opt-in and tier
 * choice, catalogues of tiers and island capabilities, quoting and estimating, and starting a job.
 * They also cover reading, polling, completing, downloading and cancelling a job, a journal of
 * jobs in flight, and records of pending starts and start failures. Most Try methods return a
 * nullable result or a bool. The stores and the journal raise Changed so that watchers can react.
 */
namespace Calletec.Core.Cloud;

public interface ICalletecCloudAllowance
{
    Task<CalletecCloudAllowanceSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
}

public interface ICalletecCloudCapabilityCatalog
{
    Task<CalletecCloudIslandCapabilities> GetIslandAsync(string islandId, CancellationToken cancellationToken = default);
}

public interface ICalletecCloudCreditCheckout
{
    Task<Uri> StartAsync(CancellationToken cancellationToken = default);
}

public interface ICalletecCloudJobEstimator
{
    Task<CalletecCloudEstimate?> TryEstimateAsync(CalletecCloudEstimateRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// InFlight is the read side of the journal; Record adds an entry and Clear removes one by job id.
/// </summary>
public interface ICalletecCloudJobJournal
{
    IReadOnlyList<CalletecCloudJournalEntry> InFlight { get; }

    void Record(CalletecCloudJournalEntry entry);

    void Clear(string jobId);

    event EventHandler? Changed;
}

public interface ICalletecCloudJobPoll
{
    Task<CalletecCloudJobStartResult?> TryReadAsync(string jobId, CancellationToken cancellationToken = default);

    Task<CalletecCloudJobStartResult?> TryCompleteAsync(string jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// A download needs both the job id and a result handle, plus the destination folder. The list
    /// it returns is nullable.
    /// </summary>
    Task<IReadOnlyList<string>?> TryDownloadResultAsync(
        string jobId, string resultHandle, string destinationDirectory, CancellationToken cancellationToken = default);

    Task<bool> TryCancelAsync(string jobId, CancellationToken cancellationToken = default);
}

/// <summary>
/// The quote for a start request comes back as a nullable decimal.
/// </summary>
public interface ICalletecCloudJobQuote
{
    Task<decimal?> TryQuoteAsync(CalletecCloudJobStartRequest request, CancellationToken cancellationToken = default);
}

public interface ICalletecCloudJobReader
{
    Task<CalletecCloudJobSnapshot?> TryReadAsync(string jobId, CancellationToken cancellationToken = default);
}

public interface ICalletecCloudJobStarter
{
    /// <summary>
    /// Unlike the other Try calls here, TryStartAsync returns a result type that is not nullable.
    /// </summary>
    Task<CalletecCloudJobStartResult> TryStartAsync(CalletecCloudJobStartRequest request, CancellationToken cancellationToken = default);
}

public interface ICalletecCloudOptInAnswer
{
    bool HasAnswered { get; }
}

public interface ICalletecCloudOptInStore
{
    bool IsOptedIn { get; }

    void SetOptedIn(bool optedIn);

    event EventHandler? Changed;
}

public interface ICalletecCloudStartFailureLog
{
    void Record(string kind, string reason, string referenceId);
}

public interface ICalletecCloudStartKeys
{
    /// <summary>
    /// Pending starts are looked up, recorded and cleared by the same start key, and a lookup
    /// returns a nullable value.
    /// </summary>
    CalletecCloudPendingStart? PendingStart(string start);

    void RecordPendingStart(CalletecCloudPendingStart pending);

    void ClearPendingStart(string start);
}

public interface ICalletecCloudTierCatalog
{
    Task<IReadOnlyList<CalletecCloudTier>> GetTiersAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// This second tier catalogue returns a nullable list, while GetTiersAsync on the first returns a
/// list type that is not nullable.
/// </summary>
public interface ICalletecCloudTierCatalogRead
{
    Task<IReadOnlyList<CalletecCloudTier>?> TryGetTiersAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// SelectedTierId is nullable. SetLocal and SetTier are the two ways to change the selection.
/// </summary>
public interface ICalletecCloudTierSelectionStore
{
    string? SelectedTierId { get; }

    void SetLocal();

    void SetTier(string tierId);

    event EventHandler? Changed;
}

public interface ICalletecTrainingSetupChoice
{
    CalletecTrainingSetupMode Mode { get; }
}
