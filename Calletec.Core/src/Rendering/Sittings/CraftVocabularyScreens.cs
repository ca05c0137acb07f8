/*
 * Screens a craft vocabulary by recording each problem as a finding (reference, field, message)
 * rather than stopping at the first one. Screen checks the tag registry, then each axis and each
 * of its terms in order, then the exclusive pairs and hollow axes. Each term goes through
 * ScreenTerm, which calls ScreenNegative. The vocabulary's own Ensure checks run through Catch,
 * which turns an InvalidOperationException into a finding so later checks still run. An empty
 * result means no check found anything.
 */
namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// The checks this assembly can make that load no file, run no model and read
/// no clock: the ones that decide whether a recipe will RENDER.
/// </summary>
public static class CraftVocabularyScreens
{
    /// <summary>
    /// The reference given to findings that belong to the vocabulary as a whole rather than to one
    /// axis or term.
    /// </summary>
    public const string VocabularyScope = "vocabulary";

    /// <summary>
    /// Every finding in one vocabulary, in file order.
    /// </summary>
    public static IReadOnlyList<CraftScreenFinding> Screen(
        CraftVocabulary vocabulary,
        IContentFilter filter,
        IReadOnlyCollection<string> deliberatelyEmptyClauses)
    {
        ArgumentNullException.ThrowIfNull(vocabulary, VocabularyScope);
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(deliberatelyEmptyClauses);

        var findings = new List<CraftScreenFinding>();
        // Matched ordinally, so an entry must equal the term's CraftReference string exactly, case
        // included; duplicate entries collapse.
        var allowedEmpty = new HashSet<string>(deliberatelyEmptyClauses, StringComparer.Ordinal);
        // Each term's group tags are looked up here by exact ordinal id.
        var registered = new HashSet<string>(
            vocabulary.GroupTags.Select(tag => tag.Id),
            StringComparer.Ordinal);
        var axisIds = new HashSet<string>(StringComparer.Ordinal);

        // A registry failure is recorded and screening goes on, so terms are still checked against
        // whatever ids were collected above.
        Catch(findings, VocabularyScope, nameof(CraftVocabulary.GroupTags), vocabulary.EnsureTagRegistryValid);

        foreach (var axis in vocabulary.Axes)
        {
            // A reference names ONE term, so one axis declared twice names two
            // things the reference calls the same.
            if (!axisIds.Add(axis.Id))
            {
                findings.Add(new CraftScreenFinding(
                    axis.Id,
                    nameof(CraftAxis.Id),
                    "The vocabulary carries this axis twice, so a reference to one of its terms has two answers."));
            }

            Catch(findings, axis.Id, "shape", axis.EnsureShapeValid);

            foreach (var term in axis.Terms)
            {
                ScreenTerm(findings, filter, allowedEmpty, registered, axis, term);
            }
        }

        Catch(findings, VocabularyScope, "ExclusivePairs", vocabulary.EnsurePairsValid);
        Catch(findings, VocabularyScope, "Groups", vocabulary.EnsureNoHollowAxis);

        return findings;
    }

    private static void ScreenTerm(
        List<CraftScreenFinding> findings,
        IContentFilter filter,
        HashSet<string> allowedEmpty,
        HashSet<string> registered,
        CraftAxis axis,
        CraftTerm term)
    {
        // This string keys every finding for the term and is the value looked up in the
        // deliberately-empty set.
        var reference = new CraftReference(axis.Id, term.Id).ToString();

        Catch(findings, reference, "shape", term.EnsureValid);

        // A null Groups means no tags. An unregistered tag listed twice gives two findings, one
        // per occurrence.
        if (term.Groups is { } tags)
        {
            foreach (var group in tags)
            {
                if (!registered.Contains(group))
                {
                    findings.Add(new CraftScreenFinding(
                        reference,
                        nameof(CraftTerm.Groups),
                        CraftVocabulary.UnregisteredTag(axis, term, group)));
                }
            }
        }

        // The negative is a prompt fragment exactly as the clause is, so the
        // separator and line-boundary refusals that protect the clause
        // protect it too.
        ScreenNegative(findings, reference, term);

        // The negative was already screened above, so a null or empty clause does not skip the
        // negative's checks.
        if (term.Clause is null)
        {
            return;
        }

        // An empty clause is treated differently from a null one: it is a finding unless its
        // reference is listed as deliberately empty.
        if (term.Clause.Length == 0)
        {
            if (!allowedEmpty.Contains(reference))
            {
                findings.Add(new CraftScreenFinding(
                    reference,
                    nameof(CraftTerm.Clause),
                    "The clause is empty and this term is not on the list of terms that compose to nothing on purpose. A dropped clause renders a scene that quietly does not carry the thing the plan says it carries."));
            }

            return;
        }

        // A clause that would refuse at the render boundary is refused HERE,
        // when someone is looking at it, instead of partway through a sitting.
        var screen = filter.Screen(term.Clause);

        if (!screen.Allowed)
        {
            findings.Add(new CraftScreenFinding(
                reference,
                nameof(CraftTerm.Clause),
                "The clause carries the blocked text " + Quote(screen.MatchedTerms) +
                ". The blocklist matches at word boundaries, so a hyphen does not hide a word: this clause would be refused at the render boundary after the plan had already been written."));
        }

        // The clause's findings carry the Clause field and the negative's carry Negative, so they
        // can be told apart for the same reference.
        if (SceneBatchLine.CarriesOptionSeparator(term.Clause))
        {
            findings.Add(new CraftScreenFinding(
                reference,
                nameof(CraftTerm.Clause),
                "The clause would put the option separator into a composed prompt. The generate script splits a batch line on that exact string and silently ignores what follows, so the scene would render a truncated prompt with nothing said about it. A clause that BEGINS with two hyphens does this the moment anything is joined in front of it."));
        }

        // Only the first boundary character is reported. For "a\r\nb" the finding names U+000D at
        // index 1, and the \n after it gets no finding of its own.
        var badBoundary = PromptLineBoundaries.IndexOfAny(term.Clause);

        if (badBoundary >= 0)
        {
            findings.Add(new CraftScreenFinding(
                reference,
                nameof(CraftTerm.Clause),
                "The clause has the character U+" + ((int)term.Clause[badBoundary]).ToString("X4", System.Globalization.CultureInfo.InvariantCulture) +
                " in it, which is one of the ten the generate script's own reader breaks a line on. One scene would become two batch lines, and one at the very end of a prompt has the whole batch refused before the models are loaded."));
        }
    }

    private static void ScreenNegative(List<CraftScreenFinding> findings, string reference, CraftTerm term)
    {
        // A null or empty negative has nothing to screen, and unlike an empty clause it is never a
        // finding.
        if (term.Negative is not { Length: > 0 } negative)
        {
            return;
        }

        if (SceneBatchLine.CarriesOptionSeparator(negative))
        {
            findings.Add(new CraftScreenFinding(
                reference,
                nameof(CraftTerm.Negative),
                "The negative would put the option separator into a composed batch line. The generate script splits on that exact string and silently ignores what follows, so the frame would be rendered against a truncated suppression that no artifact records. A fragment that BEGINS with two hyphens does this the moment anything is joined in front of it."));
        }

        var badBoundary = PromptLineBoundaries.IndexOfAny(negative);

        if (badBoundary >= 0)
        {
            findings.Add(new CraftScreenFinding(
                reference,
                nameof(CraftTerm.Negative),
                "The negative has the character U+" + ((int)negative[badBoundary]).ToString("X4", System.Globalization.CultureInfo.InvariantCulture) +
                " in it, which is one of the ten the generate script's own reader breaks a line on. One scene would become two batch lines, and one at the very end has the whole batch refused before the models are loaded."));
        }
    }

    /// <summary>
    /// Only InvalidOperationException is turned into a finding; any other exception from a check
    /// escapes Screen and drops the findings gathered so far.
    /// </summary>
    private static void Catch(List<CraftScreenFinding> findings, string reference, string field, Action check)
    {
        try
        {
            check();
        }
        catch (InvalidOperationException exception)
        {
            findings.Add(new CraftScreenFinding(reference, field, exception.Message));
        }
    }

    /// <summary>
    /// For ["red", "blue"] this gives "red", "blue" with each value in double quotes, in the order
    /// the filter returned them.
    /// </summary>
    private static string Quote(IReadOnlyList<string> values) =>
        string.Join(", ", values.Select(value => "\"" + value + "\""));
}
