/*
 * Three kinds of stored provider key; Provisioning is the default value.
 */
namespace Calletec.Infrastructure.RunPod;

public enum ProviderKeyKind
{
    Provisioning,
    Restricted,
    ArtifactS3
}
