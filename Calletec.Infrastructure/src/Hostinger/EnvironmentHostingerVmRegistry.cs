/*
 * Which of the account's Hostinger servers runs each kind of work: CALLETEC_HOSTINGER_VM_TRAINING
 * or CALLETEC_HOSTINGER_VM_RENDERING, else CALLETEC_HOSTINGER_VM for both. None set, no server
 * is named and the run is refused as not set up.
 */
using System.Globalization;
using Calletec.Infrastructure.RunPod.Provision;

namespace Calletec.Infrastructure.Hostinger;

public sealed class EnvironmentHostingerVmRegistry : IHostingerVmRegistry
{
    public const string Variable = "CALLETEC_HOSTINGER_VM";

    public int? ResolveVmId(EndpointRole role)
    {
        var specific = Variable + (role == EndpointRole.Training ? "_TRAINING" : "_RENDERING");
        foreach (var name in new[] { specific, Variable })
        {
            if (int.TryParse(System.Environment.GetEnvironmentVariable(name), NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0)
                return id;
        }

        return null;
    }
}
