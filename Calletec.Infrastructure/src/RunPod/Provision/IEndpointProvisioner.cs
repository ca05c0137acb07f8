/*
 * Declares the contract for bringing a target's endpoint into being for a given EndpointRole.
 * Callers pass a provisioning request and a role to either method. TryReuseOrCreateAsync may
 * return null when it declines, so callers must handle a missing endpoint. EnsureExistsAsync has a
 * non-nullable return, so on the paths the signature shows it yields an endpoint rather than a
 * null. Neither method stops or destroys capacity, so code that releases an endpoint cannot go
 * through this interface.
 */
namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>
/// Whether an endpoint names a training or a rendering job.
/// </summary>
public enum EndpointRole
{
    /// <summary>
    /// Training is the zero value, so an EndpointRole left at its default asks for a training
    /// endpoint.
    /// </summary>
    Training,
    Rendering,
}

/// <summary>
/// Owns how this target's rented endpoint comes to exist. It varies along two independent
/// axes — <b>what provisions</b> and <b>what releases</b> the capacity — and the split
/// matters: the app can always stop or destroy an endpoint, but it may only <i>create</i> one
/// when the user owns the provider account.
/// </summary>
/// <remarks>
/// <para>
/// <b>What provisions:</b> an <i>application-provisioned</i> target has the app creating and
/// updating its endpoints from an image it controls
/// (<see cref="RunPodEndpointProvisioner"/>); a <i>hub-deployed</i> target points at
/// endpoints the user deployed from RunPod's Hub and only references. <b>What releases:</b>
/// either kind may be torn down as a last resort through
/// <see cref="IRentedEndpointRuntimeLifecycle"/>,
/// independent of which provisions — which is exactly why this reactor has no destroy
/// member and never will.
/// </para>
/// <para>
/// How a target splits into the two <i>kinds</i> this reactor acts on is for the constructor
/// owning the impl — the resolver already hands both reactors a <i>resolved</i> provisioning
/// key. Do not route application-provisioned work through <see cref="IRentedEndpointRuntimeLifecycle"/>:
/// it deliberately ignores the configured endpoint for training, so doing so would renew the wrong endpoint.
/// </para>
/// </remarks>
public interface IEndpointProvisioner
{
    /// <summary>
    /// Reuses an endpoint this target already owns when one still names that job's work, so
    /// repeated work shares one provisioned end rather than provisioning one apiece; else
    /// creates one, or — when it owns nothing for that role — declines (<c>null</c>).
    /// </summary>
    Task<RentedEndpoint?> TryReuseOrCreateAsync(EndpointProvisionRequest request, EndpointRole role, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ensures there is an endpoint to submit to, creating one when the active provider kind
    /// provisions — only if it releases too.
    /// </summary>
    Task<RentedEndpoint> EnsureExistsAsync(EndpointProvisionRequest request, EndpointRole role, CancellationToken cancellationToken = default);
}
