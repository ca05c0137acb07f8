/*
 * Categories of RunPod call failure; Unexpected is the zero value and so the default.
 */
namespace Calletec.Infrastructure.RunPod;

public enum RunPodFailure
{
    Unexpected,
    NoKey,
    KeyRejected,
    KeyNotPermitted,
    Unreachable,
    NotFound,
    PayloadTooLarge,
    RateLimited,
    WorkerTimeout,
    AffinityWorkerGone,
    BadRequest,
    Conflict,
    ServiceError
}
