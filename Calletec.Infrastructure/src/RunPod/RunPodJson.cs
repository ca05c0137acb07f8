/*
 * Reads a RunPod response body into its wire record through the RunPod JSON context. A body
 * that is JSON null or cannot be read becomes a RunPodException naming what was being read, so a
 * caller handles one exception type for every bad answer.
 */
using System.Text.Json;

namespace Calletec.Infrastructure.RunPod;

internal static class RunPodJson
{
    public static T Read<T>(string json, string what)
        where T : class
    {
        try
        {
            var info = (System.Text.Json.Serialization.Metadata.JsonTypeInfo<T>?)RunPodJsonContext.Default.GetTypeInfo(typeof(T))
                ?? throw new InvalidOperationException($"{typeof(T).Name} is not in the RunPod JSON context.");
            return JsonSerializer.Deserialize(json, info)
                ?? throw new RunPodException(RunPodFailure.Unexpected, $"RunPod returned an empty body for {what}.");
        }
        catch (JsonException ex)
        {
            throw new RunPodException(
                RunPodFailure.Unexpected,
                $"RunPod returned a body for {what} that could not be read.",
                innerException: ex);
        }
    }
}
