/*
 * Reads Calletec Cloud's estimate for one job and names where it was quoted. Renders and trainings
 * are placed in Europe for a home outside North America, and anywhere for a home in it; the
 * advice line says which, so two quotes for different places are never read as one claim. A
 * failed read gives no estimate and no advice.
 */
using Calletec.Core.Cloud;

namespace DradeDor.Sections.CloudGpu;

/// <summary>Calletec Cloud's time quote for a job, with the place it was quoted for.</summary>
public static class CalletecCloudTimeReader
{
    /// <summary>Asks the estimator; a failure or no answer gives (null, null).</summary>
    public static async Task<(CalletecCloudEstimate? Estimate, string? Advice)> ReadAsync(
        ICalletecCloudJobEstimator estimator,
        CalletecCloudEstimateRequest request,
        bool northAmericaHome,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(estimator);
        ArgumentNullException.ThrowIfNull(request);
        CalletecCloudEstimate? estimate;
        try
        {
            estimate = await estimator.TryEstimateAsync(request, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException or InvalidOperationException)
        {
            return (null, null);
        }
        if (estimate is null) return (null, null);
        var place = request.Placement == CalletecCloudPlacement.Europe
            ? "a machine in Europe"
            : northAmericaHome ? "the nearest free machine, in North America or Europe" : "the nearest free machine";
        var how = estimate.Measured ? "from recent jobs like it" : "from the machine's published speed";
        return (estimate, $"Quoted for {place}, {how}.");
    }

    /// <summary>Where a render is placed: anywhere for an owner at home in North America, else Europe.</summary>
    public static CalletecCloudPlacement RenderPlacementFor(ICalletecCloudOptInStore? optIn, bool northAmericaHome) =>
        northAmericaHome ? CalletecCloudPlacement.Anywhere : CalletecCloudPlacement.Europe;

    /// <summary>Where a training is placed: anywhere for an owner at home in North America, else Europe.</summary>
    public static CalletecCloudPlacement TrainPlacementFor(bool northAmericaHome) =>
        northAmericaHome ? CalletecCloudPlacement.Anywhere : CalletecCloudPlacement.Europe;
}
