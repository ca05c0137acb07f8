/*
 * Prepares the environment of a child process. Apply removes every inherited variable whose name
 * starts with PYTHON or UV_. When the caller's overrides set HF_HOME, it also drops the hub cache
 * redirect variables. It can then force UTF-8 for Python, and it writes the overrides last so they
 * win. StagedTokenizer builds such overrides, and only for a complete local cache: every artifact
 * in ModelRegistry.HubCacheArtifacts must exist with its expected length, and the revision ref
 * must be pinned. Any rejection returns an empty map, so the result can always be passed straight
 * to Apply.
 */
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.Processes;

public static class ChildEnvironment
{
    internal const string PythonPrefix = "PYTHON";
    internal const string UvPrefix = "UV_";

    public const string HubHomeVariable = "HF_HOME";
    public const string HubOfflineVariable = "HF_HUB_OFFLINE";

    /// <summary>
    /// Cache-location variables that are removed only when an override sets HF_HOME; names match
    /// case-insensitively.
    /// </summary>
    internal static readonly IReadOnlyList<string> HubCacheRedirects =
    [
        "HF_HUB_CACHE",
        "HUGGINGFACE_HUB_CACHE",
        "TRANSFORMERS_CACHE",
        "PYTORCH_TRANSFORMERS_CACHE",
        "PYTORCH_PRETRAINED_BERT_CACHE",
    ];

    /// <summary>
    /// Shared empty result for every rejection path in StagedTokenizer.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> None =
        new Dictionary<string, string>(StringComparer.Ordinal);

    // Inherited values are stripped BEFORE overrides are applied, so a caller may still deliberately opt into either.
    public static void Apply(IDictionary<string, string> environment, bool injectPythonUtf8,
        IEnumerable<KeyValuePair<string, string>>? overrides)
    {
        ArgumentNullException.ThrowIfNull(environment);
        // Materialised once because the overrides are enumerated twice, by Any and by the loop
        // below; null becomes an empty array.
        var pairs = overrides?.ToArray() ?? [];
        StripInheritedPython(environment);
        StripInheritedUv(environment);
        // For example, an override key of "hf_home" in any case still triggers the strip, so an
        // inherited TRANSFORMERS_CACHE cannot point elsewhere.
        if (pairs.Any(pair => string.Equals(pair.Key, HubHomeVariable, StringComparison.OrdinalIgnoreCase)))
        {
            StripHubCacheRedirects(environment);
        }

        if (injectPythonUtf8)
        {
            // Set after stripping so they survive it; an override with the same key still replaces
            // them because overrides are written last.
            environment["PYTHONUTF8"] = "1";
            environment["PYTHONIOENCODING"] = "utf-8";
        }

        foreach (var pair in pairs)
        {
            environment[pair.Key] = pair.Value;
        }
    }

    // None whenever the cache is absent, partial or foreign, so nothing is redirected.
    public static IReadOnlyDictionary<string, string> StagedTokenizer(string? modelsFolder)
    {
        if (string.IsNullOrWhiteSpace(modelsFolder))
        {
            return None;
        }

        try
        {
            // GetFullPath and Combine can throw ArgumentException or NotSupportedException on
            // malformed input, which the filter below turns into None.
            var root = Path.GetFullPath(modelsFolder);
            var home = Path.Combine(root, "huggingface");
            // Loaders expand both syntaxes and resolve the expansion, so a name containing either is home-escaping.
            if (home.AsSpan().IndexOfAny('$', '%') >= 0)
            {
                return None;
            }

            foreach (var file in ModelRegistry.HubCacheArtifacts)
            {
                var fileInfo = new FileInfo(Path.Combine(root, file.FileName));
                // Only existence and exact byte length are checked, not content.
                if (!fileInfo.Exists || fileInfo.Length != file.ExpectedLength)
                {
                    return None;
                }
            }

            // Has a side effect: the ref file is written when it is missing or holds other bytes.
            if (!PinRevision(home))
            {
                return None;
            }

            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [HubHomeVariable] = home,
                [HubOfflineVariable] = "1",
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        {
            return None;
        }
    }

    internal static string RevisionRef(string home) => Path.Combine([home, "hub",
        "models--Qwen--Qwen3-VL-4B-Instruct", "refs", "main"]);

    // The upstream Q4 build ships no refs/main, the online loader then asks the Hub for it and defeats the staging.
    private static bool PinRevision(string home)
    {
        var path = RevisionRef(home);
        var revision = "ebb281ec70b05090aa6165b016eac8ec08e71b17"u8.ToArray();
        // Short-circuits, so the file is rewritten only when it is absent or differs; the result
        // of TryReplace then decides acceptance.
        return (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(revision))
            || AtomicTextFile.TryReplace(path, revision, out _);
    }

    internal static void StripHubCacheRedirects(IDictionary<string, string> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        // Keys are copied with ToArray first, because removing entries while enumerating a
        // Dictionary's keys would throw.
        foreach (var name in environment.Keys
                     .Where(name => HubCacheRedirects.Contains(name, StringComparer.OrdinalIgnoreCase))
                     .ToArray())
        {
            environment.Remove(name);
        }
    }

    public static void StripInheritedPython(IDictionary<string, string> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        foreach (var name in environment.Keys.Where(IsPythonVariable).ToArray())
        {
            environment.Remove(name);
        }
    }

    public static void StripInheritedUv(IDictionary<string, string> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        foreach (var name in environment.Keys.Where(IsUvVariable).ToArray())
        {
            environment.Remove(name);
        }
    }

    /// <summary>
    /// Case-insensitive prefix match, so "PYTHONPATH", "PythonHome" and any other name starting
    /// with "python" are all removed.
    /// </summary>
    private static bool IsPythonVariable(string name) =>
        name.StartsWith(PythonPrefix, StringComparison.OrdinalIgnoreCase);

    private static bool IsUvVariable(string name) =>
        name.StartsWith(UvPrefix, StringComparison.OrdinalIgnoreCase);
}
