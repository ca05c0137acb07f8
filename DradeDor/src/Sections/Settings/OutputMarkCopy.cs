/*
 * Holds the fixed wording of the output-mark setting and builds the sentence that names the
 * declared country. CountryLine asks OutputMark.DeclaredCountry for an English name and falls back
 * to showing the code itself.
 */
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Settings;

/// <summary>Words for the Output mark section. One file, so the tests read exactly what the screen says.</summary>
public static class OutputMarkCopy
{
    public const string Title = "Mark my images as AI-generated";

    /// <summary>What the switch does.</summary>
    public const string Helper =
        "Adds a hidden watermark and a signed Content Credential "
        + "so others can check an image was made with AI.";

    public const string RequiredInEu = "Required for users in the EU.";

    public const string CountryTitle = "Your country";

    /// <summary>The line when no country is known.</summary>
    public const string NoCountry = "No country is confirmed yet.";

    /// <summary>What the declared country is used for.</summary>
    public const string CountryHelper =
        "Calletec follows the law where you live. In the EU and EEA, "
        + "every image you save says it was made by AI. "
        + "Calletec Cloud also uses it to choose where your files are kept.";

    /// <summary>
    /// The country as it reads in a sentence – its English name where the
    /// two-letter code is known, the code where it is not.
    /// </summary>
    public static string CountryLine(string code)
    {
        // A null or empty code gives the no-country line instead of a sentence with an empty name.
        if (string.IsNullOrEmpty(code))
        {
            return NoCountry;
        }
        var name = Calletec.Core.Rendering.OutputMark.DeclaredCountry.EnglishNameOf(code);
        // When the lookup finds no name, the raw code is shown as given, for example Your country
        // is ZZ.
        return name is null ? $"Your country is {code}." : $"Your country is {name}.";
    }
}
