/*
 * Turns the outcome of giving up a person's own RunPod key into readable sentences. The result
 * record carries whether the work finished, at most one sentence, and the tone to say it in. The
 * copy class builds those sentences. Each builder starts from the same stores-deleted opener. It
 * then appends runs given up, key status and endpoints in a fixed order, so a mixed outcome reads
 * as one paragraph. JournalNote writes the same facts as a terse line for the run journal. Count
 * and Joined supply the plurals and "a, b and c" lists every builder uses, with numbers and dates
 * in the invariant culture.
 */
using System.Globalization;
using System.Text;

using Calletec.Infrastructure.Jobs;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// What a call to retire the key left behind. It returns this rather than a string because the
/// one thing a caller must never read out of it is whether the work is done: an empty
/// sentence and a finished retirement are otherwise the same value, and
/// <see cref="OwnKeyRetirement.Retire"/> returning one early is exactly how a key would be
/// deleted while a run still leans on it. A non-empty sentence is the same fact said the other
/// way round — a caller that forgot the boolean still knows it is not done.
/// </summary>
public readonly record struct OwnKeyRetirementResult(
    bool MarkerWritten,
    string? Copy,
    OwnKeyRetirementTone Tone)
{
    /// <summary>Finished, with nothing to say.</summary>
    public static OwnKeyRetirementResult AlreadyDone { get; } = new(MarkerWritten: true, Copy: null, Tone: OwnKeyRetirementTone.Account);

    /// <summary>
    /// Finished, with nothing to say, because nothing was ever held.
    /// </summary>
    public static OwnKeyRetirementResult NothingHeld { get; } = new(MarkerWritten: true, Copy: null, Tone: OwnKeyRetirementTone.Account);

    /// <summary>
    /// A failure, as a failure sentence. <paramref name="sentence"/> is the app's own
    /// sentence, never a raw exception message — the caller publishes it.
    /// </summary>
    public static OwnKeyRetirementResult Failed(string sentence) => new(MarkerWritten: false, sentence, OwnKeyRetirementTone.Failure);

    /// <summary>
    /// <see cref="Sentence"/>, but only when it is a failure — the string a bare caller passed
    /// as the error and a UI caller publishes.
    /// </summary>
    public string? FailureSentence => Tone == OwnKeyRetirementTone.Failure ? Copy : null;
}

/// <summary>One endpoint the retirement left, and whether it was worked down to zero.</summary>
public sealed record OwnKeyEndpointLeft(string Name, bool Zeroed);

/// <summary>
/// A run the retirement stopped waiting for.
/// </summary>
public sealed record OwnKeyRunGivenUp(
    JobId Id,
    string Kind,
    DateTimeOffset SubmittedUtc,
    string? StoreVolumeId);

/// <summary>
/// The sentences every RunPod retirement summary is written from.
///
/// <para>
/// Summaries are composed from pieces rather than kept as strings so a mixed outcome can never
/// lose half a sentence, and so the journal can be written from the same pieces as the screen.
/// </para>
/// </summary>
public static class OwnKeyRetirementCopy
{
    /// <summary>Said when the account's own stores could not be listed at all.</summary>
    public const string CouldNotList =
        "The stores on your RunPod account could not be listed, so any that remain may still be billing. " +
        "The keys on this computer were kept, and the next time you open Calletec it will try again.";

    /// <summary>
    /// The account could not be reached, so the stores were not deleted; no key is left on this computer.
    /// Ends with what the person can do now.
    /// </summary>
    public const string CannotReach =
        "Calletec cannot reach your RunPod account, so the stores it made there were not deleted. " +
        "No RunPod key is left on this computer. " +
        "You can delete the stores, and your RunPod key, in the RunPod console.";

    /// <summary>The same, where a key file could also not be taken off this computer.</summary>
    public const string CannotReachKeysStay =
        "Calletec cannot reach your RunPod account, so the stores it made there were not deleted. " +
        "A RunPod key file on this computer could not be removed, and Calletec will try again each time it opens. " +
        "You can delete the stores, and your RunPod key, in the RunPod console.";

    /// <summary>Said when the key files left on this computer have now been removed.</summary>
    public const string KeysNowRemoved =
        "The RunPod key files left on this computer are now removed. " +
        "Your RunPod key still works, so delete it in the RunPod console.";

    /// <summary>A run is still in flight; the keys wait for it.</summary>
    public const string WaitingForARun =
        "A run on your RunPod account has not finished, so Calletec has left its RunPod stores and the keys " +
        "on this computer as they are. They are removed the first time you open Calletec after the run is over.";

    /// <summary>A stored key could not be read.</summary>
    public const string KeyUnreadable =
        "A RunPod key file on this computer could not be read, so Calletec has left its RunPod stores and keys as they are. " +
        "If Calletec is used under another Windows account here, opening it there removes them. " +
        "You can also delete the stores, and your RunPod key, in the RunPod console.";

    /// <summary>Backstop for a retirement that escaped its own catches.</summary>
    public const string CouldNotFinish =
        "Calletec could not finish removing its RunPod stores and keys. The next time you open Calletec it will try again.";

    /// <summary>The run journal could not be read, so deletion was impossible.</summary>
    public const string JournalUnreadable =
        "Calletec could not read its record of rented runs on this computer, so it has left its RunPod stores " +
        "and the keys on this computer as they are. The next time you open Calletec it will try again.";

    /// <summary>
    /// Closing line for Retired, the same words that end KeysNowRemoved, so every successful finish
    /// ends by telling the person to delete the key in the console.
    /// </summary>
    private const string DeleteYourKey =
        "Your RunPod key still works, so delete it in the RunPod console.";

    /// <summary>Everything found and removed; the normal finish.</summary>
    public static string Retired(
        int storesDeleted,
        IReadOnlyList<OwnKeyEndpointLeft> endpointsLeft,
        IReadOnlyList<OwnKeyRunGivenUp>? givenUp = null)
    {
        // Zero is valid and produces the "found none" opener; a negative count throws before any
        // text is built.
        ArgumentOutOfRangeException.ThrowIfNegative(storesDeleted);
        ArgumentNullException.ThrowIfNull(endpointsLeft);

        // WhatWasDeleted always ends with a space, so each later Append starts a new sentence
        // without adding a separator.
        var sentence = new StringBuilder(WhatWasDeleted(storesDeleted));
        // Checks for both null and empty, because GivenUp throws on an empty list.
        if (givenUp is { Count: > 0 })
        {
            sentence.Append(GivenUp(givenUp));
        }

        // The key sentence comes after the opener and any given-up runs but before the endpoints.
        sentence.Append("The RunPod keys on this computer were removed. ");

        // Zeroed endpoints get their own sentence first. For example, A zeroed, B not and C zeroed
        // give "A and C are still on your account with their workers set to zero…" and then "B is
        // still on your account, and was left…". An empty group adds nothing.
        AppendEndpoints(
            sentence,
            endpointsLeft.Where(endpoint => endpoint.Zeroed).Select(endpoint => endpoint.Name).ToList(),
            zeroed: true);

        AppendEndpoints(
            sentence,
            endpointsLeft.Where(endpoint => !endpoint.Zeroed).Select(endpoint => endpoint.Name).ToList(),
            zeroed: false);

        // The only text appended without a trailing space, since it is always the last sentence.
        sentence.Append(DeleteYourKey);

        return sentence.ToString();
    }

    /// <summary>The account could not be listed to be told what was left.</summary>
    public static string EndpointsUnknown(int storesDeleted)
    {
        // Same guard as Retired; this variant keeps the keys and says nothing about endpoints
        // because none could be listed.
        ArgumentOutOfRangeException.ThrowIfNegative(storesDeleted);

        return
            WhatWasDeleted(storesDeleted) +
            "The endpoints on your RunPod account could not be listed, so the RunPod keys on this computer were kept, " +
            "and the next time you open Calletec it will try again.";
    }

    /// <summary>Runs that could not be seen to finish, said once for all of them.</summary>
    public static string GivenUp(IReadOnlyList<OwnKeyRunGivenUp> runs)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Joined needs at least one name; with none it would reach names[^1] and throw.
        ArgumentOutOfRangeException.ThrowIfLessThan(runs.Count, 1);

        // Each run becomes a phrase such as "the render sent on" followed by its submission day in
        // UTC.
        var names = runs.Select(RunName).ToList();

        // The waiting limit is stated in whole days from GiveUpAfter.Days, so any hours beyond
        // whole days are dropped before Count pluralises it.
        var sentence = new StringBuilder(
            $"Calletec stopped waiting for {Joined(names)}, which it could not see end, because RunPod keeps no run longer than {Count(OwnKeyPathRetirement.GiveUpAfter.Days, "day")}. ");

        // OfType drops runs without a store. Distinct with ordinal comparison names a shared store
        // once, and treats ids differing only in case as different stores.
        var volumes = runs
            .Select(run => run.StoreVolumeId)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // When no given-up run had a store, the paragraph is only the stopped-waiting sentence.
        if (volumes.Length > 0)
        {
            // One store reads "Its store, v1, was left … on it"; two read "Their stores, v1 and
            // v2, were left … on them".
            var were = volumes.Length == 1 ? "Its store, " : "Their stores, ";
            var it = volumes.Length == 1 ? "it" : "them";
            sentence.Append(
                were + Joined(volumes) + (volumes.Length == 1 ? ", was" : ", were") +
                $" left on your RunPod account in case a likeness is on {it}, and you can delete {it} in the RunPod console. ");
        }

        return sentence.ToString();
    }

    /// <summary>A store went, but a key file could not be removed.</summary>
    public static string KeysStay(int storesDeleted)
    {
        // Same opener as Retired, with the keys said to stay instead of being removed.
        ArgumentOutOfRangeException.ThrowIfNegative(storesDeleted);
        return
            WhatWasDeleted(storesDeleted) +
            "A RunPod key file on this computer could not be removed, and Calletec will try again each time it opens.";
    }

    /// <summary>Some of Calletec's own storage could not be deleted.</summary>
    public static string CouldNotDelete(IReadOnlyList<string> notDeleted, string why)
    {
        ArgumentNullException.ThrowIfNull(notDeleted);
        // Same reason as GivenUp: Joined and the singular/plural choice need at least one store
        // name.
        ArgumentOutOfRangeException.ThrowIfLessThan(notDeleted.Count, 1);

        // Normalises the reason into one sentence with a leading space and exactly one final
        // period, so "Quota hit.. " becomes " Quota hit.". A blank or null reason adds nothing.
        var what = string.IsNullOrWhiteSpace(why)
            ? string.Empty
            : " " + why.Trim().TrimEnd('.') + ".";
        // Two stores read "2 stores on your RunPod account could not be deleted: a and b. They may
        // still be billing.", followed by the reason and the keys-kept sentence.
        return
            Count(notDeleted.Count, "store") + " on your RunPod account could not be deleted: " + Joined(notDeleted) + ". " +
            (notDeleted.Count == 1 ? "It" : "They") + " may still be billing." + what +
            " The keys on this computer were kept, and the next time you open Calletec it will try again.";
    }

    /// <summary>The line the run journal gets, written from the same facts as the screen.</summary>
    public static string JournalNote(
        IReadOnlyCollection<string> deleted,
        IReadOnlyCollection<string> alreadyGone,
        IReadOnlyCollection<string> notDeleted,
        IReadOnlyCollection<string>? endpointsLeft,
        bool keysRemoved,
        IReadOnlyCollection<OwnKeyRunGivenUp>? givenUp = null)
    {
        // The three store lists are required; endpointsLeft and givenUp may be null with different
        // meanings.
        ArgumentNullException.ThrowIfNull(deleted);
        ArgumentNullException.ThrowIfNull(alreadyGone);
        ArgumentNullException.ThrowIfNull(notDeleted);

        var note = new StringBuilder("Own-key RunPod path retired (card 2535). Stores deleted: ");
        // Deleted stores are always reported, as "none" when the list is empty, so every journal
        // line says what was deleted.
        note.Append(deleted.Count == 0 ? "none" : string.Join(", ", deleted)).Append('.');

        // Empty already-gone and not-deleted lists are left out entirely rather than written as
        // "none".
        if (alreadyGone.Count > 0)
        {
            note.Append(" Stores already gone: ").Append(string.Join(", ", alreadyGone)).Append('.');
        }

        if (notDeleted.Count > 0)
        {
            note.Append(" Stores not deleted: ").Append(string.Join(", ", notDeleted)).Append('.');
        }

        // Null is "could not be listed", which is not the same fact as an empty account.
        if (endpointsLeft is null)
        {
            note.Append(" Endpoints could not be listed.");
        }
        else if (endpointsLeft.Count > 0)
        {
            // A non-null empty list means the account was listed and held no endpoints, so nothing
            // is written.
            note.Append(" Endpoints left: ").Append(string.Join(", ", endpointsLeft)).Append('.');
        }

        if (givenUp is { Count: > 0 })
        {
            // Runs are named by their JobId here rather than by RunName's date phrase, so the
            // journal entry can be matched to the run record.
            note.Append(" Runs no longer waited for: ").Append(string.Join(", ", givenUp.Select(run => run.Id.ToString()))).Append('.');
        }

        // Always the final clause, so every journal line ends with the key outcome.
        note.Append(keysRemoved ? " Keys on this computer removed." : " Keys on this computer kept.");

        return note.ToString();
    }

    /// <summary>
    /// Both branches end with a trailing space, which Retired, EndpointsUnknown and KeysStay rely
    /// on to join the next sentence.
    /// </summary>
    private static string WhatWasDeleted(int storesDeleted) => storesDeleted == 0
        ? "Calletec found none of its stores on your RunPod account. "
        : "Calletec deleted " + Count(storesDeleted, "store") + " it had made on your RunPod account. ";

    private static void AppendEndpoints(StringBuilder said, IReadOnlyList<string> names, bool zeroed)
    {
        // Nothing is appended for an empty group, so Retired can call this for both groups
        // unconditionally.
        if (names.Count == 0)
        {
            return;
        }

        // The grammar forms below all switch on the same count: exactly one name is singular,
        // anything more is plural.
        var verb = names.Count == 1 ? "is" : "are";
        var pronoun = names.Count == 1 ? "its" : "their";
        var cost = names.Count == 1 ? "it costs" : "they cost";
        var use = names.Count == 1 ? "it" : "them";

        said.Append(Joined(names)).Append(' ').Append(verb).Append(" still on your account");
        if (zeroed)
        {
            // Ends with a comma so that the closing clause reads "…so it costs nothing while idle,
            // and was left in case something else uses it."
            said.Append(" with ").Append(pronoun).Append(" workers set to zero, so ").Append(cost).Append(" nothing while idle,");
        }
        else
        {
            // The non-zeroed form has no cost clause, only the comma before "and was left".
            said.Append(',');
        }

        // Ends with ". " so a following group or DeleteYourKey starts cleanly.
        said.Append(names.Count == 1 ? " and was" : " and were").Append(" left in case something else uses ").Append(use).Append(". ");
    }

    private static string RunName(OwnKeyRunGivenUp run)
    {
        // Kinds are matched exactly and case-sensitively; any other kind falls back to "the run".
        var what = run.Kind switch
        {
            "remote-train" or "train-pipeline" => "the training run",
            "remote-render" or "render" => "the render",
            _ => "the run",
        };

        // Converting to UTC first means the day shown depends on the instant, not on the offset it
        // was stored with. The invariant culture keeps month names in English.
        return what + " sent on " + run.SubmittedUtc.UtcDateTime.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Count(1, "store") gives "1 store"; Count(0, "store") and Count(3, "store") give "0 stores"
    /// and "3 stores".
    /// </summary>
    private static string Count(int n, string noun) =>
        n.ToString(CultureInfo.InvariantCulture) + " " + noun + (n == 1 ? string.Empty : "s");

    /// <summary>
    /// Three names give "a, b and c", with no comma before "and". An empty list falls to the last
    /// arm and throws at names[^1], which the callers' guards prevent.
    /// </summary>
    private static string Joined(IReadOnlyList<string> names) => names.Count switch
    {
        1 => names[0],
        2 => names[0] + " and " + names[1],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };
}
