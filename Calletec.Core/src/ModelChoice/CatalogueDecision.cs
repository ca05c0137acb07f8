/*
 * Carries a verifier's outcome: an accepted catalogue, or a refusal with detail; Accepted tests
 * only the catalogue.
 */
using System.Diagnostics.CodeAnalysis;


namespace Calletec.Core.ModelChoice;

public sealed record CatalogueDecision(ModelCatalogue? Catalogue, CatalogueRefusal? Refusal, string? Detail = null)
{
    [MemberNotNullWhen(true, nameof(Catalogue))]
    public bool Accepted => Catalogue is not null;
}
