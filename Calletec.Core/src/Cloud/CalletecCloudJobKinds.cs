/*
 * Loads the job kinds the Island accepts from a JSON list embedded in the assembly, once, when the
 * type is first used, and answers exact-match checks against it.
 */
using System.Reflection;
using System.Text.Json;

namespace Calletec.Core.Cloud;

/// <summary>What the Island will take as a job kind.</summary>
public static class CalletecCloudJobKinds
{
    private const string ResourceName = "Calletec.Core.Cloud.calletec-cloud-job-kinds.json";

    /// <summary>
    /// Read runs during type initialization, so a missing or malformed resource surfaces as a
    /// TypeInitializationException on first access, not at a later call.
    /// </summary>
    public static IReadOnlyList<string> Accepted { get; } = Read();

    public static bool Accepts(string? kind) =>
        kind is not null && Accepted.Contains(kind, StringComparer.Ordinal);

    private static string[] Read()
    {
        using Stream stream = typeof(CalletecCloudJobKinds).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"The embedded resource {ResourceName} is missing.");
        using JsonDocument document = JsonDocument.Parse(stream);
        string[] kinds = document.RootElement.GetProperty("acceptedKinds")
            .EnumerateArray()
            .Select(k => k.GetString() ?? throw new InvalidOperationException("A Calletec Cloud job kind is not a string."))
            .ToArray();
        // Rejects an empty list, an empty string, or a kind listed twice under exact ordinal
        // comparison.
        if (kinds.Length == 0 || kinds.Any(string.IsNullOrEmpty) ||
            kinds.Distinct(StringComparer.Ordinal).Count() != kinds.Length)
        {
            throw new InvalidOperationException("calletec-cloud-job-kinds.json must list job kinds as non-empty strings, none twice.");
        }

        return kinds;
    }
}
