using Calletec.Core.Plans;

namespace Calletec.Infrastructure.Transfer;

/// <summary>The assets a transfer may be asked to move, by digest.</summary>
public sealed record AssetCatalog(IReadOnlyList<AssetReference> Assets);
