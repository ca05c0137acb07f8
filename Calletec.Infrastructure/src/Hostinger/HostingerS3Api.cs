namespace Calletec.Infrastructure.Hostinger;

/// <summary>
/// Fixed values for NZ's Hostinger rust-fs S3 API surface.
///
/// The region is the value verified against Hostinger's vendor documentation
/// (2026-09-29, developers.hostinger.com/llms.txt):
/// <c>POST /api/external/v1/key-storage/s3/credentials</c> response
/// example returns <c>region: "us-east-1"</c> with <c>service: "s3"</c>.
/// Because the value is identical across every rust-fs credential on the
/// account, there is nothing per-result to cache or diff.
/// </summary>
public static class HostingerS3Api
{
    /// <summary>
    /// The signing region Hostinger's documented API returns, unchanged across
    /// every credential on an account.
    /// </summary>
    public const string DefaultRegion = "us-east-1";
}
