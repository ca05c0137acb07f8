namespace Calletec.Infrastructure.ModelChoice;

/// <summary>
/// Where the catalogue comes from. A seam so a test can hand over a catalogue it signed
/// itself, with a key it generated for the occasion — and so a build that fixes every model
/// runs against nobody's network at all.
///
/// It returns the bytes rather than a parsed catalogue, because the check has to verify before
/// it reads.
/// </summary>
public interface IModelCatalogueSource
{
    /// <summary>The catalogue and signature pair, unverified. Throws when it cannot be reached.</summary>
    Task<SignedCatalogue> FetchAsync(CancellationToken cancellationToken);
}
