/*
 * Words for the Calletec Cloud training lanes: a lane's quoted cost in credits, and the line that
 * says which lane a started training was bound to, read from the plane's job snapshot.
 */
using System.Globalization;
using Calletec.Core.Cloud;

namespace DradeDor.Sections.NewLikeness;

/// <summary>Words for the Standard and Fast training lanes.</summary>
internal static class CalletecCloudTrainLaneCopy
{
    /// <summary>"12 credits", "1 credit".</summary>
    public static string CreditCost(decimal credits) =>
        string.Create(CultureInfo.InvariantCulture, $"{credits:0.##} {(credits == 1m ? "credit" : "credits")}");

    /// <summary>
    /// What the plane says of the lane a started training runs on: still waiting for a machine,
    /// bound to the fast lane, or run on the standard lane (with the premium given back when the
    /// fast lane missed its window).
    /// </summary>
    public static string BindLine(CalletecCloudFastLaneRead? fastLane, string? lane)
    {
        if (fastLane?.Outcome is { } outcome)
        {
            return outcome switch
            {
                CalletecCloudFastLaneRead.Bound => "This training runs on the fast lane.",
                CalletecCloudFastLaneRead.BoundLate => "This training runs on the fast lane; it started later than promised.",
                CalletecCloudFastLaneRead.PremiumRefunded or CalletecCloudFastLaneRead.Converted =>
                    "No fast machine was free in time, so this training runs on the standard lane and the extra credits were given back.",
                CalletecCloudFastLaneRead.Unbound => "Waiting for a machine to start this training.",
                _ => "Waiting for a machine to start this training.",
            };
        }

        return CalletecCloudTrainLanes.Parse(lane) switch
        {
            CalletecCloudTrainLane.Fast => "Waiting for a machine to start this training.",
            CalletecCloudTrainLane.Standard => "This training runs on the standard lane.",
            _ => "Waiting for a machine to start this training.",
        };
    }
}
