/*
 * Turns a RunPod refusal to create a store into one user-facing sentence and carries the refusal's
 * fault, so callers can act on the fault without unwrapping the inner exception.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// RunPod refused to create a rented run's storage volume, so the run cannot begin.
/// One sentence for the ledger and the toast, recognisable as this refusal, carrying the
/// cause's own sentence; it says nothing was submitted because the store is created
/// before the submission.
/// </summary>
public sealed class RentedStoreNotCreatedException : Exception
{
    /// <summary>
    /// The opening clause of the refusal's sentence.
    /// </summary>
    public const string Opening =
        "RunPod could not create the small store this run needs, one that exists only " +
        "for the length of the run and is deleted when your likeness has arrived.";

    /// <summary>
    /// Sentence runs before the base constructor and throws on a null cause, so Fault is never read
    /// from null.
    /// </summary>
    public RentedStoreNotCreatedException(RunPodException refused) : base(Sentence(refused), refused) =>
        // The install's friction diagnosis can read the fault off what the user sees.
        Fault = refused.Fault;

    /// <summary>
    /// The fault RunPod's refusal carried, the same one the cause holds.
    /// </summary>
    public RunPodFault Fault { get; }

    /// <summary>
    /// The opening, then the refusal's own sentence, then that nothing was submitted.
    /// </summary>
    private static string Sentence(RunPodException refused)
    {
        ArgumentNullException.ThrowIfNull(refused);
        // The cause's message is used with its wire detail removed; if nothing is left, the
        // cause's Describe text is used instead.
        var because = RunPodFault.WithoutWire(refused.Message).Trim();
        if (because.Length == 0)
        {
            because = refused.Describe();
        }

        // Example: "quota exceeded" becomes "quota exceeded." so it reads as a full sentence
        // before "Nothing was submitted."
        if (!because.EndsWith('.'))
        {
            because += ".";
        }

        // The fault stamps the whole sentence, the opening included.
        return refused.Fault.Stamp($"{Opening} {because} Nothing was submitted.");
    }
}
