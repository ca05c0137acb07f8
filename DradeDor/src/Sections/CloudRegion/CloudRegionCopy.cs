using Calletec.Core.Cloud;

namespace DradeDor.Sections.CloudRegion;

/// <summary>The pages the cloud region screens link to.</summary>
public static class CloudRegionCopy
{
    public static Uri TermsPageUri { get; } = new("https://calletec.example/terms");

    public static Uri UsagePageUri { get; } = new("https://calletec.example/usage-policy");

    public static Uri PrivacyPageUri { get; } = new("https://calletec.example/privacy");

    public static Uri CloudPageUri { get; } = new("https://calletec.example/cloud");

    /// <summary>The region's name as the screens say it.</summary>
    public static string RegionName(CloudHomeRegion region) => region switch
    {
        CloudHomeRegion.Europe => "Europe",
        CloudHomeRegion.NorthAmerica => "North America",
        _ => "your region",
    };
}
