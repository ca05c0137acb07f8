/*
 * Four read outcomes; Absent is the zero value and the default.
 */
namespace Calletec.Infrastructure.RunPod;

public enum ProviderKeyReadState
{
    Absent,
    Present,
    Unreadable,
    NotAKey
}
