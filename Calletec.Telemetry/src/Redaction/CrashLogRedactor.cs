using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using OpenTelemetry;

namespace Calletec.Telemetry.Redaction;

/// <summary>
/// Scrubs crash and startup log text before it leaves the machine: the Windows
/// user profile, the username wherever it appears, credentials, UNC shares.
/// </summary>
public sealed partial class CrashLogRedactor
{
    private const string PathMark = "<redacted-path>";
    private const string KeyMark = "<redacted-key>";
    private const string SecretMark = "<redacted-secret>";
    private const string NameMark = "<redacted-name>";

    private readonly Regex? _userName;

    public CrashLogRedactor(string? userName = null)
    {
        // A null, empty or whitespace name turns username scrubbing off. Otherwise the name is
        // trimmed first, so padding around it never becomes part of the pattern.
        _userName = string.IsNullOrWhiteSpace(userName)
            ? null
            : NamePattern(userName.Trim());
    }

    public static CrashLogRedactor ForCurrentUser() => new(Environment.UserName);

    /// <summary>Redacts free log text; every local path collapses to one mark.</summary>
    public string Redact(string text) => Redact(text, keepFileNames: false);

    /// <summary>
    /// Redacts log text but keeps each path's final element when it is a bare
    /// file name.
    /// </summary>
    public string RedactKeepingFileNames(string text) => Redact(text, keepFileNames: true);

    private string Redact(string text, bool keepFileNames)
    {
        // Null input returns an empty string, and empty input comes back unchanged.
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        var redacted = text;

        // Secrets before paths, so a RunPod API key is gone even when it
        // happens to sit next to a URL or inside a path.
        redacted = PemBlock().Replace(redacted, KeyMark);
        redacted = RunPodApiKeyValue().Replace(redacted, KeyMark);
        redacted = CalletecCloudBearerValue().Replace(redacted, KeyMark);
        // Only the value is replaced. The label and its separator stay, so "token=abc123" becomes
        // "token=<redacted-secret>".
        redacted = LabelledSecret().Replace(
            redacted, m => m.Groups["lead"].Value + SecretMark);

        // file: URIs and quoted paths first, so a path containing spaces is
        // taken whole instead of just its first word.
        redacted = FileUri().Replace(redacted, m => PathReplacement(m.Value, keepFileNames, bounded: false));
        // The quote bounds the match, so the leaf needs no trimming.
        redacted = DoubleQuotedPath().Replace(
            redacted, m => EvaluateQuoted(m, '"'));
        redacted = SingleQuotedPath().Replace(
            redacted, m => EvaluateQuoted(m, '\''));
        // This runs before the UNC and drive rules. UncPath stops before a drive, so it would
        // split "\\?\C:\x" into two matches.
        redacted = ExtendedPath().Replace(redacted, m => PathReplacement(m.Value, keepFileNames, bounded: false));
        redacted = UncPath().Replace(redacted, m => PathReplacement(m.Value, keepFileNames, bounded: false));
        // A match runs up to the next ':', so "C:\src\a.cs:line 12" ends before ":line 12".
        redacted = WindowsPath().Replace(redacted, m => PathReplacement(m.Value, keepFileNames, bounded: false));
        redacted = ForwardSlashDrivePath().Replace(redacted, m => PathReplacement(m.Value, keepFileNames, bounded: false));
        redacted = PosixPath().Replace(redacted, m => PathReplacement(m.Value, keepFileNames, bounded: false));
        // The blob rules run after the path rules because the base64 alphabet includes '/', and a
        // long slash path could otherwise be taken as a key. A hex run of 40 or more characters is
        // already gone here, so HexBlob adds runs of 32 to 39.
        redacted = Base64Blob().Replace(redacted, KeyMark);
        redacted = HexBlob().Replace(redacted, KeyMark);

        // The username itself - as its own token, a profile-path fragment, or a
        // UNC segment. This runs even on text with no path at all.
        if (_userName is not null)
        {
            // This runs last, so it also catches the name in text that no path rule touched.
            // The marks already inserted are left as they are.
            var userName = _userName;
            redacted = string.Concat(Marks().Split(redacted)
                .Select((part, i) => i % 2 == 1 ? part : userName.Replace(part, NameMark)));
        }

        return redacted;

        // A quoted path keeps its quotes around the replacement.
        string EvaluateQuoted(Match m, char quote) =>
            quote + PathReplacement(m.Groups["path"].Value, keepFileNames, bounded: true) + quote;
    }

    // The username in each spelling it takes in log text: plain, with %20 or
    // '+' for its spaces, and URI-escaped. Names shorter than three characters
    // only match as whole tokens.
    private static Regex NamePattern(string name)
    {
        // Dropping duplicates and ordering longest first means a form that is a prefix of another
        // never wins the alternation. For "Ann Lee", EscapeDataString gives "Ann%20Lee", which is
        // removed as a duplicate.
        var forms = new[]
            {
                name,
                name.Replace(" ", "%20", StringComparison.Ordinal),
                name.Replace(' ', '+'),
                Uri.EscapeDataString(name),
            }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(form => form.Length)
            .Select(Regex.Escape);
        var alternation = "(?:" + string.Join('|', forms) + ")";
        // Names of three or more characters also match inside words: "bob" matches in "Bobcat".
        var bounded = name.Length >= 3
            ? alternation
            : @"(?<![\p{L}\p{N}])" + alternation + @"(?![\p{L}\p{N}])";
        return new Regex(bounded, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    // Without keepFileNames a path collapses to one mark. Otherwise the mark is
    // followed by the last separator and the leaf, when the leaf is a file name.
    // An unbounded match ends its leaf at whitespace and trailing punctuation.
    private static string PathReplacement(string path, bool keepFileNames, bool bounded)
    {
        if (!keepFileNames)
        {
            return PathMark;
        }

        var separatorIndex = path.LastIndexOfAny(new[] { '\\', '/' });
        // With no separator, or a trailing one, only the mark is returned.
        if (separatorIndex < 0 || separatorIndex == path.Length - 1)
        {
            return PathMark;
        }

        var leaf = path[(separatorIndex + 1)..];
        if (!bounded)
        {
            var end = 0;
            while (end < leaf.Length && !char.IsWhiteSpace(leaf[end])) end++;
            // An unbounded match may run past the path, for example through spaces. For
            // "C:\logs\report.json)." the leaf becomes "report.json".
            leaf = leaf[..end].TrimEnd('.', ',', ';', ')', ']', '\'');
        }

        // The leaf is percent-decoded before the test, so "a%20b.json" is checked as "a b.json".
        if (leaf.Contains('%', StringComparison.Ordinal))
        {
            leaf = Uri.UnescapeDataString(leaf);
        }

        if (!FileNameLeaf().IsMatch(leaf))
        {
            return PathMark;
        }

        // The path's own separator is kept. "C:\logs\photo.png" becomes "<redacted-path>\" plus
        // eight hex characters plus ".png".
        return PathMark + path[separatorIndex] + LeafAfterRule(leaf);
    }

    /// <summary>The leaf a diagnostic report keeps: its own file name, or a hash.</summary>
    public static string KeptLeaf(string fileName)
    {
        // Throws on null or whitespace. A name that is not a file name comes back unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        return LeafAfterRule(fileName.Contains('%', StringComparison.Ordinal)
            ? Uri.UnescapeDataString(fileName)
            : fileName);
    }

    /// <summary>
    /// Hashing is reached only through FileNameLeaf's extension branch, so the name has a dot with
    /// at least one character before it. The hash has no salt, so the same stem gives the same hash
    /// in every report.
    /// </summary>
    private static string LeafAfterRule(string leaf) =>
        !FileNameLeaf().IsMatch(leaf) || KeepWholeLeaf(leaf)
            ? leaf
            : ShortHash(leaf[..leaf.LastIndexOf('.')]) + leaf[leaf.LastIndexOf('.')..];

    // Fixed own files and marker files are kept whole.
    private static bool KeepWholeLeaf(string leaf) =>
        FixedLeaves.Contains(leaf) || MarkerLeaf().IsMatch(leaf);

    /// <summary>
    /// Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> FixedLeaves =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "train.json", "data-root.json", "settings.json", "consent.json",
            "compute-intent.json", "wizard-draft.json", "complimentary-access.json",
            "cloud-storage.json", "remote-execution.json", "render-session.json",
            "render.json", "rented-gpu.json", "rented-place.json",
            "standing-store.json", "render-cost.jsonl", "output-mark.json",
            "pending-output-marks.json", "hostinger-oauth-client.json",
            "cloud-gpu-provider.json", "calletec-cloud-opt-in.json",
            "calletec-cloud-tier.json", "calletec-secure-cloud.json",
            "graphics-card.json", "accelerate.yaml", "calletec-cache-index.json",
            "startup.log", "startup.1.log",
        };

    // The first eight hex characters of the stem's SHA-256.
    private static string ShortHash(string stem) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stem))).Substring(0, 8).ToLowerInvariant();

    /// <summary>The marks the rules insert, captured so a split keeps them.</summary>
    [GeneratedRegex("(" + PathMark + "|" + KeyMark + "|" + SecretMark + "|" + NameMark + ")")]
    private static partial Regex Marks();

    /// <summary>
    /// An unterminated block is removed through to the end of the text.
    /// </summary>
    [GeneratedRegex(@"-----BEGIN [A-Z0-9 ]+-----[\s\S]*?(?:-----END [A-Z0-9 ]+-----|\z)")]
    private static partial Regex PemBlock();

    [GeneratedRegex(@"rpa_[A-Za-z0-9]{8,}", RegexOptions.None)]
    private static partial Regex RunPodApiKeyValue();

    [GeneratedRegex(@"lkcp\.[A-Za-z0-9._-]{4,}")]
    private static partial Regex CalletecCloudBearerValue();

    // Covers the shapes worth scrubbing from pasted logs, not every spelling.
    [GeneratedRegex(
        @"(?<lead>(?i:password|passphrase|secret|token|api[_-]?key|private[_-]?key|" +
        @"licen[cs]e[_-]?key|access[\s_-]*key(?:[\s_-]*id)?|access[_-]?token)\s*[:=]\s*)" +
        @"(?<val>[^\s""',;]+)")]
    private static partial Regex LabelledSecret();

    // RFC 8089 file: URIs - file://host/path, file:///path and file:/path.
    // Matched before the bare drive/UNC/posix rules.
    [GeneratedRegex(@"(?i:\bfile:/)[^""<>|\r\n]*")]
    private static partial Regex FileUri();

    [GeneratedRegex(@"""(?<path>(?:/|[A-Za-z]:[\\/]|\\\\)[^""\r\n]*)""")]
    private static partial Regex DoubleQuotedPath();

    /// <summary>
    /// Runs to the last single quote on the line, so a name containing an apostrophe stays in one
    /// match.
    /// </summary>
    [GeneratedRegex(@"'(?<path>(?:/|[A-Za-z]:[\\/]|\\\\)[^\r\n]*)'")]
    private static partial Regex SingleQuotedPath();

    // Extended-length (\\?\) and device (\\.\) paths.
    [GeneratedRegex(@"\\\\[?.]\\(?:[A-Za-z]:\\)?(?:(?![A-Za-z]:[\\/])[^""<>|:\r\n])*")]
    private static partial Regex ExtendedPath();

    // Plain UNC paths (\\host\share\...), stopping before a following drive path.
    [GeneratedRegex(@"\\\\(?:(?![A-Za-z]:[\\/])[^""<>|:\r\n])+")]
    private static partial Regex UncPath();

    [GeneratedRegex(@"[A-Za-z]:\\(?:(?![A-Za-z]:[\\/])[^""<>|:\r\n])*")]
    private static partial Regex WindowsPath();

    // Windows drive path with only forward slashes (e.g. "E:/model-cache/out.png").
    // The lookbehind keeps it off URL schemes, and "C://" is not matched.
    [GeneratedRegex(@"(?<![\w+.\-])[A-Za-z]:/(?!/)(?:(?![A-Za-z]:[\\/])[^""<>|:\r\n])*")]
    private static partial Regex ForwardSlashDrivePath();

    // Absolute forward-slash path with at least two components ("/a/b/c.log").
    // Components may hold spaces, so multi-word directories are consumed whole.
    [GeneratedRegex(@"(?<![\w:])/(?:[^/""<>|:*?\r\n]+/)+[^/""<>|:*?\r\n]*")]
    private static partial Regex PosixPath();

    // A file NAME, not a path: a name with a known extension, or a dot-leading
    // dash-separated marker file such as ".calletec-models-ready".
    [GeneratedRegex(
        @"^(?:\.[a-z][a-z0-9]*(?:-[a-z0-9]+)*-ready|[^\\/""'\r\n]+\." +
        @"(?i:json|jsonl|log|txt|md|csv|toml|ya?ml|ini|cfg|xml|html?|" +
        @"png|jpe?g|webp|gif|bmp|tiff?|heic|heif|avif|cr[23]|nef|arw|dng|" +
        @"safetensors|ckpt|pth?|bin|onnx|gguf|npz|npy|pkl|pyc?|pyd|whl|" +
        @"so|dll|exe|pdb|msi|ps1|bat|cmd|sh|zip|tar|gz|tgz|7z|zst|xz|bz2|" +
        @"lock|tmp|part))$")]
    private static partial Regex FileNameLeaf();

    // Marker files, kept whole.
    [GeneratedRegex(@"^\.[a-z][a-z0-9]*(?:-[a-z0-9]+)*-ready$")]
    private static partial Regex MarkerLeaf();

    // Long unbroken base64 runs (40+ chars) and hex runs (32+ chars) are
    // treated as keys. Placed after the path rules and the known-prefix rules.
    [GeneratedRegex(@"[A-Za-z0-9+/]{40,}={0,2}")]
    private static partial Regex Base64Blob();

    /// <summary>
    /// The word boundaries leave hex that is part of a longer word alone.
    /// </summary>
    [GeneratedRegex(@"\b[0-9a-fA-F]{32,}\b")]
    private static partial Regex HexBlob();
}

/// <summary>
/// Scrubs outbound OpenTelemetry span tags and status descriptions: tags whose
/// key is not allowed are removed, string values of allowed tags and the status
/// description go through the <see cref="CrashLogRedactor"/>.
/// </summary>
public sealed class RedactingActivityProcessor : BaseProcessor<Activity>
{
    private readonly IReadOnlySet<string> _allowedKeys;
    private readonly CrashLogRedactor _redactor;

    public RedactingActivityProcessor(
        IReadOnlySet<string> allowedKeys,
        CrashLogRedactor redactor)
    {
        ArgumentNullException.ThrowIfNull(allowedKeys);
        ArgumentNullException.ThrowIfNull(redactor);
        _allowedKeys = allowedKeys;
        _redactor = redactor;
    }

    public override void OnEnd(Activity data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // The snapshot is needed because SetTag changes the collection being enumerated.
        foreach (var tag in data.TagObjects.ToArray())
        {
            if (!_allowedKeys.Contains(tag.Key))
            {
                // Activity.SetTag removes a tag given a null value.
                data.SetTag(tag.Key, null);
                continue;
            }

            // Only strings carry paths and secrets; other tag values pass through.
            if (tag.Value is not string original)
            {
                continue;
            }

            // Plain Redact is used, so every path collapses to one mark and no file name survives.
            var redacted = _redactor.Redact(original);
            if (redacted != original)
            {
                data.SetTag(tag.Key, redacted);
            }
        }

        var description = data.StatusDescription;
        if (description is { Length: > 0 })
        {
            var redacted = _redactor.Redact(description);
            if (redacted != description)
            {
                // The status code is kept and only the description is replaced.
                data.SetStatus(data.Status, redacted);
            }
        }
    }
}
