/*
 * Three tones; Account is the default value.
 */
namespace Calletec.Infrastructure.RunPod;

public enum OwnKeyRetirementTone
{
    Account,
    Caution,
    Failure
}
