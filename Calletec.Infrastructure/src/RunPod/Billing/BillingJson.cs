/*
 * Deserializes billing and RunPod response bodies with options copied from BillingJsonContext's
 * default options, and reports both a null result and malformed JSON as a RunPodException with the
 * Unexpected failure kind.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// The serializer's contract-restricted reader for billing and RunPod bodies.
/// </summary>
internal static class BillingJson
{
    public static JsonSerializerOptions Options { get; } = new(BillingJsonContext.Default.Options);

    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification = "T is always one of the BillingJsonContext listed wire shapes.")]
    public static T Read<T>(string json, string what)
        where T : class
    {
        try
        {
            var value = JsonSerializer.Deserialize<T>(json, Options);
            // A body that is the JSON literal null deserializes to null, so it is reported as an
            // empty body named by the what label instead of being returned.
            return value ?? throw new RunPodException(
                RunPodFailure.Unexpected,
                $"RunPod returned an empty body for {what}.");
        }
        catch (JsonException ex)
        {
            // The JsonException stays as the inner exception, so callers handle one exception type
            // for both read failures.
            throw new RunPodException(
                RunPodFailure.Unexpected,
                $"RunPod returned a body for {what} that could not be read.",
                innerException: ex);
        }
    }
}
