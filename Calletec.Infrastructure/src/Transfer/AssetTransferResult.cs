using Calletec.Core.Plans;
using Calletec.Core.Transfer;

namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// What the transfer of one file did.
/// </summary>
/// <param name="Asset">The file that was moved.</param>
/// <param name="Direction">Which way it moved.</param>
/// <param name="BytesTransferred">How many bytes this attempt moved.</param>
/// <param name="Resumed">Whether the attempt resumed a partial file.</param>
/// <param name="AlreadyPresent">Whether the file was already staged, so nothing was moved.</param>
/// <param name="Destination">Where the file now is.</param>
/// <param name="Elapsed">How long the attempt took.</param>
public sealed record AssetTransferResult(
    AssetReference Asset,
    TransferDirection Direction,
    long BytesTransferred,
    bool Resumed,
    bool AlreadyPresent,
    string Destination,
    TimeSpan Elapsed);
