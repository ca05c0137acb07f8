/*
 * Turns trainer output into text that can be shown to the user. Of picks the last non-blank line
 * of a tail and hands it to Scrub, which trims it, runs a fixed chain of replacements, cuts it to
 * MaxLength and returns it. The chain handles keys and labelled secrets, then file URIs and paths,
 * then long Base64 and hex runs, and last the account name. Each step works on what the one before
 * left, so the order of the chain decides what later patterns still see.
 */
using System.Text.RegularExpressions;

namespace Calletec.Worker.Training;

public static partial class TrainerReasonLine
{
    /// <summary>
    /// The cut comes after every replacement, so it can fall inside a mark. A mark can be longer
    /// than what it replaced, so scrubbing itself can push a line over the limit.
    /// </summary>
    public const int MaxLength = 500;
    private const string PathMark = "<redacted-path>";
    private const string KeyMark = "<redacted-key>";
    private const string SecretMark = "<redacted-secret>";
    private const string NameMark = "<redacted-name>";

    /// <summary>
    /// Walks the tail from its end and scrubs the first entry with any non-space character. Null
    /// and blank entries are skipped, and an empty or all-blank tail gives null.
    /// </summary>
    public static string? Of(IReadOnlyList<string> tail)
    {
        ArgumentNullException.ThrowIfNull(tail);
        for (var index = tail.Count - 1; index >= 0; index--)
        {
            if (!string.IsNullOrWhiteSpace(tail[index]))
            {
                return Scrub(tail[index]);
            }
        }

        return null;
    }

    public static string Scrub(string line) => Scrub(line, Environment.UserName);

    public static string Scrub(string line, string? userName)
    {
        ArgumentNullException.ThrowIfNull(line);
        var scrubbed = line.Trim();
        scrubbed = PemBlock().Replace(scrubbed, KeyMark);
        scrubbed = RunPodApiKeyValue().Replace(scrubbed, KeyMark);
        // Keeps the label and separator and replaces only the value, which ends at whitespace, a
        // quote, a comma or a semicolon: "token = abc;x" becomes "token = <redacted-secret>;x".
        scrubbed = LabelledSecret().Replace(scrubbed, match => match.Groups["lead"].Value + SecretMark);
        // This runs before the POSIX scrub, which must not read the "//" inside a scheme as a path.
        scrubbed = FileUri().Replace(scrubbed, PathMark);
        // A quoted path keeps its quotes around the mark. The single-quoted form allows any
        // character inside, so it runs to the last single quote on the line.
        scrubbed = DoubleQuotedPath().Replace(scrubbed, "\"<redacted-path>\"");
        scrubbed = SingleQuotedPath().Replace(scrubbed, "'<redacted-path>'");
        scrubbed = ExtendedPath().Replace(scrubbed, PathMark);
        scrubbed = UncPath().Replace(scrubbed, PathMark);
        scrubbed = WindowsPath().Replace(scrubbed, PathMark);
        scrubbed = ForwardSlashDrivePath().Replace(scrubbed, PathMark);
        scrubbed = PosixPath().Replace(scrubbed, PathMark);
        scrubbed = Base64Blob().Replace(scrubbed, KeyMark);
        scrubbed = HexBlob().Replace(scrubbed, KeyMark);
        if (!string.IsNullOrWhiteSpace(userName))
        {
            // The marks already inserted are left as they are.
            var name = NamePattern(userName.Trim());
            scrubbed = string.Concat(Marks().Split(scrubbed)
                .Select((part, i) => i % 2 == 1 ? part : name.Replace(part, NameMark)));
        }

        return scrubbed.Length <= MaxLength ? scrubbed : scrubbed[..MaxLength];
    }

    // A name of three characters or more is redacted wherever it appears. A shorter one takes a
    // boundary on each side, so "Al" is not taken out of a longer word that happens to contain it.
    private static Regex NamePattern(string name)
    {
        // The account name can reach the trainer's output as it is, or escaped for a URI or a query
        // string. Every form goes, whatever the case.
        var forms = new[] { name, name.Replace(" ", "%20", StringComparison.Ordinal), name.Replace(' ', '+'), Uri.EscapeDataString(name) }
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(form => form.Length).ToArray();
        // For "ab cd" the forms are "ab cd", "ab%20cd" and "ab+cd"; the escaped form drops as a
        // duplicate of the %20 one. Longest first means that where one form begins another, the
        // longer one matches whole.
        var alternation = "(?:" + string.Join('|', forms.Select(Regex.Escape)) + ")";
        // The length test uses the name itself, not its escaped forms.
        var pattern = name.Length >= 3 ? alternation : @"(?<![\p{L}\p{N}])" + alternation + @"(?![\p{L}\p{N}])";
        return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>The marks the rules insert, captured so a split keeps them.</summary>
    [GeneratedRegex("(" + PathMark + "|" + KeyMark + "|" + SecretMark + "|" + NameMark + ")")]
    private static partial Regex Marks();

    // An armored key is excluded rather than caught by the long run of Base64 it is built from.
    [GeneratedRegex(@"-----BEGIN [A-Z0-9 ]+-----[\s\S]*?(?:-----END [A-Z0-9 ]+-----|\z)", RegexOptions.None)]
    private static partial Regex PemBlock();

    [GeneratedRegex(@"rpa_[A-Za-z0-9]{8,}")]
    private static partial Regex RunPodApiKeyValue();

    // "Access-Key-ID", one word or three, with either separator.
    [GeneratedRegex(@"(?<lead>(?i:password|passphrase|secret|token|api[_-]?key|private[_-]?key|licen[cs]e[_-]?key|access[\s_-]*key(?:[\s_-]*id)?|access[_-]?token)\s*[:=]\s*)(?<val>[^\s""',;]+)")]
    private static partial Regex LabelledSecret();

    [GeneratedRegex(@"(?i:\bfile:/)[^""<>|\r\n]*")]
    private static partial Regex FileUri();

    [GeneratedRegex(@"""(?<path>(?:/|[A-Za-z]:[\\/]|\\\\)[^""\r\n]*)""")]
    private static partial Regex DoubleQuotedPath();

    [GeneratedRegex(@"'(?<path>(?:/|[A-Za-z]:[\\/]|\\\\)[^\r\n]*)'")]
    private static partial Regex SingleQuotedPath();

    // This runs before WindowsPath, which must not read the tail of \\?\C:\work as a path of its own.
    [GeneratedRegex(@"\\\\[?.]\\(?:[A-Za-z]:\\)?(?:(?![A-Za-z]:[\\/])[^""<>|:\r\n])*")]
    private static partial Regex ExtendedPath();

    [GeneratedRegex(@"\\\\(?:(?![A-Za-z]:[\\/])[^""<>|:\r\n])+")]
    private static partial Regex UncPath();

    /// <summary>
    /// Stops at a colon or before another drive path begins, so "C:\a;D:\b" becomes two marks
    /// instead of taking the "D" and leaving ":\b" behind.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z]:\\(?:(?![A-Za-z]:[\\/])[^""<>|:\r\n])*")]
    private static partial Regex WindowsPath();

    [GeneratedRegex(@"(?<![\w+.\-])[A-Za-z]:/(?!/)(?:(?![A-Za-z]:[\\/])[^""<>|:\r\n])*")]
    private static partial Regex ForwardSlashDrivePath();

    /// <summary>
    /// Needs a slash, a segment and another slash, with no word character or colon just before:
    /// "/tmp/run.log" is taken, while "/tmp" and "a/b" are not.
    /// </summary>
    [GeneratedRegex(@"(?<![\w:])/(?:[^/""<>|:*?\r\n]+/)+[^/""<>|:*?\r\n]*")]
    private static partial Regex PosixPath();

    // A tail that repeats nothing but a key's own characters goes away.
    [GeneratedRegex(@"[A-Za-z0-9+/]{40,}={0,2}")]
    private static partial Regex Base64Blob();

    /// <summary>
    /// Base64Blob has already taken any run of 40 or more hex digits, so only whole-word runs of 32
    /// to 39 reach this rule.
    /// </summary>
    [GeneratedRegex(@"\b[0-9a-fA-F]{32,}\b")]
    private static partial Regex HexBlob();

}
