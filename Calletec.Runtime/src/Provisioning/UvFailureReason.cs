/*
 * Turns a failed install tool's exit code, standard error and standard output into a
 * UvFailureCause and a one-line reason, and writes the runtime's own notes that those readers look
 * for. The runtime puts its notes into standard error through ToolStoppedLine, ToolNotStartedLine
 * and InstallNotPreparedLine. Classify and LooksStopped check for those notes first and only then
 * fall back to the exit code and to phrase matching on storage, network and missing wheels. From
 * chooses the reason line separately: a missing wheel first, then the last marked cause with its
 * continuation lines, then the last line outside a footnote. Everything is static and shares no
 * mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calletec.Runtime.Provisioning;

/// <summary>Reads what a failed install tool wrote and turns it into a cause and a one-line reason.</summary>
/// <remarks>
/// <para>
/// The notes below are the lines the runtime itself writes into a tool's standard error when it stops the tool, cannot start it, or cannot
/// prepare the install. None of the tool's own messages carry them, so they can be told apart from the tool's report.
/// </para>
/// </remarks>
public static class UvFailureReason
{
    /// <summary>Carried by a tool that died on a signal from outside it: Control-C, a timeout, an out-of-memory kill, a crash.</summary>
    public const string ToolStoppedNote = "calletec: the install tool stopped before it finished";

    /// <summary>Carried by a tool that the runtime could not start: the file is missing, is not runnable on this platform, or is not ours
    /// to run.</summary>
    public const string ToolNotStartedNote = "calletec: the install tool could not be started";

    /// <summary>Carried by an install that could not be prepared, because the file that says what to install could not be read.</summary>
    public const string InstallNotPreparedNote = "calletec: the install could not be prepared";

    /// <summary>Carried by a tool that could not write what it downloads because the volume is full or the account is over its quota.</summary>
    public const string StorageFullNote = "calletec: the volume is full or over its quota";

    /// <summary>Opens the line of <see cref="InstallNotPreparedLine"/> that carries the file.</summary>
    private const string PreparationFilePrefix = "calletec: the file was ";

    /// <summary>The mark the report puts before the cause of a failure.</summary>
    private const string CauseMarker = "╰─▶";

    /// <summary>The mark the report puts on a line that links one cause to the next.</summary>
    private const string LinkMarker = "├─▶";

    /// <summary>The mark that opens the report's summary line of a failure.</summary>
    private const string SummaryMarker = "×";

    /// <summary>The line that names a distribution with no wheel for this platform, with the example tag when the report gives one.</summary>
    private static readonly Regex NoMatchingWheel = new(
        @"(?<dist>[^\s`]+) has no wheels with a matching platform tag(?: \(e\.g\., `(?<tag>[^`]+)`\))?",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>Footnote lines in the reports (<c>help:</c> and <c>hint:</c>). They are not part of the failure - closing a footnote stops a
    /// marked line from being taken for content.</summary>
    private const string HelpMarker = "help:";

    /// <summary>
    /// Read together with HelpMarker by IsFootnote, which compares both case-insensitively at the
    /// start of a trimmed line.
    /// </summary>
    private const string HintMarker = "hint:";

    /// <summary>The phrases the reports use when the storage under them is full or over its quota, the operating system's words among them.
    /// A failure carrying one is a space problem.</summary>
    private static readonly string[] StorageFullPhrases =
    {
        // POSIX - out of room, and out of the account's share.
        "No space left on device", "Disk quota exceeded",

        // Windows
        "There is not enough space on the disk", "The disk is full",

        // The kernel's own names for it.
        "ENOSPC", "EDQUOT"
    };

    /// <summary>The phrases for storage the operating system would not write to.</summary>
    private static readonly string[] StorageUnwritablePhrases =
    {
        // POSIX - a volume mounted read-only, or a drive that is gone.
        "Read-only file system", "Input/output error"
    };

    /// <summary>POSIX's own names for a volume the kernel would not write to. Word-bounded, so a package or a path that merely contains one
    /// cannot match.</summary>
    private static readonly Regex UnwritableNames = new(@"\b(?:EROFS|EIO)\b", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>The report's ways of saying the network could not be reached: a request that failed, a name that would not resolve, nothing
    /// answering, or a certificate that could not be validated.</summary>
    private static readonly string[] NetworkPhrases =
    {
        // A request that gave up
        "Request failed after",

        // A name that would not resolve
        "error sending request", "dns error", "failed to lookup address", "No such host is known",
        "Name or service not known", "Temporary failure in name resolution",

        // Nothing answering on the port, and the timeouts in between
        "tcp connect error", "actively refused", "Connection refused", "Connection reset",
        "forcibly closed by the remote host", "Network is unreachable", "unreachable network", "network timeout",
        "operation timed out",

        // Nothing to validate the server's certificate against
        "invalid peer certificate", "certificate verify failed", "CERTIFICATE_VERIFY_FAILED"
    };

    /// <summary>The line the runtime writes for a tool it stopped.</summary>
    public static string ToolStoppedLine(int exitCode) => $"{ToolStoppedNote} (exit code {exitCode}).";

    /// <summary>The line the runtime writes for a tool it could not start.</summary>
    public static string ToolNotStartedLine(string detail) => ToolNotStartedNote + ": " + detail;

    /// <summary>The lines the runtime writes for an install it could not prepare: the reason, and the file on the line after it.</summary>
    public static string InstallNotPreparedLine(string path, string detail) =>
        InstallNotPreparedNote + ": " + detail + Environment.NewLine + PreparationFilePrefix + path;

    /// <summary>The file named by <see cref="InstallNotPreparedLine"/> in a standard error, or <c>null</c> when it names none.</summary>
    public static string? PreparationFile(string? standardError)
    {
        // Null or empty text names no file, so nothing is split.
        if (string.IsNullOrEmpty(standardError))
        {
            return null;
        }

        // TrimEntries also drops the carriage return that Environment.NewLine leaves on Windows,
        // so the prefix check works on both platforms; it trims spaces at either end of the path
        // too.
        foreach (string line in standardError.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The first matching line wins. For example, InstallNotPreparedLine("req.txt",
            // "denied") writes a second line "calletec: the file was req.txt", and this returns
            // "req.txt".
            if (line.StartsWith(PreparationFilePrefix, StringComparison.Ordinal))
            {
                return line.Substring(PreparationFilePrefix.Length);
            }
        }

        return null;
    }

    /// <summary>The cause of a failed run, from its exit code and what it wrote.</summary>
    public static UvFailureCause Classify(int exitCode, string? standardError, string? standardOutput)
    {
        // A zero exit is never classified as a failure, whatever the outputs say.
        if (exitCode == 0)
        {
            return UvFailureCause.Unknown;
        }

        // A tool that never ran cannot have produced any report of its own, so this note outranks
        // every phrase below it.
        if (Carries(standardError, ToolNotStartedNote))
        {
            return UvFailureCause.ToolNotStarted;
        }

        // Full storage is checked before the preparation note, so a preparation failure that
        // mentions ENOSPC is reported as StorageFull.
        if (Carries(standardError, StorageFullNote) || MentionsFullStorage(standardError) || MentionsFullStorage(standardOutput))
        {
            return UvFailureCause.StorageFull;
        }

        if (Carries(standardError, InstallNotPreparedNote))
        {
            return UvFailureCause.InstallNotPrepared;
        }

        // Both flags are computed over both streams before any decision, because the storage check
        // below needs the network flag.
        bool unwritable = MentionsUnwritableStorage(standardError) || MentionsUnwritableStorage(standardOutput);
        bool network = MentionsNetwork(standardError) || MentionsNetwork(standardOutput);
        // Unwritable storage wins only when no network phrase appears and nothing shows a stop.
        // For example, exit 1 with "Read-only file system" gives StorageUnwritable, but exit 137
        // with the same text falls through and LooksStopped reports ToolStopped.
        if (unwritable && !network && !WasSeenStopped(exitCode, standardError))
        {
            return UvFailureCause.StorageUnwritable;
        }

        // For a positive exit code outside 129–192, this is false only when one of the outputs
        // carries the tool's own error lines. So a network phrase reaches the check below only
        // inside a real tool report.
        if (LooksStopped(exitCode, standardError, standardOutput))
        {
            return UvFailureCause.ToolStopped;
        }

        if (network)
        {
            return UvFailureCause.Network;
        }

        // The wheel check comes last, and it searches standard error before standard output.
        return MissingPlatformDistribution(standardError, standardOutput) == null
            ? UvFailureCause.Unknown
            : UvFailureCause.PlatformArtefactMissing;
    }

    /// <summary>The distribution a failure names as having no wheel for this platform, or <c>null</c> when the report does not carry
    /// one.</summary>
    public static string? MissingPlatformDistribution(string? standardError, string? standardOutput) =>
        MatchNoWheel(standardError)?.Groups["dist"].Value ?? MatchNoWheel(standardOutput)?.Groups["dist"].Value;

    /// <summary>The <see cref="NoMatchingWheel"/> match in <paramref name="text"/>, read up to its first footnote, or <c>null</c> when it
    /// does not carry one.</summary>
    private static Match? MatchNoWheel(string? text)
    {
        // Whitespace-only text carries no match, so the caller falls back to the other stream or
        // to the generic reason.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Lines are joined with spaces so that a message wrapped across lines still matches as one
        // sentence. Reading stops at the first help: or hint: line, so a distribution named only
        // in a footnote is not taken.
        string scoped = string.Join(' ', text
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .TakeWhile(line => !IsFootnote(line)));

        Match match = NoMatchingWheel.Match(scoped);
        return match.Success ? match : null;
    }

    /// <summary>Whether a line is one of the report's footnotes (<c>help:</c> / <c>hint:</c>).</summary>
    private static bool IsFootnote(string line) => line.StartsWith(HelpMarker, StringComparison.OrdinalIgnoreCase) ||
                                                  line.StartsWith(HintMarker, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a non-zero exit looks like the tool was stopped from outside rather than failing on its own.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The runtime's own notes decide first. Then the exit code: POSIX reports a signal as <c>128 + signal</c> (130 for Control-C, 139 for
    /// SIGSEGV), and Windows reports NTSTATUS codes such as <c>0xC000013A</c> (Control-C), which are negative as signed 32-bit integers.
    /// </para>
    /// <para>
    /// Otherwise the tool counts as stopped when neither output carries a line of its own error report.
    /// </para>
    /// </remarks>
    public static bool LooksStopped(int exitCode, string? standardError, string? standardOutput)
    {
        // A clean exit is never a stop, even if a note is present.
        if (exitCode == 0)
        {
            return false;
        }

        // The runtime's stop note decides before the exit code is read.
        if (Carries(standardError, ToolStoppedNote))
        {
            return true;
        }

        // When the runtime could not start or prepare the tool, the failure is the runtime's own
        // and not a stop, whatever the exit code is.
        if (Carries(standardError, ToolNotStartedNote) || Carries(standardError, InstallNotPreparedNote))
        {
            return false;
        }

        // The range 129–192 is 128 plus signals 1 to 64, so 130 and 137 count as stops, while 128
        // and 193 do not.
        if (exitCode > 128 && exitCode <= 192)
        {
            return true;
        }

        // A negative code covers every NTSTATUS value with the high bit set, not only the
        // Control-C code.
        if (exitCode < 0)
        {
            return true;
        }

        // Silence counts as a stop. If neither output has an error, summary or cause line,
        // including when both are empty, the tool is taken to have been cut off.
        return !HasToolsOwnLastWord(standardError) && !HasToolsOwnLastWord(standardOutput);
    }

    /// <summary>Whether the runtime's note or a signal exit code shows the tool was stopped.</summary>
    private static bool WasSeenStopped(int exitCode, string? standardError)
    {
        // This uses the same 129–192 window as LooksStopped, but unlike it, a negative code or a
        // silent tool does not count here. A storage message from a tool that merely went quiet
        // can therefore still classify as unwritable.
        return Carries(standardError, ToolStoppedNote) ||

            // Without a note, an exit code of 128 + signal decides.
            (exitCode > 128 && !(exitCode > 192));
    }

    /// <summary>Whether a report carries one of the notes the runtime writes.</summary>
    private static bool Carries(string? text, string note)
    {
        // The match is ordinal and case-sensitive, because the notes are written by this class
        // word for word. Null text carries nothing.
        return text != null && text.Contains(note, StringComparison.Ordinal);
    }

    /// <summary>
    /// A plain case-insensitive substring test, unlike the word-bounded UnwritableNames, so
    /// "enospc" matches anywhere in the text.
    /// </summary>
    private static bool MentionsFullStorage(string? text)
    {
        return text != null && Array.Exists(StorageFullPhrases,
            phrase => text.Contains(phrase, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The storage cause a text shows by itself: full, unwritable, or <see cref="UvFailureCause.Unknown"/> when it shows
    /// neither.</summary>
    public static UvFailureCause StorageCauseIn(string? text) =>
        MentionsFullStorage(text) ? UvFailureCause.StorageFull :
        MentionsUnwritableStorage(text) ? UvFailureCause.StorageUnwritable :
        UvFailureCause.Unknown;

    /// <summary>Whether a report carries one of the operating system's words for storage it could not write to: read-only, or a drive that
    /// is gone, spelled out or by its POSIX name.</summary>
    private static bool MentionsUnwritableStorage(string? text)
    {
        // The spelled-out phrases match case-insensitively as substrings, while the POSIX names go
        // through a case-sensitive, word-bounded regex. A match that runs past its one-second
        // timeout throws rather than returning false.
        return text != null && (Array.Exists(StorageUnwritablePhrases,
                phrase => text.Contains(phrase, StringComparison.OrdinalIgnoreCase)) ||
                                UnwritableNames.IsMatch(text));
    }

    /// <summary>
    /// Any one phrase from the list is enough, matched case-insensitively anywhere in the text,
    /// which may span several lines.
    /// </summary>
    private static bool MentionsNetwork(string? text)
    {
        return text != null && Array.Exists(NetworkPhrases,
            phrase => text.Contains(phrase, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Empty or whitespace text has no report in it, which LooksStopped reads as silence.
    /// </summary>
    private static bool HasToolsOwnLastWord(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Every line is scanned, not just the last one, and a single qualifying line is enough.
        foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A line counts when it starts with "error" in any case, opens with the summary mark,
            // or contains the cause mark anywhere.
            if (line.StartsWith("error", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("×", StringComparison.Ordinal) ||
                line.Contains(CauseMarker, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The one line of actionable content out of a failed tool's output: standard error first, then standard output when standard error
    /// is empty.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A distribution with no wheel for this platform is reported by name. Otherwise the answer is the last cause the tool marked, joined
    /// with the lines that continue it; a report with no such mark falls back to its last line that is not part of a footnote.
    /// </para>
    /// </remarks>
    public static string From(string? standardError, string? standardOutput)
    {
        // Only one stream is read. Standard output is used only when standard error is empty once
        // trimmed, so the two are never mixed.
        string report = (standardError ?? string.Empty).Trim();
        if (report.Length == 0)
        {
            report = (standardOutput ?? string.Empty).Trim();
        }

        // TrimEntries and RemoveEmptyEntries drop blank lines and carriage returns before any
        // index is taken.
        string[] lines = report.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0)
        {
            // When both streams are empty or whitespace, the reason is an empty string.
            return string.Empty;
        }

        // A missing platform wheel is shortened to the distribution's name and the example tag, rather than passed on in the report's own
        // words.
        Match? noMatchingWheel = MatchNoWheel(report);
        // MatchNoWheel runs on the chosen stream only, and it reads up to that stream's first
        // footnote.
        if (noMatchingWheel != null)
        {
            // The tag group is optional. For example, "foo has no wheels with a matching platform
            // tag (e.g., `win_amd64`)" becomes "foo has no wheel for this platform (win_amd64)."
            string tags = noMatchingWheel.Groups["tag"].Success ? " (" + noMatchingWheel.Groups["tag"].Value + ")" : string.Empty;
            return noMatchingWheel.Groups["dist"].Value + " has no wheel for this platform" + tags + ".";
        }

        // The last line of a report may be whatever the tool and its parent wrote after the fact, so the last marked cause is preferred.
        int marked = LastIndexOf(lines, CauseMarker);
        // A line counts as marked when it contains the cause mark anywhere, so an indented or
        // prefixed cause is found too.
        if (marked >= 0)
        {
            // A cause continues on the lines after the `╰─▶` down to the block's next mark, so the answer is the cause joined up.
            List<string> chain = new List<string> { After(lines[marked], CauseMarker) };
            // For example, the lines "╰─▶ failed to write", "to disk" and "help: free space" give
            // "failed to write to disk", because the help line is marked and ends the chain.
            for (int i = marked + 1; i < lines.Length; i++)
            {
                if (IsMarked(lines[i]))
                {
                    break;
                }

                chain.Add(lines[i]);
            }

            return string.Join(' ', chain).Trim();
        }

        // This fallback runs only when no cause mark exists. It walks up from the bottom, skipping
        // every line that sits under a help: or hint: line.
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            if (!IsHelp(lines, i))
            {
                return lines[i];
            }
        }

        // This is reached only when every line belongs to a footnote, and then the last line is
        // returned anyway.
        return lines[lines.Length - 1];
    }

    /// <summary>The highest line of <paramref name="lines"/> that carries <paramref name="marker"/>, or <c>-1</c>.</summary>
    private static int LastIndexOf(string[] lines, string marker)
    {
        // The search runs from the bottom, so the cause nearest the end of the report wins when
        // there are several.
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            if (lines[i].Contains(marker, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Whether a line opens or belongs to a failure block - a cause, a link, a summary, or a footnote - rather than being part of a
    /// cause's prose.</summary>
    private static bool IsMarked(string line) =>
        line.Contains(CauseMarker, StringComparison.Ordinal) ||
        line.Contains(LinkMarker, StringComparison.Ordinal) ||
        line.StartsWith("×", StringComparison.Ordinal) ||
        IsFootnote(line);

    /// <summary>Whether the line at <paramref name="index"/> belongs to a footnote: the nearest marked line at or above it is a
    /// <c>help:</c> or <c>hint:</c> line.</summary>
    /// <remarks>A footnote answers the failure rather than stating it, so it is not passed on as the tool's answer.</remarks>
    private static bool IsHelp(string[] lines, int index)
    {
        // The walk upward stops at the first marked line. For example, with "× Failed", "help: try
        // X" and "more advice", index 2 climbs to the help line and gives true, while index 0 is a
        // summary and gives false, so From returns "× Failed".
        for (int i = index; i >= 0; i--)
        {
            if (IsFootnote(lines[i]))
            {
                return true;
            }

            if (IsMarked(lines[i]))
            {
                return false;
            }
        }

        // A line with no marked line above it is ordinary output and not a footnote.
        return false;
    }

    /// <summary>The part of a line after its first <paramref name="marker"/>, trimmed, or the line when it carries none.</summary>
    private static string After(string line, string marker)
    {
        // Only the first occurrence of the marker is cut, and text before the marker is dropped.
        int at = line.IndexOf(marker, StringComparison.Ordinal);
        return at >= 0 ? line.Substring(at + marker.Length).Trim() : line;
    }
}
