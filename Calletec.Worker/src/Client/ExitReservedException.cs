/*
 * Raised when work is asked of a worker that has reserved its exit (it is shutting down once its
 * running job ends), so the work is not taken; the message says so in the owner's words.
 */
namespace Calletec.Worker.Client;

public sealed class ExitReservedException : InvalidOperationException
{
    public const string OwnerSentence =
        "Calletec's worker is closing once its current work ends, so it took nothing new. Try again in a moment.";

    public ExitReservedException()
        : base(OwnerSentence)
    {
    }
}
