/*
 * Carries a downloaded catalogue's raw body and signature bytes, and the outcome of checking one.
 */
using Calletec.Core.ModelChoice;

namespace Calletec.Infrastructure.ModelChoice;

/// <summary>
/// The catalogue as downloaded, before anyone has decided whether to trust it.
/// </summary>
public sealed record SignedCatalogue(byte[] Body, byte[] Signature);

/// <summary>
/// What the application asked for and what became of it.
/// </summary>
public sealed record CatalogueCheck(
    bool Fetched,
    CatalogueDecision? Decision,
    string? Failure = null)
{
    /// <summary>
    /// False both when the decision rejected the catalogue and when no decision was made, such as
    /// after a failed fetch.
    /// </summary>
    public bool Accepted => Decision?.Accepted == true;
}
