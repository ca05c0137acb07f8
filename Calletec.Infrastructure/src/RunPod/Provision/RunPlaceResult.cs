/*
 * Carries the outcome of a place decision as one of three statuses, with a rule only for Placed
 * and plain words otherwise. The constructor is private, so the static factories are the only way
 * in. Placed demands a rule, NoDataCenterQualifies chooses its words from the choice, and the
 * catalogue overloads fill a blank message with the general advice. Refusal then gives callers one
 * string to show, adding that advice to a catalogue message that lacks it.
 */
using System.Diagnostics.CodeAnalysis;

namespace Calletec.Infrastructure.RunPod.Provision;

/// <summary>The answer to where a run may be placed: the rule to place by when there is one, or the plain words which say why there is none — never an exception the operator reads as a crash.</summary>
public sealed class RunPlaceResult
{
    /// <summary>
    /// Private, so status, rule, message and failure can only be combined in the ways the factories
    /// allow.
    /// </summary>
    private RunPlaceResult(RunPlaceStatus status, RunPlaceRule? rule, string message, RunPodFailure? failure)
    {
        Status = status;
        Rule = rule;
        Message = message;
        Failure = failure;
    }

    /// <summary>Whether a rule places the run — the only status which carries one.</summary>
    public RunPlaceStatus Status { get; }

    /// <summary>The placement rule, or <see langword="null"/> when <see cref="Status"/> is not <see cref="RunPlaceStatus.Placed"/>.</summary>
    public RunPlaceRule? Rule { get; }

    /// <summary>Why there is no rule, in plain words: empty when there is one, otherwise the refusal.</summary>
    public string Message { get; }

    /// <summary>The failure the catalogue read carried, when there was one; <see langword="null"/> when <see cref="Status"/> is <see cref="RunPlaceStatus.Placed"/> or no failure was carried.</summary>
    public RunPodFailure? Failure { get; }

    /// <summary>Whether a rule places the run — <see cref="Status"/> is <see cref="RunPlaceStatus.Placed"/>, which is the only status a <see cref="Rule"/> is ever set with.</summary>
    [MemberNotNullWhen(true, nameof(Rule))]
    public bool IsPlaced => Status is RunPlaceStatus.Placed && Rule is not null;

    /// <summary>Why the run cannot be placed: <see cref="Message"/>, with the advice that a later attempt may succeed added when the catalogue could not be read and the message is not already that advice. Empty when there is a rule to place by.</summary>
    public string Refusal => Status is RunPlaceStatus.CatalogueUnavailable && !string.Equals(Message, "The places RunPod has could not be read right now, so no rented run can be placed. A later attempt may succeed.", StringComparison.Ordinal)
        ? Message + " " + "The places RunPod has could not be read right now, so no rented run can be placed. A later attempt may succeed."
        : Message;

    /// <summary>The outcome which placed the run by <paramref name="rule"/>: a rule is the whole of a <see cref="RunPlaceStatus.Placed"/> answer, so it cannot be lost by typing the status against a null rule.</summary>
    /// <exception cref="ArgumentNullException">When the rule is missing.</exception>
    public static RunPlaceResult Placed(RunPlaceRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // The message is empty, not null, so Refusal on a placed result is the empty string.
        return new RunPlaceResult(RunPlaceStatus.Placed, rule, string.Empty, null);
    }

    /// <summary>The outcome which named no data centre to place in, with words that depend on whether the operator chose anywhere or ticked places.</summary>
    /// <exception cref="ArgumentNullException">When the choice is missing.</exception>
    public static RunPlaceResult NoDataCenterQualifies(RunPlaceChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        // Anywhere means the feed named no usable data centre at all, so the advice to tick
        // another region is given only when the operator narrowed the places.
        var message = choice.Anywhere
            ? "RunPod lists no data centre right now, so no rented run can be placed."
            : "RunPod lists no data centre in a place you ticked, so no rented run can be placed. Tick another region, or Anywhere RunPod has a place, in Settings.";
        return new RunPlaceResult(RunPlaceStatus.NoDataCenterQualifies, null, message, null);
    }

    /// <summary>The outcome for a catalogue which could not be read, carrying the read's message and failure.</summary>
    /// <exception cref="ArgumentNullException">When the read is missing.</exception>
    public static RunPlaceResult CatalogueUnavailable(DataCenterCatalogueResult read)
    {
        ArgumentNullException.ThrowIfNull(read);
        // Goes through the internal overload, so a blank read message still becomes the general
        // advice.
        return CatalogueUnavailable(read.Message, read.Failure);
    }

    /// <summary>The catalogue outcome carrying a message and failure, for a caller which cannot hand over the whole read; a missing message becomes the general advice. The overload taking a <see cref="DataCenterCatalogueResult"/> passes its fields through this one.</summary>
    internal static RunPlaceResult CatalogueUnavailable(string? message, RunPodFailure? failure)
    {
        // Whitespace counts as missing. Refusal compares against this same sentence, so a null
        // message shows the advice exactly once. A read message such as "timeout" shows as
        // "timeout" followed by the advice.
        var reason = string.IsNullOrWhiteSpace(message)
            ? "The places RunPod has could not be read right now, so no rented run can be placed. A later attempt may succeed."
            : message;
        // The failure may be null even here, when the read carried none.
        return new RunPlaceResult(RunPlaceStatus.CatalogueUnavailable, null, reason, failure);
    }
}
