/*
 * Starts a credit checkout by delegating to the control-plane client and returning its Uri
 * unchanged; nothing is cached, so each call asks again.
 */
using Calletec.Core.Cloud;

namespace Calletec.Infrastructure.Cloud;

/// <summary>Credit checkout from the secure cloud.</summary>
public sealed class ControlPlaneCalletecCloudCreditCheckout : ICalletecCloudCreditCheckout
{
    ICalletecSecureCloudControlPlaneClient _client;

    public ControlPlaneCalletecCloudCreditCheckout(ICalletecSecureCloudControlPlaneClient client)
        => _client = client;

    public Task<Uri> StartAsync(CancellationToken cancellationToken = default)
        => _client.StartCreditCheckoutAsync(cancellationToken);
}
