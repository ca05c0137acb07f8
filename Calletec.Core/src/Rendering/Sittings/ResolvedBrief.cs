/*
 * Turns one requested scene into a brief ready for its batch line, or into the first fault that
 * stops it. Resolve runs its checks in a fixed order: picture count, prompt, negative, likeness
 * strength, seed, then frame. It returns at the first failure, so a brief with several problems
 * reports only the earliest. Every refusal goes through Refuse, which names both the brief's index
 * and its ordinal so the scene can be found either way. Only a brief that passes every check comes
 * back with seed, frame and strength filled in, and SceneBatchLine.Encode relies on exactly that.
 */
using System.Globalization;

namespace Calletec.Core.Rendering.Sittings;

/// <summary>
/// A brief after the sitting's defaults have been applied to it, or the first reason
/// that could not be done.
/// </summary>
/// <remarks>
/// Exactly one of the two is set. Everything downstream reads <see cref="Brief"/>
/// rather than carrying a second notion of what a brief is once defaults have been
/// filled in.
/// </remarks>
public sealed partial record ResolvedBrief(SceneBrief? Brief, SceneBriefFault? Fault)
{
    /// <summary>
    /// Fills in <paramref name="brief"/>'s seed, frame and likeness strength from
    /// <paramref name="defaults"/> where the brief left any of them out, and checks what
    /// the brief asks for against input the generate script will still accept.
    /// </summary>
    /// <param name="brief">The brief as the request carried it.</param>
    /// <param name="ordinal">The brief's position in the list the sitting began with, from 1.</param>
    /// <param name="defaults">What a brief that left a value out is rendered with.</param>
    /// <returns>The resolved brief, or the fault describing why it could not be.</returns>
    /// <remarks>
    /// Multi-image rows are refused rather than resolved: a row asking for two pictures
    /// would write two files and one row, and the correlation of pictures to scenes could
    /// not tell the two apart.
    /// </remarks>
    public static ResolvedBrief Resolve(SceneBrief brief, int ordinal, SittingBriefDefaults defaults)
    {
        ArgumentNullException.ThrowIfNull(brief);
        ArgumentNullException.ThrowIfNull(defaults);

        // Checked first, so a multi-picture request is refused even when its prompt is also empty;
        // zero and negative counts land here too.
        if (brief.NumImages != 1)
        {
            return Refuse(brief, ordinal, SceneBriefFaultKind.MultipleImagesRequested,
                "asks for " + Fmt(brief.NumImages) + " pictures. A sitting renders exactly one picture per scene, " +
                "because one outcome record carries one file and one seed. Ask for the second picture as its own scene.");
        }

        // Also catches a null prompt, so every later check can call methods on Prompt without
        // testing it for null.
        if (string.IsNullOrWhiteSpace(brief.Prompt))
        {
            return Refuse(brief, ordinal, SceneBriefFaultKind.PromptEmpty,
                "has no prompt, so there is nothing for it to render.");
        }

        // Leading whitespace is trimmed before the test, so "  --w 5" is refused as well; a "--"
        // further into the prompt is left to the separator check below.
        if (brief.Prompt.TrimStart().StartsWith("--", StringComparison.Ordinal))
        {
            return Refuse(brief, ordinal, SceneBriefFaultKind.PromptStartsWithOption,
                "starts its prompt with \"--\". The generate script would read the line as options and render " +
                "whatever its own default prompt happens to be.");
        }

        // As above, leading spaces do not hide the "#", while a "#" anywhere later in the prompt
        // passes.
        if (brief.Prompt.TrimStart().StartsWith('#'))
        {
            return Refuse(brief, ordinal, SceneBriefFaultKind.PromptStartsWithComment,
                "starts its prompt with \"#\". The generate script reads a line beginning with that as a comment and " +
                "skips it, so this scene would never be sent, and every picture after it in the same run would be " +
                "matched to the scene before it, because pictures are matched to scenes by the order they arrive in.");
        }

        // Tested on the untrimmed prompt, and the separator includes its leading space, so "red
        // --dress" is refused while "red--dress" is not.
        if (brief.Prompt.Contains(SceneBatchLine.OptionSeparator, StringComparison.Ordinal))
        {
            return Refuse(brief, ordinal, SceneBriefFaultKind.PromptContainsOptionSeparator,
                "has \"" + SceneBatchLine.OptionSeparator + "\" inside its prompt. The generate script " +
                "splits a batch line on that exact string and silently ignores what follows, so this scene would " +
                "render a truncated prompt with nothing said about it.");
        }

        // PromptLineBoundaries decides which characters count as a break, and the same set is
        // applied to the negative below.
        if (PromptLineBoundaries.ContainsAny(brief.Prompt))
        {
            return Refuse(brief, ordinal, SceneBriefFaultKind.PromptContainsNewline,
                "has a line break inside its prompt, where a line break means any of the characters the generate " +
                "script's own reader breaks a line on, not just the one a keyboard types. One scene would become " +
                "two batch lines, so the picture count, the correlation and every figure taken from them would " +
                "shift by one; a break at the very end of the prompt is worse still, because the run would be " +
                "refused outright and make nothing.");
        }

        // A null or empty negative skips both checks; the pattern also binds the non-null value
        // they test.
        if (brief.Negative is { Length: > 0 } negative)
        {
            // Unlike the prompt's check, CarriesOptionSeparator also refuses a negative starting
            // with "--", because once written after " --n " that start would itself form the
            // separator.
            if (SceneBatchLine.CarriesOptionSeparator(negative))
            {
                return Refuse(brief, ordinal, SceneBriefFaultKind.NegativeContainsOptionSeparator,
                    "has \"" + SceneBatchLine.OptionSeparator + "\" inside the negative prompt it asks " +
                    "to be rendered against. The negative is the last option on a batch line and the generate " +
                    "script reads the rest of the line as its value, so the split would cut the suppression short " +
                    "and the picture would be made against less than the plan says it was.");
            }

            if (PromptLineBoundaries.ContainsAny(negative))
            {
                return Refuse(brief, ordinal, SceneBriefFaultKind.NegativeContainsNewline,
                    "has a line break inside the negative prompt it asks to be rendered against, where a line " +
                    "break means any of the characters the generate script's own reader breaks a line on. One " +
                    "scene would become two batch lines, so the picture count, the correlation and every figure " +
                    "taken from them would shift by one; a break at the very end is worse still, because the run " +
                    "would be refused outright and make nothing.");
            }
        }

        // The brief's own value wins, and the sitting's setting applies only when the brief left
        // it out; either source goes through the same range check. For example, 2 passes, while 0,
        // 2.01, NaN and infinity are all refused.
        double loraMultiplier = brief.LoraMultiplier ?? defaults.Settings.LoraMultiplier;
        if (!double.IsFinite(loraMultiplier) || loraMultiplier <= 0d || loraMultiplier > 2d)
        {
            return Refuse(brief, ordinal, SceneBriefFaultKind.LoraMultiplierOutOfRange,
                "asks for the likeness at " + Fmt(loraMultiplier) + ", and the strength has to be above 0 and no " +
                "more than 2.");
        }

        // A derived seed is range-checked the same way as a pinned one. Because the value is held
        // as a long, a pinned 2147483648 is kept intact and refused here rather than wrapped into
        // a negative int.
        long seed = brief.Seed ?? SceneSeeds.Derive(defaults.SittingId, brief.Index);
        if (seed is < 0 or > int.MaxValue)
        {
            return Refuse(brief, ordinal, SceneBriefFaultKind.SeedOutOfRange,
                "pins the seed " + Fmt(seed) + ", which is outside the range the generate script accepts (0 " +
                "to " + Fmt(int.MaxValue) + "). It would be refused inside the child after the models had " +
                "already loaded.");
        }

        // ResolveFrame reports through its return value: a non-null result ends resolution and is
        // passed back unchanged, and width and height are read only when it returned null.
        ResolvedBrief? frame = ResolveFrame(brief, ordinal, out int width, out int height);
        if (frame is not null)
        {
            return frame;
        }

        // The with-expression builds a new record, so the caller's request keeps its nulls;
        // setting NumImages to 1 restates what the first check already ensured.
        return new ResolvedBrief(
            brief with { Seed = seed, Width = width, Height = height, LoraMultiplier = loraMultiplier, NumImages = 1 },
            Fault: null);
    }

    /// <summary>
    /// The item whose name matches <paramref name="name"/>, ignoring case and surrounding
    /// space; <paramref name="fallback"/> when no name was given, and null when none matches.
    /// </summary>
    private static T? Lookup<T>(IReadOnlyList<T> all, string? name, T fallback, Func<T, string> nameOf) where T : class
    {
        // A blank or whitespace name selects the fallback without searching. The given name is
        // trimmed but the items' names are not, so " Oil " matches "oil" while an item named "
        // oil" does not match "oil".
        if (string.IsNullOrWhiteSpace(name))
        {
            return fallback;
        }

        foreach (T item in all)
        {
            if (string.Equals(nameOf(item), name.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>The names an unresolvable word is measured against, quoted and comma separated.</summary>
    private static string Names<T>(IReadOnlyList<T> all, Func<T, string> nameOf)
        => string.Join(", ", all.Select(item => "\"" + nameOf(item) + "\""));

    /// <summary>
    /// The invariant culture keeps fault text the same on every host, so a strength of 2.5 never
    /// reads as "2,5".
    /// </summary>
    private static string Fmt(int value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Fmt(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Fmt(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the reason as "Brief 7 (the 3rd scene in the plan) " followed by the tail, so every
    /// tail is written to continue that sentence; the Brief part of the result stays null.
    /// </summary>
    private static ResolvedBrief Refuse(SceneBrief brief, int ordinal, SceneBriefFaultKind kind, string tail)
        => new(null, new SceneBriefFault(brief.Index, ordinal, kind,
            "Brief " + Fmt(brief.Index) + " (the " + SittingOrdinals.Suffixed(ordinal) + " scene in the plan) " + tail));
}
