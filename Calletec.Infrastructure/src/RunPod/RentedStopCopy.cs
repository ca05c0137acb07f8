/*
 * Builds the user-facing sentences for a rented run that stopped. Every sentence shares the same
 * closing clauses about the deleted store and the charge. Phase stops open with a phase-specific
 * sentence. Stall stops put the silence length between a fixed prefix and suffix, and those same
 * two constants let IsStalled recognise a stall message whatever length it names.
 */
using Calletec.Core.Training;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Words for the ledger and the toast when a rented run stops: one place for every
/// description of such a stop, opening with where the stop happened and ending with what
/// changed.
/// </summary>
public static class RentedStopCopy
{
    /// <summary>
    /// The tail's first clause, shared by every stop sentence.
    /// </summary>
    public const string StoreClause =
        "The store, and your photographs on it, existed only for the length of the run and are deleted with it.";

    /// <summary>
    /// The tail's second clause: what was billed.
    /// </summary>
    public const string ChargeClause = "Only the minutes the card ran were charged.";

    /// <summary>
    /// Where the reason for the stop can be read.
    /// </summary>
    public const string ReasonClause = "The reason the card gave is in Calletec's record of this run.";

    /// <summary>The invitation that ends the phase and stall sentences.</summary>
    public const string StartAgainClause = "You can start it again.";

    /// <summary>The whole unclassified sentence, exactly as it is built here.</summary>
    public const string Unclassified =
        "This run stopped on the rented card before it finished. " +
        StoreClause + " " +
        ChargeClause + " " +
        ReasonClause;

    /// <summary>
    /// The prefix and suffix are used both to build and to recognise stall messages, so changing
    /// either also changes which stored messages IsStalled accepts.
    /// </summary>
    const string StalledPrefix =
        "Training stopped responding on the rented card: nothing happened for ";
    const string StalledSuffix =
        ". " + StoreClause + " " + ChargeClause + " " + StartAgainClause;

    /// <summary>
    /// Example: Preparing gives the preparing opening, then the store, charge and reason clauses,
    /// then "You can start it again.", joined by single spaces.
    /// </summary>
    public static string Stopped(TrainingPhase phase) =>
        Opening(phase) + " " + StoreClause + " " + ChargeClause + " " + ReasonClause + " " + StartAgainClause;

    /// <summary>
    /// The stall watch's own failure message: no phase, how long it had gone quiet, and
    /// the same tail as the other stop messages.
    /// </summary>
    public static string Stalled(TimeSpan silentFor) =>
        StalledPrefix + DescribeSilence(silentFor) + StalledSuffix;

    /// <summary>
    /// Whether <paramref name="message"/> is the stall watch's failure (any quiet length),
    /// recognised by the sentence's own prefix and tail.
    /// </summary>
    public static bool IsStalled(string message) =>
        TrainingStallPolicy.IsComposedBetween(message, StalledPrefix, StalledSuffix);

    /// <summary>
    /// The silence's length in the watch's own terms ("35 minutes", "1 hour 2 minutes").
    /// </summary>
    public static string DescribeSilence(TimeSpan silentFor)
        => TrainingStallPolicy.DescribeSilence(silentFor);

    /// <summary>
    /// Any phase other than Preparing or Captioning, including values not named here, gets the
    /// learning sentence and its note that the hours are not saved.
    /// </summary>
    private static string Opening(TrainingPhase phase) => phase switch
    {
        TrainingPhase.CacheLatents => "Training stopped on the rented card while it was preparing your photographs.",
        TrainingPhase.CacheTextEncoder => "Training stopped on the rented card while it was reading your captions.",
        _ => "Training stopped on the rented card while it was learning. The hours it ran are not saved.",
    };
}
