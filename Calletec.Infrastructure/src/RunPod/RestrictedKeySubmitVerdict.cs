/*
 * Five verdicts, with Unanswered kept apart from KeyRejected and NotPermitted.
 */
namespace Calletec.Infrastructure.RunPod;

public enum RestrictedKeySubmitVerdict
{
    MaySubmit,
    NotPermitted,
    KeyRejected,
    NoKey,
    Unanswered
}
