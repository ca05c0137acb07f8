/*
 * Three causes a session can end with; SignOut is the default.
 */
namespace Calletec.Infrastructure.Hardware;

/// <summary>Why a session ended.</summary>
public enum SessionEndReason
{
    SignOut,
    Shutdown,
    CloseForUpdate
}
