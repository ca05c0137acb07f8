/*
 * Works out how long a silent trainer may run before it is stopped, and builds and recognizes the
 * terminal message that reports such a stop. Threshold returns the startup allowance until a
 * positive slowest step is known, then five times that step, never below the floor. StalledMessage
 * wraps DescribeSilence output in fixed prefix and suffix text. IsStalledMessage reverses this by
 * checking both ends and passing the middle to IsSilenceDescription. DescribeSilence and
 * IsSilenceDescription must change together, or produced messages stop being recognized.
 */
using System.Globalization;

namespace Calletec.Core.Training;

/// <summary>
/// How long a launched trainer may stay completely silent before the monitor
/// stops it. The threshold is derived from the slowest step seen so far
/// rather than chosen once and hard-coded.
/// </summary>
public static class TrainingStallPolicy
{
    /// <summary>
    /// How many times the slowest observed step the trainer may stay silent.
    /// </summary>
    public const int SlowestStepMultiple = 5;

    /// <summary>
    /// The allowance before any step has been measured.
    /// </summary>
    public static readonly TimeSpan StartupAllowance = TimeSpan.FromMinutes(45);

    /// <summary>
    /// The floor no slowest-step estimate drops under.
    /// </summary>
    public static readonly TimeSpan MinimumThreshold = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long a launched trainer may stay silent before
    /// <see cref="StalledMessage"/> would stop it: five times the slowest step
    /// recorded so far, never below the floor. Before any step is recorded
    /// the allowance stands.
    /// </summary>
    /// <param name="slowestStepSeconds">The longest step duration observed so
    /// far, in seconds, or <see langword="null"/> before any is observed.</param>
    /// <param name="startupAllowance">The threshold to use before any step is
    /// observed, or <see langword="null"/> to take the policy default.</param>
    /// <param name="minimumThreshold">The threshold floor, or
    /// <see langword="null"/> to take the policy default.</param>
    public static TimeSpan Threshold(
        double? slowestStepSeconds,
        TimeSpan? startupAllowance = null,
        TimeSpan? minimumThreshold = null)
    {
        // A null override falls back to the policy default.
        var allowance = startupAllowance ?? StartupAllowance;
        var floor = minimumThreshold ?? MinimumThreshold;
        // Null, zero and negative values return the allowance, and so does NaN, because !(NaN > 0)
        // is true. With no step seen, the default is 45 minutes. The floor is not applied to this
        // path, so an override allowance below the floor is returned unchanged.
        if (slowestStepSeconds is not { } seconds || !(seconds > 0))
            return allowance;
        // A slowest step of 90 s gives 450 s, or 7.5 minutes. A value large enough to exceed
        // TimeSpan's range makes FromSeconds throw.
        var scaled = TimeSpan.FromSeconds(seconds * SlowestStepMultiple);
        // A 30 s slowest step scales to 150 s, which is under the 5-minute default floor, so the
        // result is 5 minutes.
        return scaled < floor ? floor : scaled;
    }

    /// <summary>
    /// The terminal outcome the silence detector reports: a prefix and a
    /// suffix around one rendered duration.
    /// </summary>
    /// <param name="silentFor">The observed silence the wall-clock detector
    /// reports — its measured value, not the threshold it crossed.</param>
    public static string StalledMessage(TimeSpan silentFor)
        => StalledPrefix + DescribeSilence(silentFor) + StalledSuffix;

    /// <summary>
    /// Whether a terminal message is one the silence detector wrote.
    /// </summary>
    public static bool IsStalledMessage(string? message)
        => IsComposedBetween(message, StalledPrefix, StalledSuffix);

    /// <summary>
    /// Whether a terminal message is the prefix and the suffix around one
    /// recognized silence description, with the prefix and the suffix as two
    /// disjoint ends of the message.
    /// </summary>
    /// <param name="message">The candidate outcome, or <see langword="null"/>.</param>
    /// <param name="prefix">The opening of the envelope.</param>
    /// <param name="suffix">The closing of the envelope.</param>
    public static bool IsComposedBetween(string? message, string prefix, string suffix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        ArgumentNullException.ThrowIfNull(suffix);
        // The strict length test requires a non-empty middle and keeps the prefix and suffix from
        // overlapping: a message equal to prefix plus suffix is rejected.
        if (message is null || message.Length <= prefix.Length + suffix.Length)
            return false;
        if (!message.StartsWith(prefix, StringComparison.Ordinal)
            || !message.EndsWith(suffix, StringComparison.Ordinal))
            return false;
        // Only the text strictly between the two ends is checked, and it must be something
        // DescribeSilence could have written.
        return IsSilenceDescription(
            message[prefix.Length..(message.Length - suffix.Length)]);
    }

    /// <summary>
    /// The silence as a person reads it, rounded to whole minutes and written
    /// with invariant digits; anything that rounds to one minute or less reads
    /// as "a minute".
    /// </summary>
    public static string DescribeSilence(TimeSpan span)
    {
        // Math.Round rounds midpoints to even: 2.5 minutes becomes 2 and 3.5 becomes 4. A span of
        // 89 s rounds to 1 and reads "a minute", while 90 s rounds to 2 and reads "2 minutes".
        // Zero and negative spans also read "a minute".
        var minutes = (int)Math.Round(span.TotalMinutes);
        return minutes > 1 ? minutes.ToString(CultureInfo.InvariantCulture) + " minutes" : "a minute";
    }

    /// <summary>
    /// Whether text is a description <see cref="DescribeSilence"/> can
    /// produce: "a minute", or a canonical decimal count of at least two
    /// followed by " minutes". Zero-led counts, signs and separators are
    /// rejected.
    /// </summary>
    public static bool IsSilenceDescription(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text == "a minute")
            return true;
        if (!text.EndsWith(" minutes", StringComparison.Ordinal))
            return false;
        var count = text.AsSpan(0, text.Length - " minutes".Length);
        // Nine digits at most keeps every accepted count within int range. A leading '0' rejects
        // "02", and a lone "1" is rejected because DescribeSilence writes "a minute" for one.
        if (count.Length > 9
            || count.Length == 0
            || count[0] == '0'
            || (count[0] == '1' && count.Length == 1))
            return false;
        // Only ASCII 0–9 are allowed, which shuts out signs, spaces, group separators and
        // non-ASCII digits before parsing.
        foreach (var digit in count)
        {
            if (!char.IsAsciiDigit(digit))
                return false;
        }
        // With NumberStyles.None, the parse accepts nothing but digits. The check for at least two
        // repeats the rule DescribeSilence uses for the plural form.
        return int.TryParse(count, NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
            && minutes >= 2;
    }

    /// <summary>
    /// StalledMessage and IsStalledMessage both read these two constants, so editing either one
    /// changes what is written and what is recognized at the same time.
    /// </summary>
    private const string StalledPrefix = "Training stopped responding: nothing happened for ";

    /// <summary>
    /// The suffix opens with ". ", which ends the sentence containing the duration.
    /// </summary>
    private const string StalledSuffix =
        ". Every hour already completed is saved, and nothing left this machine. Starting again rebuilds anything that was left half written.";
}
