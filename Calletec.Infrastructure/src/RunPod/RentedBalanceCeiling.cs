/*
 * Two-value choice; Permitted is zero and therefore the default.
 */
namespace Calletec.Infrastructure.RunPod;

public enum RentedBalanceCeiling
{
    Permitted,
    Estimate
}
