/*
 * Reads the app's motion timings and curve names from a resource host into one immutable record,
 * so callers take them from the theme instead of restating numbers. ReadFrom looks up each key
 * once, in constructor order, and fails on the first key that is absent or unusable. Several
 * fields share a resource key: the wizard step, reflow, row-open and dialog timings all read the
 * same duration, and both curve fields read the same curve. Changing that one resource moves all
 * of them together.
 */
using Avalonia.Controls;
using System.Globalization;

namespace DradeDor.Motion;

public sealed record AppMotionTokens(
    string CurveToken,
    double MicroMs,
    double PanelMs,
    double WizardStepMs,
    double CeremonyHorizonMs,
    double ReducedMaxMs,
    string ReflowCurveToken,
    double ReflowMs,
    double TooltipMs,
    double RowOpenMs,
    double DialogMs,
    double ArrivalMs)
{
    // The `<Duration x:Key>` is the single timing carrier the SHOW gates read
    // when the authored form is not what is being tested: the two headline
    // timings (`Micro`, `Panel`) and their reduced-mode bound. Read them here
    // rather than restating `150`/`200`/`0` in any caller.
    public const string CurveKey = "Curve.Decelerate.Min";
    public const string MicroKey = "Duration.Faster";
    public const string PanelKey = "Duration.Normal";
    public const string WizardStepKey = "Duration.Gentle";
    public const string CeremonyHorizonKey = "Duration.UltraSlow";
    public const string ReducedMaxKey = "Motion.ReducedMaxMs";

    // The reflow rules play at the gesture timing class, bounded by the same
    // reduced-mode key every SHOW gate reads.
    public const string ReflowCurveKey = "Curve.Decelerate.Min";
    public const string ReflowKey = "Duration.Gentle";

    // The affordance key and the quick-option disclosure play at the gesture
    // timing class, bounded by the same reduced-mode key every SHOW reads.
    public const string TooltipKey = "Duration.Fast";
    public const string RowOpenKey = "Duration.Gentle";

    // Scrim and card together at the gesture timing class, bounded by the
    // same reduced-mode key every SHOW reads.
    public const string DialogKey = "Duration.Gentle";

    // A single item arriving (toast, completion row).
    public const string ArrivalKey = "Duration.Slow";

    /// <summary>
    /// Every token is resolved when this is called. The record stays fixed afterwards, so a later
    /// change to the resources needs a fresh ReadFrom.
    /// </summary>
    public static AppMotionTokens ReadFrom(IResourceHost resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        return new AppMotionTokens(
            ReadString(resources, CurveKey),
            ReadDouble(resources, MicroKey),
            ReadDouble(resources, PanelKey),
            ReadDouble(resources, WizardStepKey),
            ReadDouble(resources, CeremonyHorizonKey),
            ReadDouble(resources, ReducedMaxKey),
            ReadString(resources, ReflowCurveKey),
            ReadDouble(resources, ReflowKey),
            ReadDouble(resources, TooltipKey),
            ReadDouble(resources, RowOpenKey),
            ReadDouble(resources, DialogKey),
            ReadDouble(resources, ArrivalKey));
    }

    private static string ReadString(IResourceHost resources, string key)
    {
        // Only an actual string passes. Any other resource type under a curve key throws, rather
        // than being turned into text.
        if (resources.TryGetResource(key, null, out var value) && value is string text)
        {
            return text;
        }
        throw new InvalidOperationException($"Motion token '{key}' is missing or not a string.");
    }

    private static double ReadDouble(IResourceHost resources, string key)
    {
        if (resources.TryGetResource(key, null, out var value) && value != null)
        {
            // The invariant culture keeps a textual number such as "150" parsing the same way
            // under any user locale.
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        throw new InvalidOperationException($"Motion token '{key}' is missing or not a number.");
    }
}
