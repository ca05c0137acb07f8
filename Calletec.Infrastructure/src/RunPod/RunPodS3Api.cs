/*
 * Where a RunPod network volume's S3-compatible API answers: one host per data centre, named
 * after it in lower case, and signed with the data centre's id (lower case) as the region. The
 * host can be pointed elsewhere with CALLETEC_RUNPOD_S3_URL (a URL whose "{dc}" is replaced by the
 * data centre), so a stand-in on this machine can answer for every data centre.
 */
namespace Calletec.Infrastructure.RunPod;

public static class RunPodS3Api
{
    /// <summary>The variable that points every data centre's S3 API at another host.</summary>
    public const string UrlVariable = "CALLETEC_RUNPOD_S3_URL";

    private const string DefaultTemplate = "https://s3api-{dc}.runpod.io/";

    /// <summary>The S3 API endpoint of the data centre's volumes.</summary>
    public static Uri EndpointFor(string dataCentre)
    {
        var dc = Normalised(dataCentre);
        var template = System.Environment.GetEnvironmentVariable(UrlVariable) is { Length: > 0 } set ? set : DefaultTemplate;
        return new Uri(template.Replace("{dc}", dc, StringComparison.Ordinal));
    }

    /// <summary>The region requests to the data centre's S3 API are signed for.</summary>
    public static string RegionFor(string dataCentre) => Normalised(dataCentre);

    private static string Normalised(string dataCentre)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataCentre);
        return dataCentre.Trim().ToLowerInvariant();
    }
}
