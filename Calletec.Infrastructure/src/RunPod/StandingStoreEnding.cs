/*
 * The members of RenderSessionEnding plus NothingToDelete, which is the zero value and the
 * default.
 */
namespace Calletec.Infrastructure.RunPod;

public enum StandingStoreEnding
{
    NothingToDelete,
    Deleted,
    AlreadyGone,
    NotDeleted,
    LeftForARun
}
