/*
 * The hello that is true to the owner's clock: good morning before noon, good afternoon until six
 * in the evening, good evening after. Read once when a screen is composed, so the words do not
 * change under the person reading them.
 */
namespace DradeDor.Voice;

/// <summary>The greeting for the local hour.</summary>
public static class ClockTrueGreeting
{
    public const string Morning = "Good morning";
    public const string Afternoon = "Good afternoon";
    public const string Evening = "Good evening";

    /// <summary>The greeting for the local time <paramref name="clock"/> reads now.</summary>
    public static string For(TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        return For(clock.GetLocalNow().Hour);
    }

    /// <summary>The greeting for a local hour, 0 to 23; the small hours are still the evening.</summary>
    internal static string For(int hour) => hour switch
    {
        >= 5 and < 12 => Morning,
        >= 12 and < 18 => Afternoon,
        _ => Evening,
    };
}
