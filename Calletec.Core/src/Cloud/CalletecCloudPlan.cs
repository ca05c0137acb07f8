/*
 * Fixes the price of GPU minutes in credits and shapes the request for a cost estimate. The
 * estimate request names a kind and sends only the counts that kind uses. It carries the lane and
 * placement because both change the figures returned.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calletec.Core.Cloud;

/// <summary>
/// These are consts, so their values are compiled into every caller. Changing the price therefore
/// means rebuilding whatever uses them. They are decimals, so 4.99 is held exactly.
/// </summary>
public static class CalletecCloudCredits
{
    /// <summary>The owner's standing price for one minute of GPU time — what one credit the madam buys is worth, and the figure the terms name. Two places carry this number as code rather than data: the control plane's <c>allowance_management_url</c> (sent with every estimate) and the service's <c>fallback_price_usd</c> where no tier price sheet exists to read; change the price in all three together.</summary>
    public const decimal ListPriceUsd = 4.99m;

    /// <summary>Credits a madam buys for one <see cref="ListPriceUsd"/> of work — 1:1 since the redenomination; the constant is kept so the formula stays visible.</summary>
    public const decimal UnitsPerListPrice = 1m;
}

/// <summary>
/// Lane and Placement are not nullable, so an estimate that never sets them carries each enum's
/// default value. Steps and Photographs belong to "train" and Pictures to "render"; the others stay
/// null.
/// </summary>
public sealed class CalletecCloudEstimateRequest
{
    /// <summary>The job's wire kind — <c>"train"</c> or <c>"render"</c>.</summary>
    public required string Kind { get; init; }

    /// <summary>Which scenario the figures are for.</summary>
    public CalletecCloudTrainLane Lane { get; init; }

    /// <summary>
    /// Where the GPU time would be booked. Europe is the price card's own man: the
    /// pair changes both made-minutes outputs and the credit hold a Europe
    /// launch takes, so an estimate announcing the non-Europe catalogue price would hold
    /// more credits than the placed launch it precedes.
    /// </summary>
    public CalletecCloudPlacement Placement { get; init; }

    /// <summary>Training steps, for a <c>"train"</c> kind.</summary>
    public int? Steps { get; init; }

    /// <summary>Photographs in the likeness, for a <c>"train"</c> kind.</summary>
    public int? Photographs { get; init; }

    /// <summary>Pictures to be made, for a <c>"render"</c> kind.</summary>
    public int? Pictures { get; init; }
}
