/*
 * Defines one adjustable recipe setting and the one check every value for it must pass. The
 * factories store the default as invariant-culture text, along with either bounds or a list of
 * allowed names. Problem parses a candidate string according to the setting's kind, range-checks
 * numbers through InRange, and returns a readable reason, or null when the value is acceptable.
 */
using System.Globalization;

namespace Calletec.Core.ModelChoice;

/// <summary>
/// A user-facing setting a family can learn and a human can restate.
///
/// Settings have to be describable in words before a machine will guess them, so there are
/// as few of them as there can be: whole numbers like a sharpening radius, real numbers
/// like a sharpening amount, and named alternatives like a denoising strength or a target
/// scale. Each carries its own valid range so a guess is rejected like any other malformed
/// answer instead of reaching the model as a crash.
/// </summary>
public sealed record RecipeSetting(
    string Name,
    RecipeSettingKind Kind,
    string Default,
    double? Min = null,
    double? Max = null,
    IReadOnlyList<string>? Choices = null)
{
    public static RecipeSetting Whole(string name, int defaultValue, int min, int max) =>
        new(name, RecipeSettingKind.Whole, defaultValue.ToString(CultureInfo.InvariantCulture), Min: min, Max: max);

    /// <summary>
    /// The "R" format writes a default that parses back to the same double, so a later read of the
    /// default gives exactly the value given here.
    /// </summary>
    public static RecipeSetting Number(string name, double defaultValue, double min, double max) =>
        new(name, RecipeSettingKind.Number, defaultValue.ToString("R", CultureInfo.InvariantCulture), Min: min, Max: max);

    public static RecipeSetting Choice(string name, string defaultValue, params string[] choices) =>
        new(name, RecipeSettingKind.Choice, defaultValue, Choices: choices);

    /// <summary>
    /// Why <paramref name="value"/> is not an acceptable value for this setting, or
    /// <c>null</c> when it is. Every conversion in the application funnels through here
    /// so that a malformed value from a sidecar, a guess, or a person fails first.
    /// </summary>
    public string? Problem(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        switch (Kind)
        {
            case RecipeSettingKind.Whole:
                // Only a leading sign is allowed. "+3" and "-2" parse, while " 3", "3.0", "1,000"
                // and anything outside the int range, such as "3000000000", fail here with the
                // whole-number message.
                if (!int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole))
                    return $"setting '{Name}' must be a whole number, not '{value}'";
                return InRange(whole);

            case RecipeSettingKind.Number:
                // NumberStyles.Float accepts surrounding spaces, a sign, a decimal point and an
                // exponent such as "2.5e-1". The finiteness check rejects text that parses to NaN
                // or an infinity, including an overflowing "1e400".
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                    || !double.IsFinite(number))
                    return $"setting '{Name}' must be a number, not '{value}'";
                return InRange(number);

            case RecipeSettingKind.Choice:
                // Matching is ordinal and case-sensitive, so "High" does not satisfy a choice of
                // "high". A setting with no choice list rejects every value.
                if (Choices is null || !Choices.Contains(value, StringComparer.Ordinal))
                    return $"setting '{Name}' must be one of {string.Join(", ", Choices ?? []) }, not '{value}'";
                return null;

            default:
                return $"setting '{Name}' has an unknown kind";
        }
    }

    private string? InRange(double value)
    {
        // && binds tighter than ||, so each bound is tested only when it is set, and both bounds
        // are inclusive. With a range of 1 to 10, "10" passes and "12" returns "setting 'radius'
        // must be between 1 and 10, not 12".
        if (Min is { } min && value < min || Max is { } max && value > max)
            return $"setting '{Name}' must be between {Min?.ToString(CultureInfo.InvariantCulture)} "
                 + $"and {Max?.ToString(CultureInfo.InvariantCulture)}, not {value.ToString(CultureInfo.InvariantCulture)}";
        return null;
    }
}
