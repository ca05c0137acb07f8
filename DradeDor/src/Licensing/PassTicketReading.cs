/*
 * Turns a licence verification and a supplied instant into a PassTicket, with no clock or shared
 * state of its own. Standing sorts the verification into one standing by checking, in a fixed
 * order, whether it exists, whether its signature and payload hold, whether it is bound to this
 * machine, and then its status. Read branches on that standing and returns early for each case.
 * Only the active and spent cases measure days left and bar position from nowUtc. The date helpers
 * format in UTC with the invariant culture, so text does not vary with the machine's locale or
 * time zone.
 */
using Calletec.Core.Licensing;
using System.Globalization;
using System.Text;

namespace DradeDor.Licensing;

/// <summary>
/// Turns a verified licence into the words the Pass page shows.
/// </summary>
/// <remarks>
/// <para>
/// This is a pure function of the verification and a "now", so it is tested without a window or
/// a clock.
/// </para>
/// <para>
/// Standing wins over how much time is left: an ended pass says "Ended", it does not say
/// "0 days left".
/// </para>
/// </remarks>
public static class PassTicketReading
{
    /// <summary>
    /// Reads the standing a licence verification means.
    /// </summary>
    /// <param name="verification">The licence verification to read; may be <see langword="null"/>.</param>
    /// <returns>The standing the user's pass is in.</returns>
    public static PassStanding Standing(LicenceVerification? verification)
    {
        // The order of these checks matters: null comes first so later members can be read, and
        // the signature is checked before binding so an unverified licence never reads as tied to
        // another computer.
        if (verification is null)
        {
            return PassStanding.None;
        }

        // A missing payload counts the same as a failed signature. Read later dereferences Payload
        // with the null-forgiving operator and relies on this.
        if (!verification.SignatureVerified || verification.Payload is null)
        {
            return PassStanding.NotVerified;
        }

        if (!verification.BoundToThisMachine)
        {
            return PassStanding.AnotherComputer;
        }

        // GracePeriod maps to Grace, and only Expired (past the grace) maps to Ended. Any status value not listed
        // reads as NotVerified rather than throwing.
        return verification.Status switch
        {
            LicenceStatus.Valid => PassStanding.Active,
            LicenceStatus.GracePeriod => PassStanding.Grace,
            LicenceStatus.Expired => PassStanding.Ended,
            LicenceStatus.NotYetValid => PassStanding.NotStarted,
            _ => PassStanding.NotVerified,
        };
    }

    /// <summary>
    /// True when the user has no pass that is running or about to start.
    /// </summary>
    /// <param name="standing">The standing to test.</param>
    /// <returns><see langword="true"/> unless the pass is active or not yet started.</returns>
    public static bool WaitsForAPass(PassStanding standing)
    {
        // Returns true for None, NotVerified, AnotherComputer, Grace and Ended.
        return standing is not (PassStanding.NotStarted or PassStanding.Active);
    }

    /// <summary>
    /// Reads a verified licence into the ticket the Pass page shows.
    /// </summary>
    /// <param name="verification">
    /// The licence verification to read; null means no pass, and one whose signature did not
    /// check out reads as not verified.
    /// </param>
    /// <param name="nowUtc">
    /// The instant days left and the validity bar are measured from.
    /// </param>
    /// <returns>The pass as the Pass page shows it, with the explanation a press opens.</returns>
    public static PassTicket Read(LicenceVerification? verification, DateTimeOffset nowUtc)
    {
        var standing = Standing(verification);

        // Empty tickets carry only a name and a tip: no status word, binding words, figure or bar.
        if (standing == PassStanding.None)
        {
            return Empty(
                standing,
                "No pass yet",
                new PassTip(
                    "No pass on this computer",
                    new[] { "Some features need a pass. Training and single renders do not." },
                    Array.Empty<string>(),
                    "A pass is tied to the computer its key is activated on."));
        }

        if (standing == PassStanding.NotVerified)
        {
            return Empty(
                standing,
                "Pass not verified",
                new PassTip(
                    "Pass not verified",
                    new[] { "This licence could not be verified.", "Some features need a pass. Training and single renders do not." },
                    Array.Empty<string>(),
                    "A pass is tied to the computer its key is activated on."));
        }

        // Both null-forgiving operators hold, because a null verification or payload already
        // returned through the None or NotVerified branch above.
        var payload = verification!.Payload!;
        var name = payload.Term.DisplayName;

        if (standing == PassStanding.AnotherComputer)
        {
            return new PassTicket(
                standing,
                PassTicketKind.Spent,
                name,
                "Another computer",
                false,
                "Tied to another computer",
                string.Empty,
                string.Empty,
                false,
                0,
                false,
                string.Empty,
                string.Empty,
                new PassTip(
                    name,
                    new[] { "This pass belongs to a different computer.", "Some features need a pass. Training and single renders do not." },
                    Array.Empty<string>(),
                    "A pass is tied to the computer its key is activated on."));
        }

        // A pass still to start is Live in kind but its status is not shown as good. It has no
        // bar, and its figure is built from the issue date, which is treated as the start.
        if (standing == PassStanding.NotStarted)
        {
            return new PassTicket(
                standing,
                PassTicketKind.Live,
                name,
                "Not started",
                false,
                "Tied to this computer",
                Format(PassFormats.Starts, DayAndMonth(payload.IssuedAtUtc)),
                string.Empty,
                false,
                0,
                false,
                string.Empty,
                string.Empty,
                PassTip.Of(name, Format(PassFormats.TipStarts, WholeDate(payload.IssuedAtUtc)), "Tied to this computer: the licence service keeps a record of it."));
        }

        // A real end needs both a date below year 9000 and an expiry later than issue. For
        // example, an expiry in year 9999 gives false, and so does an expiry equal to the issue
        // instant.
        var hasExpiry = HasNoExpiry(payload) == false && payload.ExpiresAtUtc > payload.IssuedAtUtc;

        // Filled only on the spent path below; the live branches build their tips with PassTip.Of
        // instead.
        var tip = new List<string>();

        if (standing == PassStanding.Active)
        {
            // An active pass with no real end gets no bar and no dates, so Elapsed never sees a
            // far-future or zero-length term here.
            if (!hasExpiry)
            {
                return new PassTicket(
                    standing,
                    PassTicketKind.Live,
                    name,
                    "Active",
                    true,
                    "Tied to this computer",
                    "No expiry",
                    string.Empty,
                    false,
                    0,
                    false,
                    string.Empty,
                    string.Empty,
                    PassTip.Of(name, "No expiry.", "Tied to this computer: the licence service keeps a record of it."));
            }

            // Example: an expiry 9 days and 18 hours away is 9.75 total days, which truncates to
            // 9, so the figure reads "9 days left" and the tip says "9 days".
            var days = RemainingWholeDays(payload.ExpiresAtUtc, nowUtc);

            return new PassTicket(
                standing,
                PassTicketKind.Live,
                name,
                "Active",
                true,
                "Tied to this computer",
                DaysLeft(days),
                Format(PassFormats.Ends, DayAndMonth(payload.ExpiresAtUtc)),
                true,
                Elapsed(payload, nowUtc),
                true,
                ShortDate(payload.IssuedAtUtc),
                ShortDate(payload.ExpiresAtUtc),
                PassTip.Of(name, Format(PassFormats.TipEnds, WholeDate(payload.ExpiresAtUtc), DaysAway(days)), "Tied to this computer: the licence service keeps a record of it."));
        }

        // Only Grace and Ended reach this point. hasEnd decides whether the bar and its two date
        // captions appear. ElapsedPercent is fixed at 100, so RemainingPercent and HasReading stay
        // at zero.
        var hasEnd = hasExpiry;
        tip.Add(Format(PassFormats.TipEnded, WholeDate(payload.ExpiresAtUtc)));

        // A pass in grace names the day its grace runs out: the expiry plus LicenceGrace.Default.
        if (standing == PassStanding.Grace)
        {
            tip.Add(Format(PassFormats.TipGrace, WholeDate(payload.ExpiresAtUtc + LicenceGrace.Default)));
        }
        else
        {
            tip.Add("Some features need a pass. Training and single renders do not.");
        }

        return new PassTicket(
            standing,
            PassTicketKind.Spent,
            name,
            "Ended",
            false,
            "Tied to this computer",
            string.Empty,
            Format(PassFormats.Ended, DayAndMonth(payload.ExpiresAtUtc)),
            hasEnd,
            100,
            false,
            hasEnd ? ShortDate(payload.IssuedAtUtc) : string.Empty,
            hasEnd ? ShortDate(payload.ExpiresAtUtc) : string.Empty,
            new PassTip(name, tip, Array.Empty<string>(), "Buy a pass, or enter the key of one you have bought."));
    }

    /// <summary>
    /// Reads a count of whole days left as the ticket's headline - "10 days left", "1 day left",
    /// "Under a day left".
    /// </summary>
    public static string DaysLeft(int days)
    {
        // Zero and negative counts both read "Under a day left". RemainingWholeDays never returns
        // a negative number, so 0 covers any expiry less than a day away or already past.
        return days switch
        {
            > 1 => Format(PassFormats.DaysLeft, days.ToString(CultureInfo.InvariantCulture)),
            1 => "1 day left",
            _ => "Under a day left",
        };
    }

    /// <summary>Reads a licence's expiry as an interval - "10 days", "under a day" - for the tip.</summary>
    private static string DaysAway(int days)
    {
        // Same thresholds as DaysLeft, but in lower case, because the result sits inside a tip
        // sentence.
        return days switch
        {
            > 1 => Format(PassFormats.TipDaysAway, days.ToString(CultureInfo.InvariantCulture)),
            1 => "1 day",
            _ => "under a day",
        };
    }

    /// <summary>
    /// Shared by the None and NotVerified readings. Every field except standing, name and tip is
    /// blank, zero or false.
    /// </summary>
    private static PassTicket Empty(PassStanding standing, string name, PassTip tip)
    {
        return new PassTicket(
            standing,
            PassTicketKind.Empty,
            name,
            string.Empty,
            false,
            string.Empty,
            string.Empty,
            string.Empty,
            false,
            0,
            false,
            string.Empty,
            string.Empty,
            tip);
    }

    /// <summary>
    /// Whether the payload means "no expiry" - either its date is in the year 9000 or later, or
    /// its term is named as the one with no expiry. Keyed off the data, not the clock.
    /// </summary>
    private static bool HasNoExpiry(LicencePayload payload)
    {
        // The year is taken from the UTC date. A term whose display name matches
        // PassTermNaming.Describe(null) exactly, compared ordinally, also counts as having no
        // expiry.
        var farFuture = payload.ExpiresAtUtc.UtcDateTime.Year >= 9000;
        var noExpiry = string.Equals(
            payload.Term.DisplayName,
            PassTermNaming.Describe(null),
            StringComparison.Ordinal);

        return farFuture || noExpiry;
    }

    /// <summary>How much of the pass's term has gone by, as a percentage from 0 to 100.</summary>
    private static double Elapsed(LicencePayload payload, DateTimeOffset nowUtc)
    {
        // Example: over a 30-day term with 6 days gone, 6 / 30 * 100 = 20. A now before issue
        // gives a negative value that clamps to 0, and a now past expiry clamps to 100.
        var total = (payload.ExpiresAtUtc - payload.IssuedAtUtc).TotalSeconds;
        var passed = (nowUtc - payload.IssuedAtUtc).TotalSeconds;

        // A zero-length term is already spent: its instant has passed.
        return total <= 0
            ? 100
            : Math.Clamp(passed / total * 100, 0, 100);
    }

    /// <summary>The whole days left before the expiry, rounded down, never negative.</summary>
    private static int RemainingWholeDays(DateTimeOffset expiresAtUtc, DateTimeOffset nowUtc)
    {
        // The cast to int truncates, and since remaining is positive at that point it rounds down.
        // An exact 24 hours left reads as 1 day.
        var remaining = expiresAtUtc - nowUtc;
        return remaining <= TimeSpan.Zero ? 0 : (int)remaining.TotalDays;
    }

    /// <summary>Reads an instant as the day and month - "20 June".</summary>
    private static string DayAndMonth(DateTimeOffset instant)
    {
        // UtcDateTime makes this the UTC calendar day, so close to midnight it can differ from the
        // user's local date.
        return instant.UtcDateTime.ToString("d MMMM", CultureInfo.InvariantCulture);
    }

    /// <summary>Reads an instant as the whole date - "24 May 2026" - which is how the ticket tip dates a pass.</summary>
    private static string WholeDate(DateTimeOffset instant)
    {
        return instant.UtcDateTime.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>Reads an instant as the short date - "24 May" - for the bar's two captions.</summary>
    private static string ShortDate(DateTimeOffset instant)
    {
        return instant.UtcDateTime.ToString("d MMM", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Takes a pre-parsed CompositeFormat and formats it with the invariant culture, like the date
    /// helpers above, so numbers and words come out the same on every machine.
    /// </summary>
    private static string Format(CompositeFormat format, string value)
    {
        return string.Format(CultureInfo.InvariantCulture, format, value);
    }

    private static string Format(CompositeFormat format, string first, string second)
    {
        return string.Format(CultureInfo.InvariantCulture, format, first, second);
    }

}
