/*
 * One read of RunPod's data-centre catalogue: the reading when it could be had, or why not. A
 * RunPod refusal becomes a Failed read carrying the refusal's words and failure.
 */
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

/// <summary>The data centres RunPod listed, and when.</summary>
public sealed record DataCenterCatalogueReading(DateTimeOffset FetchedAt, IReadOnlyList<RunPodDataCenter> DataCenters);

/// <summary>The outcome of reading the data-centre catalogue.</summary>
public sealed record DataCenterCatalogueResult(
    DataCenterCatalogueStatus Status,
    DataCenterCatalogueReading? Reading,
    string? Message = null,
    RunPodFailure? Failure = null)
{
    public static DataCenterCatalogueResult Ready(DataCenterCatalogueReading reading) =>
        new(DataCenterCatalogueStatus.Ready, reading ?? throw new ArgumentNullException(nameof(reading)));

    public static DataCenterCatalogueResult AccountNotConnected() =>
        new(DataCenterCatalogueStatus.AccountNotConnected, null, DataCenterCatalogueCopy.AccountNotConnected, RunPodFailure.NoKey);

    public static DataCenterCatalogueResult FromFailure(RunPodException failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return failure.Failure == RunPodFailure.NoKey
            ? AccountNotConnected()
            : new(DataCenterCatalogueStatus.Failed, null, RunPodFault.WithoutWire(failure.Message).Trim(), failure.Failure);
    }
}
