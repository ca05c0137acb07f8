/*
 * Fixed owner-facing messages for two session failures: no service address, and no usable sign-in
 * returned.
 */
namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Owner-facing text for Calletec Cloud session failures.
/// </summary>
internal static class CalletecCloudSessionCopy
{
    internal const string ServiceAddressMissing =
        "Calletec Cloud has no service address.";

    internal const string BearerRejected =
        "Calletec Cloud did not return a usable sign-in.";
}
