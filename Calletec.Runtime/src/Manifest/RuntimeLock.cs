using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Calletec.Runtime.Manifest;

/// <summary>
/// One candidate from a locked resolution.
/// </summary>
public sealed record RuntimeLockEntry(
    string Name,
    string Version,
    string? Marker,
    int HashCount,
    string Index,
    IReadOnlyList<string> RequirementLines);

/// <summary>
/// A locked resolution: the resolver's inputs, its candidates and the problems met while reading it.
/// </summary>
public sealed record RuntimeLock(
    string? Component,
    string? PythonVersion,
    string? CudaIndex,
    string? CpuIndex,
    IReadOnlyList<string> Inputs,
    IReadOnlyList<string> Excludes,
    IReadOnlyList<RuntimeLockEntry> Entries,
    IReadOnlyList<string> Problems);

/// <summary>
/// Reads the locks the assembly embeds. A lock is plain text; comment lines carry the resolver's
/// inputs in a form this reader can make exact again.
/// </summary>
public static partial class RuntimeLocks
{
    /// <summary>Resources are embedded under this prefix, with the lock's name after it.</summary>
    public const string ResourcePrefix = "Calletec.Runtime.Locks.";

    /// <summary>The component the resolution was made for.</summary>
    public const string ComponentKey = "lock-component";

    /// <summary>The Python version the resolution was made for.</summary>
    public const string PythonKey = "lock-python";

    /// <summary>The CUDA wheel index the resolution was made against.</summary>
    public const string CudaIndexKey = "lock-cuda-index";

    /// <summary>The CPU-only wheel index the resolution was made against.</summary>
    public const string CpuIndexKey = "lock-cpu-index";

    /// <summary>One resolver input.</summary>
    public const string InputKey = "lock-input";

    /// <summary>One exclusion.</summary>
    public const string ExcludeKey = "lock-exclude";

    /// <summary>A lock's text, or <c>null</c> when the assembly does not embed one of that name.</summary>
    public static string? Read(string lockId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lockId);
        using var stream = typeof(RuntimeLocks).Assembly.GetManifestResourceStream(ResourcePrefix + lockId);
        if (stream is null) return null;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd().Replace("\r\n", "\n", StringComparison.Ordinal);
    }

    /// <summary>Every lock the assembly embeds, by name, in ordinal order.</summary>
    public static IReadOnlyList<string> Embedded()
    {
        var assembly = typeof(RuntimeLocks).Assembly;
        var names = new List<string>();
        names.AddRange(assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal))
            .Select(n => n[ResourcePrefix.Length..]).Order(StringComparer.Ordinal));
        return [.. names];
    }

    /// <summary>
    /// Reads a lock's text into its resolver inputs and one entry per candidate. A blank line or
    /// one that begins with whitespace or <c>#</c> is not a candidate; a candidate's index is stated
    /// beneath it in a comment beginning with <c>from</c>, and the hash lines after it are counted.
    /// </summary>
    public static RuntimeLock Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        string? component = null;
        string? python = null;
        string? cudaIndex = null;
        string? cpuIndex = null;
        var inputs = new List<string>();
        var excludes = new List<string>();
        var entries = new List<RuntimeLockEntry>();
        var problems = new List<string>();

        List<string>? lines = null;
        string? name = null, version = null, marker = null, index = null, directUrl = null;
        int hashes = 0;
        bool continues = false;

        void End()
        {
            if (lines is not null)
            {
                index ??= directUrl;
                entries.Add(new RuntimeLockEntry(name!, version!, marker, hashes, index!, lines));
            }
            lines = null; name = version = marker = index = directUrl = null;
            hashes = 0; continues = false;
        }

        var raw = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (int idx = 0; idx < raw.Length; idx++)
        {
            var line = raw[idx].TrimEnd();
            int number = idx + 1;
            if (line.Length == 0) continue;

            if (!char.IsWhiteSpace(line[0]) && line[0] != '#')
            {
                End();
                var match = RequirementLine().Match(line);
                if (match.Success)
                {
                    lines = [line];
                    name = match.Groups["name"].Value;
                    version = match.Groups["version"].Value;
                    marker = match.Groups["marker"].Success ? match.Groups["marker"].Value.Trim() : null;
                    continues = line.EndsWith('\\');
                    continue;
                }
                var url = DirectRequirement().Match(line);
                if (!url.Success)
                {
                    problems.Add($"line {number}: '{line}' is not an exact name==version requirement or a hosted wheel URL with a sha256.");
                    continue;
                }
                // The version of a direct wheel URL is read from the wheel's file name.
                var wheel = url.Groups["url"].Value;
                var wheelVersion = WheelVersion(wheel);
                if (wheelVersion is null)
                {
                    problems.Add($"line {number}: '{line}' names a wheel whose version cannot be read.");
                    continue;
                }
                lines = [line];
                name = url.Groups["name"].Value;
                version = wheelVersion;
                directUrl = wheel;
                hashes = url.Groups["hash"].Success ? 1 : 0;
                continues = line.EndsWith('\\');
                continue;
            }

            var comment = line.Trim();
            if (lines is not null && continues && comment.StartsWith("--hash=", StringComparison.Ordinal))
            {
                if (!HashLine().IsMatch(comment))
                {
                    problems.Add($"line {number}: '{comment}' is not a sha256 hash of exactly 64 hexadecimal characters.");
                    continues = line.EndsWith('\\');
                    continue;
                }
                lines.Add(line);
                hashes++;
                continues = line.EndsWith('\\');
                continue;
            }
            if (!comment.StartsWith('#'))
            {
                problems.Add($"line {number}: '{line}' is not a requirement, a hash or a comment.");
                continue;
            }
            var content = comment[1..].Trim();
            if (lines is not null && content.StartsWith("from ", StringComparison.Ordinal))
            {
                index = content["from ".Length..].Trim();
                continue;
            }
            if (lines is null && TryHeader(content, out var key, out var value))
            {
                switch (key)
                {
                    case ComponentKey: component = value; break;
                    case PythonKey: python = value; break;
                    case CudaIndexKey: cudaIndex = value; break;
                    case CpuIndexKey: cpuIndex = value; break;
                    case InputKey: inputs.Add(value); break;
                    case ExcludeKey: excludes.Add(value); break;
                    default: problems.Add($"line {number}: unknown header '{key}'."); break;
                }
            }
        }
        End();
        return new RuntimeLock(component, python, cudaIndex, cpuIndex, inputs, excludes, entries, problems);
    }

    /// <summary>
    /// Renders the given candidates, in the order given, as a pip requirements file. Each
    /// candidate's lines are carried verbatim beneath a header naming the lock.
    /// </summary>
    public static string RenderRequirements(string lockId, IEnumerable<RuntimeLockEntry> entries)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(lockId);
        ArgumentNullException.ThrowIfNull(entries);
        var sb = new StringBuilder();
        sb.Append("# Taken verbatim from ").Append(lockId).Append(" by UvPlanner. Do not edit.\n");
        foreach (var entry in entries)
            foreach (var line in entry.RequirementLines) sb.Append(line).Append('\n');
        return sb.ToString();
    }

    /// <summary>A lock's content address — SHA-256 of its text with line endings normalized.</summary>
    public static string Digest(string? lockText)
        => lockText is null ? string.Empty
            : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(lockText.Replace("\r\n", "\n", StringComparison.Ordinal))));

    private static bool TryHeader(string comment, out string key, out string value)
    {
        key = value = string.Empty;
        if (!comment.StartsWith("lock-", StringComparison.Ordinal)) return false;
        int colon = comment.IndexOf(':', StringComparison.Ordinal);
        if (colon < 0) return false;
        key = comment[..colon].Trim();
        value = comment[(colon + 1)..].Trim();
        return key.Length > 0 && !key.Contains(' ', StringComparison.Ordinal);
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^--hash=sha256:[0-9a-fA-F]{64}(\s*\\)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex HashLine();
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?<name>[A-Za-z0-9][A-Za-z0-9._-]*)==(?<version>[^\s;\\]+)\s*(?:;(?<marker>[^\\]*))?\s*\\?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex RequirementLine();
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?<name>[A-Za-z0-9][A-Za-z0-9._-]*) @ (?<url>https://\S+)(?: --hash=sha256:(?<hash>[0-9a-fA-F]{64}))?\s*\\?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex DirectRequirement();

    [System.Text.RegularExpressions.GeneratedRegex(@"-(?<version>[0-9][A-Za-z0-9.+!_]*)-(?:py|cp)[0-9]", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex WheelFileVersion();

    private static string? WheelVersion(string url)
    {
        int slash = url.LastIndexOf('/');
        var file = slash >= 0 ? url[(slash + 1)..] : url;
        var match = WheelFileVersion().Match(file);
        return match.Success ? match.Groups["version"].Value : null;
    }
}
