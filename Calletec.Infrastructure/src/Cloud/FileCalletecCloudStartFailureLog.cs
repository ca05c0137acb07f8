/*
 * Appends one line per refused cloud start to diagnostics/cloud-start.log under the app data root.
 * Each Record call builds the line first, then under the lock creates the folder, trims the file
 * if it has reached the cap, and appends. Kinds and reference ids go through Code and the reason
 * through CalletecCloudStartFailure.SafeReason before they are written. IO and access errors are
 * swallowed so that logging cannot fail the caller.
 */
using System.Globalization;
using System.Text;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Journal;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Bounded plain-text trace of cloud start refusals. Append-mostly
/// and self-trimming; never carries a token.
/// </summary>
public sealed class FileCalletecCloudStartFailureLog : ICalletecCloudStartFailureLog
{
    public const string FileName = "cloud-start.log";

    /// <summary>
    /// The cap is checked before each append, so the file can pass 64 KiB by the newest line until
    /// the next Record trims it.
    /// </summary>
    internal const long CapBytes = 64 * 1024;

    readonly string _folder;
    readonly TimeProvider _clock;
    readonly Lock _gate = new();

    public FileCalletecCloudStartFailureLog(IAppDataPaths paths, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _folder = Path.Combine(paths.Root, "diagnostics");
        _clock = clock ?? TimeProvider.System;
    }

    public string FilePath => Path.Combine(_folder, FileName);

    public void Record(string kind, string reason, string referenceId)
    {
        // Invariant culture keeps the timestamp format fixed; a null referenceId is written as
        // none, which Code accepts unchanged.
        string line = string.Create(CultureInfo.InvariantCulture,
            $"{_clock.GetUtcNow():yyyy-MM-ddTHH:mm:ssZ} start {Code(kind)} failed: reason={CalletecCloudStartFailure.SafeReason(reason)} reference={Code(referenceId ?? "none")}");
        try
        {
            // One lock per instance runs trim and append together, so concurrent Record calls on
            // the same instance cannot interleave a rewrite with an append.
            using (_gate.EnterScope())
            {
                Directory.CreateDirectory(_folder);
                TrimIfLarge();
                File.AppendAllText(FilePath, line + System.Environment.NewLine, Encoding.UTF8);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Best effort: a failed diagnostic write never disturbs the caller.
        }
    }

    /// <summary>
    /// Kinds and reference ids are short codes; anything else is reduced
    /// to a fixed safe label.
    /// </summary>
    static string Code(string value)
    {
        // Example: gpu-1 is kept, while an empty value, a value of 65 characters or a value such
        // as a b that contains a space becomes unknown.
        if (value.Length is 0 or > 64)
        {
            return "unknown";
        }
        foreach (char ch in value)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch is not ('-' or '_'))
            {
                return "unknown";
            }
        }
        return value;
    }

    void TrimIfLarge()
    {
        FileInfo info = new(FilePath);
        if (!info.Exists || info.Length < CapBytes)
        {
            return;
        }
        // Keeps the newer half of the lines.
        string[] all = File.ReadAllLines(FilePath, Encoding.UTF8);
        // Example: 1001 lines give a start index of 500, so the last 501 lines are kept; 1000
        // lines keep the last 500.
        File.WriteAllLines(FilePath, all[(all.Length / 2)..], Encoding.UTF8);
    }
}
