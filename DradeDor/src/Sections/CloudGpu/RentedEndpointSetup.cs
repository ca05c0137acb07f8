/*
 * The Cloud GPU check of a RunPod setup: asks the endpoint lifecycle to make sure the training and
 * rendering endpoints exist on the owner's account (creating them at zero workers when they are
 * missing), then marks the setup complete in the key store when both are ready.
 */
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Provision;

namespace DradeDor.Sections.CloudGpu;

/// <summary>Creates or finds the endpoints a rented run uses, and says what it found.</summary>
public sealed class RentedEndpointSetup
{
    private readonly IRentedEndpointLifecycle _lifecycle;
    private readonly IProviderKeyStore? _keys;

    public RentedEndpointSetup(IRentedEndpointLifecycle lifecycle, IProviderKeyStore? keys = null)
    {
        ArgumentNullException.ThrowIfNull(lifecycle);
        _lifecycle = lifecycle;
        _keys = keys;
    }

    /// <summary>The last check's answer, or null before the first.</summary>
    public RentedEndpointReadiness? Last { get; private set; }

    /// <summary>Checks the setup; a ready answer marks the keys' setup complete, any other clears it.</summary>
    public async Task<RentedEndpointReadiness> CheckAsync(CancellationToken cancellationToken = default)
    {
        var readiness = await _lifecycle.CheckAsync(cancellationToken).ConfigureAwait(false);
        Last = readiness;
        _keys?.MarkSetupComplete(readiness.IsReady);
        return readiness;
    }

    /// <summary>The sentence the Cloud GPU screen shows for a check's answer.</summary>
    public static string Sentence(RentedEndpointReadiness readiness)
    {
        ArgumentNullException.ThrowIfNull(readiness);
        if (readiness.IsReady)
        {
            return readiness.Created is { Count: > 0 }
                ? "The setup works. Calletec created the endpoints a rented run uses, at zero workers."
                : "The setup works. The endpoints a rented run uses are in place.";
        }
        return RentedRefusalCopy.StatusKind(readiness.Status) is { } kind
            && RentedRefusalCopy.Row(kind, new RentedRefusalFacts(null, readiness.Detail, null, false, null)) is { } row
            ? row.Sentence + (row.Remedy.Length > 0 ? " " + row.Remedy : "")
            : readiness.Detail ?? "The setup could not be checked.";
    }
}
