namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// The (verified) serverless billing read — a REST <c>GET</c>.
/// </summary>
public interface IRunPodBillingApi
{
    /// <summary>One page of the response, with the estimated-page signal and raw metadata it was checked against.</summary>
    Task<ServerlessBillingPage> GetServerlessAsync(ServerlessBillingQuery query, CancellationToken cancellationToken = default);
}
