using Calletec.Core.Safeguards;

namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// Screens the assembled training set against the legal-age check before it is shipped.
/// </summary>
public interface ITrainingSetAgeScreen
{
    /// <summary>
    /// Screens the assembled training set, returning the proceed/block decision the assembly carries.
    /// </summary>
    Task<AgeScreenDecision> ScreenBeforeShippingAsync(
        IReadOnlyList<string> photographs,
        IReadOnlySet<string> confirmedSha256,
        CancellationToken cancellationToken);
}
