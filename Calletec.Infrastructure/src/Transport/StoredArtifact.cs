using Calletec.Core.Plans;

namespace Calletec.Infrastructure.Transport;

/// <summary>An asset stored under its file name.</summary>
internal sealed record StoredArtifact(AssetReference Asset, string FileName);
