/*
 * Defines a priced tier record and the three lowercase tier ids; All lists them in the order
 * basic, standard, premium.
 */
namespace Calletec.Core.Cloud;

/// <summary>A tier the plane runs a job on, with the price per job.</summary>
public sealed record CalletecCloudTier(string TierId, string DisplayName, decimal PricePerJobUsd);

public static class CalletecCloudTierIds
{
    public const string Basic = "basic";
    public const string Standard = "standard";
    public const string Premium = "premium";

    public static readonly IReadOnlyList<string> All = [Basic, Standard, Premium];
}
