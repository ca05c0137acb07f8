/*
 * Appends timestamped, redacted lines about this process's launch and setup stages to a plain-text
 * file beside the crash reports. Each record method builds a list of messages and hands it to
 * Append. Under a lock, Append stamps every message with one shared time, the process kind, the
 * pid, a session tag and the product version, then redacts and caps each line before adding it to
 * the file. A write that would take the file past its cap first moves the current contents to a
 * single rolled file. Write failures are swallowed and show only in Append's result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DradeDor.Onboarding;
using Calletec.Core;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Diagnostics;

/// <summary>
/// A small, local record of this process alone: its launch, its profile rung and its setup stages,
/// written beside the crash reports.
/// </summary>
/// <remarks>
/// It is a plain-text file rather than a row in the job journal, rolled once it passes its cap.
/// </remarks>
public sealed class StartupLog : IStartupLog
{
    internal const string FileName = "startup.log";

    internal const string RolledFileName = "startup.1.log";

    /// <summary>Two files of this size: up to half a megabyte at rest.</summary>
    internal const long CapBytes = 256 * 1024;

    /// <summary>A line's length cap, in characters.</summary>
    internal const int MaxLineChars = 2000;

    internal const string CutMark = " [cut]";

    // A floor, so a caller cannot configure a file smaller than one line could be written into.
    private const long MinimumCapBytes = 32000;

    /// <summary>
    /// An IOException is retried for up to three attempts in total, 25 ms apart, so a single line
    /// waits at most about 50 ms.
    /// </summary>
    private const int WriteAttempts = 3;
    private const int RetryDelayMilliseconds = 25;

    private readonly string _folder;
    private readonly TimeProvider _clock;
    private readonly Calletec.Telemetry.Redaction.CrashLogRedactor _redactor;
    private readonly long _capBytes;
    private readonly bool _worker;
    /// <summary>
    /// The tag is the first 8 hex characters of a new GUID, which lets a reader tell apart the
    /// lines from separate StartupLog instances.
    /// </summary>
    private readonly string _session = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// The lock serialises writers within this process; writers in other processes are met by the
    /// retries in TryAppend.
    /// </summary>
    private readonly Lock _gate = new();

    /// <param name="paths">The journal's own positional root, and so exactly where a crash report looks, by construction.</param>
    public StartupLog(IAppDataPaths paths, TimeProvider clock, Calletec.Telemetry.Redaction.CrashLogRedactor? redactor = null)
        : this(TechnicalRecord.FolderFor(paths), clock, redactor, CapBytes, IsWorkerProcess())
    {
    }

    /// <summary>Construction a test can direct and observe without reaching into the shared location an override selects.</summary>
    internal StartupLog(
        string folder, TimeProvider clock, Calletec.Telemetry.Redaction.CrashLogRedactor? redactor,
        long capBytes, bool worker)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(clock);
        // A cap below 32000 throws, and the default of 262144 passes.
        ArgumentOutOfRangeException.ThrowIfLessThan(capBytes, MinimumCapBytes);
        _folder = folder;
        _clock = clock;
        // A null redactor falls back to the one for the current user.
        _redactor = redactor ?? Calletec.Telemetry.Redaction.CrashLogRedactor.ForCurrentUser();
        _capBytes = capBytes;
        _worker = worker;
    }

    public string FilePath => Path.Combine(_folder, FileName);

    internal string RolledFilePath => Path.Combine(_folder, RolledFileName);

    public void RecordLaunch(
        ProfileResolution? profile, HonouredOverrideSet honoured = default)
    {
        // Every environment override this process honours is named here, or that none is.
        var messages = new List<string> { "Started.", honoured.Line() };
        if (profile is null)
        {
            // This process did not resolve the profile ladder; saying so is the honest record.
            messages.Add("Profile rung: not resolved through the profile ladder in this process.");
        }
        else
        {
            // The rung is formatted with the invariant culture, so the line reads the same on
            // every machine.
            messages.Add(string.Create(
                CultureInfo.InvariantCulture, $"Profile rung: {profile.Rung}."));
            if (profile.Migrations.Count == 0)
            {
                // Says "none", rather than omitting the line.
                messages.Add("Migrations: none.");
            }
            else
            {
                // One line is written per migration, in the order given.
                messages.AddRange(profile.Migrations.Select(Describe));
            }
        }
        Append(messages);
    }

    public void RecordStageStarted(PreparingStage stage) =>
        Append([string.Create(
            CultureInfo.InvariantCulture,
            $"Setup stage started: {StageName(stage)}.")]);

    public void RecordStageEnded(PreparingStage stage, SetupStageOutcome outcome, TimeSpan took) =>
        Append([string.Create(
            CultureInfo.InvariantCulture,
            $"Setup stage ended: {StageName(stage)}, {OutcomeName(outcome)}, took {took:c}.")]);

    /// <summary>The launching process already decided, and a child inherits it: there is no other fact to consult.</summary>
    internal static bool IsWorkerProcess() =>
        string.Equals(
            Environment.GetEnvironmentVariable("CALLETEC_TELEMETRY_SERVICE"),
            "calletec.worker",
            StringComparison.Ordinal);

    /// <summary>
    /// Fixed names keep the log words stable, and any value not listed prints as "unknown".
    /// </summary>
    private static string StageName(PreparingStage stage) => stage switch
    {
        PreparingStage.Certifying => "Certifying",
        PreparingStage.ChoosingTheStore => "ChoosingTheStore",
        PreparingStage.InstallingTheTools => "InstallingTheTools",
        PreparingStage.StagingTheModels => "StagingTheModels",
        PreparingStage.Ready => "Ready",
        _ => "unknown",
    };

    private static string OutcomeName(SetupStageOutcome outcome) => outcome switch
    {
        SetupStageOutcome.Done => "done",
        SetupStageOutcome.Stopped => "stopped",
        SetupStageOutcome.Threw => "threw",
        SetupStageOutcome.Closed => "closed",
        _ => "unknown",
    };

    /// <summary>Returns true only when every message reached the disk, so a caller may decline to claim otherwise.</summary>
    private bool Append(IReadOnlyList<string> messages)
    {
        try
        {
            // The lock covers directory creation and every write, so one record's lines stay
            // together within this process.
            lock (_gate)
            {
                Directory.CreateDirectory(_folder);
                // One timestamp is taken for the whole record, so all of its lines carry the same
                // time.
                DateTimeOffset now = _clock.GetUtcNow();
                bool allWritten = true;
                foreach (string message in messages)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(Line(now, message) + Environment.NewLine);
                    // With &=, a failed line does not stop the later lines from being tried, and
                    // the result is false if any one of them failed.
                    allWritten &= TryAppend(bytes);
                }
                return allWritten;
            }
        }
        // A record that could not be made is not a startup failure.
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return false;
        }
    }

    private static string Describe(ProfileMigration migration)
    {
        string outcome = migration.Succeeded ? "done" : "failed";
        string suffix = string.IsNullOrWhiteSpace(migration.Detail)
            ? string.Empty
            : ": " + migration.Detail.TrimEnd('.', ' ');
        return string.Create(
            CultureInfo.InvariantCulture, $"Migration {migration.Kind}: {outcome}{suffix}.");
    }

    private string Line(DateTimeOffset now, string message)
    {
        // The timestamp is in UTC to the millisecond, with a literal Z, formatted with the
        // invariant culture.
        string timestamp = now.UtcDateTime.ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        string line = string.Create(
            CultureInfo.InvariantCulture,
            $"{timestamp} {(_worker ? "worker" : "gui")} pid={Environment.ProcessId} session={_session} {ProductInfo.Version} | {message}");

        // Redacted, keeping file names; a line is one record, so an embedded line break is
        // folded into a space rather than starting another.
        string body = _redactor.RedactKeepingFileNames(line).ReplaceLineEndings(" ");
        // The cap counts characters, not bytes: a 2500-character body keeps its first 2000
        // characters and gains " [cut]", for 2006 characters in all.
        return body.Length <= MaxLineChars ? body : body[..MaxLineChars] + CutMark;
    }

    /// <summary>
    /// Appends to the file, rolling it first if the write would then be past the cap. Retried,
    /// because another process may hold the file for a moment.
    /// </summary>
    private bool TryAppend(byte[] bytes)
    {
        // One write larger than the cap can never fit, however often the file rolls.
        if (bytes.Length > _capBytes)
            return false;

        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // FileShare.Read lets others read the file while it is open; a second writer gets
                // an IOException and falls into the retry.
                using var stream = new FileStream(
                    FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                // With the 262144-byte cap, a 262000-byte file and a 200-byte line, the roll runs
                // first, and the line then starts the emptied file.
                if (stream.Length + bytes.Length > _capBytes) Roll(stream);
                // Seeking to the end appends after any existing content, and after a roll the end
                // is position 0.
                stream.Seek(0, SeekOrigin.End);
                stream.Write(bytes);
                return true;
            }
            catch (IOException) when (attempt < WriteAttempts)
            {
                // On the last attempt the filter no longer matches, so the IOException escapes to
                // Append's catch, and the record reports false.
                Thread.Sleep(RetryDelayMilliseconds);
            }
        }
    }

    private void Roll(FileStream current)
    {
        // Read through the handle already open.
        current.Position = 0;
        // FileMode.Create replaces any earlier rolled file, so only the contents from the latest
        // roll survive.
        using (var older = new FileStream(
            RolledFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
        {
            current.CopyTo(older);
        }
        // The current file is truncated only after the copy has finished, so if the copy throws,
        // the current file keeps its contents.
        current.SetLength(0);
    }
}
