using Calletec.Core.Plans;

namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// The single place a referenced artifact's local path comes from: staged
/// but not yet shipped (<see cref="PendingAsset"/> — the Where check reads the
/// file that will be transferred), pulled back for verification
/// (<see cref="StagedResultAsset"/> — Which reads the file that was received),
/// or shipped (<see cref="ReferenceAsset"/>).
/// </summary>
public interface IAssetStagingArea
{
    /// <summary>The host local path the current meaning of the asset names.</summary>
    string LocalPathFor(AssetReference asset);
}
