/*
 * Declares an age-estimation contract over a person's photograph paths, plus a record counting
 * photographs screened against the total. Implementers supply the plain estimate; the progress
 * overload, unless overridden, drops its reporter and calls that estimate.
 */
namespace Calletec.Worker.Safeguards;

/// <summary>
/// Progress of the age screen. Done counts photographs already screened; Total is how many are to be screened.
/// </summary>
public sealed record AgeScreenProgress(int Done, int Total);

/// <summary>
/// Estimates the age suggested by a person's face in one or more of their photographs.
/// </summary>
public interface IPhotoAgeEstimator
{
    /// <summary>
    /// Every implementation must provide this member. An implementation that overrides only this
    /// one reports no progress, because the default overload never touches its possibly null
    /// reporter.
    /// </summary>
    Task<PhotoAgeEstimate> EstimateAsync(IReadOnlyList<string> photographPaths, CancellationToken cancellationToken);

    // Default: forward to the overload without progress reporting.
    Task<PhotoAgeEstimate> EstimateAsync(IReadOnlyList<string> photographPaths, IProgress<AgeScreenProgress>? progress, CancellationToken cancellationToken)
        => EstimateAsync(photographPaths, cancellationToken);
}
