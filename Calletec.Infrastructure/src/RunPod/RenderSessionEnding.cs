/*
 * Four ways a session can end; Deleted is the default value.
 */
namespace Calletec.Infrastructure.RunPod;

public enum RenderSessionEnding
{
    Deleted,
    AlreadyGone,
    NotDeleted,
    LeftForARun
}
