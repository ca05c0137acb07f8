/*
 * Contract for an asynchronous, cancellable lookup of the account's home region, where null means
 * none.
 */
using System.Threading;
using System.Threading.Tasks;
using Calletec.Core.Cloud;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Reads the home region of the Calletec Cloud account; answers <see langword="null"/>
/// where there is none.
/// </summary>
public interface ICalletecCloudHomeRegionReader
{
    Task<CloudHomeRegion?> TryReadHomeRegionAsync(CancellationToken cancellationToken = default);
}
