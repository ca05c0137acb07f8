/*
 * Event-only contract raised when an address signs in; handlers receive
 * CalletecCloudSignedInAddressEventArgs.
 */
using System;
using Calletec.Core.Cloud;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Tells listeners when an address has signed in to Calletec Cloud.
/// </summary>
public interface ICalletecCloudSignedInAddress
{
    event EventHandler<CalletecCloudSignedInAddressEventArgs> AddressSignedIn;
}
