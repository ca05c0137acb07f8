/*
 * The two kinds a licence file can be: Machine or License.
 */
namespace Calletec.Core.Licensing.Keygen;

public enum LicenceFileKind
{
    Machine,
    License,
}
