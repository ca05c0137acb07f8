/*
 * Passes prompt building straight through to RenderPrompt.Compose and, in the other direction,
 * recovers the scene clause from an assembled prompt for SceneImage.SceneLine. Extraction chooses
 * its reading by how the prompt opens. Prompts without the "a photo of " lead-in are read at their
 * first comma-space, while those with it are read by the anchored form or the inline subject form.
 * Every comparison is ordinal, so the subject only matches with exactly the given letter case.
 */
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Scenes;

/// <summary>Builds the first-scene prompt and reads the scene back out of it.
///
/// <para>The scene is the part after the subject, and everything here says
/// so in those terms. <see cref="TryExtractScene"/> looks for the subject you
/// name, and falls back to <see cref="DefaultDescriptor"/> only when none is
/// named.</para></summary>
public static class ScenePrompt
{
    /// <summary>The subject when you name none.</summary>
    public const string DefaultDescriptor = "person";

    /// <summary>The lead-in the original seed had, and the one legacy image
    /// files still carry.</summary>
    private const string OldHead = "a photo of ";

    /// <summary>The first-scene prompt, composed by <see cref="RenderPrompt"/>:
    /// <paramref name="descriptor"/> when someone names one, the installed
    /// default when nobody does.</summary>
    public static string Compose(string? trigger, string? descriptor = null, string? scene = null) =>
        RenderPrompt.Compose(trigger, descriptor, scene);

    /// <summary>Reads the scene back off an assembled prompt.
    /// <c>true</c> with <paramref name="scene"/> filled when the prompt's own
    /// subject can be located and something sits after it; <c>true</c> with
    /// an empty scene when the subject is found but the prompt ends there;
    /// <c>false</c> (scene empty) when this prompt does not have the assembled
    /// shape (hand edited, or never had the shape): the right answer is then
    /// "there is no scene to spell" and the caller says so, not a fabrication.
    /// <para>Anchored, not <c>LastIndexOf</c> of the subject: a subject word
    /// that also occurs in a LATER scene clause ("…in their weather
    /// moment, a person in a train carriage, …") would otherwise read back as
    /// a tail shorter than the clause it was cut from.</para></summary>
    public static bool TryExtractScene(string? prompt, string subject, out string scene)
    {
        scene = string.Empty;
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return false;
        }

        // A blank subject falls back to DefaultDescriptor; any other subject is trimmed and then
        // matched as given.
        string d = string.IsNullOrWhiteSpace(subject) ? DefaultDescriptor : subject.Trim();
        // Example for this branch: "tok person, on a beach" with subject "person" has "tok person"
        // before its first comma-space. That part ends with " person", so the scene is "on a
        // beach".
        if (!prompt.StartsWith(OldHead, StringComparison.Ordinal))
        {
            // Without the old lead-in, the subject closes the part before the
            // first comma-space and the scene follows it.
            return TryExtractSceneAfterHead(prompt, d, out scene);
        }

        // IndexOf takes the first occurrence of this anchor, so a later clause that repeats the
        // subject cannot move the cut.
        string anchor = ", a " + d + " in their ";
        int i = prompt.IndexOf(anchor, StringComparison.Ordinal);
        if (i >= 0)
        {
            // Example: "a photo of tok, a person in their kitchen, golden light" leaves "kitchen,
            // golden light" after the anchor, and the scene becomes "golden light".
            return TryExtractSceneAfterAnchor(
                prompt.AsSpan(i + anchor.Length), out scene);
        }

        // The older shape: the descriptor can follow the trigger as
        // " [subject]," rather than ", a [subject] in". Anchored on the same
        // subject this reader asks for; never on another noun the prose can grow.
        string inline = " " + d + ", ";
        i = prompt.IndexOf(inline, StringComparison.Ordinal);
        if (i >= 0 &&
            !prompt.AsSpan(i + inline.Length).StartsWith(
                ("a " + d + " in their ").AsSpan(), StringComparison.Ordinal))
        {
            // The whole text after " person, " is the scene. "a photo of tok person, studio, at
            // dusk" yields "studio, at dusk", and "a photo of tok person, at dusk" yields "at
            // dusk".
            scene = prompt[(i + inline.Length)..].Trim();
            return true;
        }

        return false;
    }

    /// <summary>Once the anchor is found: an absent tail means no scene yet;
    /// otherwise everything after its own comma-space.</summary>
    private static bool TryExtractSceneAfterAnchor(
        ReadOnlySpan<char> afterAnchor, out string scene)
    {
        scene = string.Empty;
        // "the descriptor, the scene" exactly; the first comma-space is the
        // descriptor's own.
        int split = afterAnchor.IndexOf(", ".AsSpan());
        // When no comma-space follows, the subject was found but no scene comes after it, so the
        // result is true with an empty scene rather than a failure.
        if (split < 0)
        {
            return true;
        }

        scene = afterAnchor[(split + ", ".Length)..].Trim().ToString();
        return true;
    }

    /// <summary>The shape "[...] [descriptor], scene": <c>true</c> when the
    /// part before the first comma-space ends with the descriptor, with the
    /// scene being everything after it; <c>false</c> when the subject cannot
    /// be found in this shape.</summary>
    private static bool TryExtractSceneAfterHead(
        string prompt, string descriptor, out string scene)
    {
        scene = string.Empty;
        // Only while the descriptor is literal right before the first
        // comma-space (or at the end of a prompt without one).
        int firstComma = prompt.IndexOf(", ", StringComparison.Ordinal);
        // With no comma-space, the whole prompt is tested, so "tok person" alone returns true with
        // an empty scene. The leading space means a bare "person" with nothing before it does not
        // match.
        if ((firstComma < 0 ? prompt.AsSpan() : prompt.AsSpan(0, firstComma))
            .EndsWith((" " + descriptor).AsSpan(), StringComparison.Ordinal))
        {
            if (firstComma >= 0)
            {
                scene = prompt[(firstComma + 2)..].Trim();
            }

            return true;
        }

        return false;
    }
}
