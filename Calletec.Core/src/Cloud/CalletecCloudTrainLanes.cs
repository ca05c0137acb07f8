/*
 * Maps training lanes to and from the plane's wire words and says which tiers offer a fast lane;
 * jobs on either lane share the train-pipeline kind.
 */
using System.Text.Json;

namespace Calletec.Core.Cloud;

/// <summary>
/// The one truth about a training job's lanes: their wire names and how a fast pass is priced.
/// </summary>
public static class CalletecCloudTrainLanes
{
    /// <summary>
    /// Thirteen minutes, which is 780,000 in the milliseconds
    /// CalletecCloudFastLaneRead.BindWindowMs uses.
    /// </summary>
    public static readonly TimeSpan BindWindow = TimeSpan.FromMinutes(13);

    /// <summary>The plane's own word for the standard lane.</summary>
    public const string StandardWireName = "standard";

    public const string FastWireName = "fast";

    /// <summary>The <c>jobKind</c> string a training job is sent with, whatever its lane.</summary>
    public const string TrainKind = "train-pipeline";

    /// <summary>The multiplier a person is asked about for a fast pass.</summary>
    public const int PriceMultiplier = 2;

    /// <summary>
    /// An enum value outside Standard and Fast, such as a cast integer, throws instead of yielding
    /// a word.
    /// </summary>
    public static string WireName(CalletecCloudTrainLane lane) => lane switch
    {
        CalletecCloudTrainLane.Standard => StandardWireName,
        CalletecCloudTrainLane.Fast => FastWireName,
        _ => throw new ArgumentOutOfRangeException(nameof(lane), lane, "Not a Calletec Cloud training lane."),
    };

    /// <summary>
    /// Reads the plane's word. Ordinal and case-insensitive; a missing word is the standard lane,
    /// and an unknown one is no lane at all.
    /// </summary>
    public static CalletecCloudTrainLane? Parse(string? raw)
    {
        // A blank word reads as standard; " FAST " trims and matches Fast, while "turbo" returns
        // null.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return CalletecCloudTrainLane.Standard;
        }

        string trimmed = raw.Trim();
        if (trimmed.Equals(StandardWireName, StringComparison.OrdinalIgnoreCase))
        {
            return CalletecCloudTrainLane.Standard;
        }

        return trimmed.Equals(FastWireName, StringComparison.OrdinalIgnoreCase)
            ? CalletecCloudTrainLane.Fast
            : null;
    }

    /// <summary>
    /// Any non-blank tier but premium, in any case, offers fast; an id not in CalletecCloudTierIds,
    /// such as "gold", also returns true.
    /// </summary>
    public static bool OffersFast(string? tierId) =>
        !string.IsNullOrWhiteSpace(tierId) &&
        !tierId.Equals(CalletecCloudTierIds.Premium, StringComparison.OrdinalIgnoreCase);
}
