/*
 * Crash reporting on this computer: a fault becomes one redacted text report in the technical
 * record folder, beside startup.log. The reporter also takes the process-wide backstops (faults
 * no thread handled, and faulted tasks nobody observed). Sending a report anywhere is the
 * separate CrashReportDispatch, and only with the owner's consent and a DSN.
 */
using System.Globalization;
using System.Text;
using Calletec.Telemetry;
using Calletec.Telemetry.Redaction;

namespace DradeDor.Diagnostics;

/// <summary>Which kind of GUI failure a message is about.</summary>
public enum GuiFailureKind
{
    /// <summary>The app failed before its window was up.</summary>
    Startup,
    /// <summary>The app failed after it had started.</summary>
    Runtime,
}

/// <summary>Whether the GUI has finished starting; a failure before that is a start-up failure.</summary>
public static class GuiStartupPhase
{
    private static int _complete;

    /// <summary>True once the app's start-up wiring has run.</summary>
    public static bool IsComplete => Volatile.Read(ref _complete) != 0;

    /// <summary>The kind of a failure that happens now.</summary>
    public static GuiFailureKind FailureKind => IsComplete ? GuiFailureKind.Runtime : GuiFailureKind.Startup;

    /// <summary>Marks start-up complete.</summary>
    public static void Complete() => Volatile.Write(ref _complete, 1);
}

/// <summary>Writes crash reports as files in one folder.</summary>
public sealed class FileCrashSink
{
    public FileCrashSink(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Folder = folder;
    }

    /// <summary>The folder the reports are written to.</summary>
    public string Folder { get; }

    /// <summary>The technical record folder of the default data root.</summary>
    public static FileCrashSink Default() => new(TechnicalRecord.FolderFor(DefaultDataRoot()));

    /// <summary>
    /// The default data root, <c>&lt;local application data&gt;/Calletec</c>, which the crash
    /// reporter knows before any service exists.
    /// </summary>
    internal static string DefaultDataRoot() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Calletec");

    /// <summary>Writes <paramref name="text"/> as a new report; false when it could not be written.</summary>
    public bool TryWrite(string fileName, string text)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, fileName), text);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }
}

/// <summary>Saves redacted crash reports on this computer.</summary>
public sealed class CrashReporter
{
    private readonly FileCrashSink _sink;
    private readonly CrashLogRedactor _redactor;
    private readonly TimeProvider _clock;
    private int _installed;

    public CrashReporter(FileCrashSink sink, CrashLogRedactor? redactor = null, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _sink = sink;
        _redactor = redactor ?? CrashLogRedactor.ForCurrentUser();
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>The folder the reports go to.</summary>
    public string Folder => _sink.Folder;

    /// <summary>
    /// Saves one redacted report of <paramref name="fault"/>, saying where it was caught; true
    /// when the report reached the disk. Never throws.
    /// </summary>
    public bool Report(Exception fault, string where)
    {
        try
        {
            var now = _clock.GetUtcNow();
            var text = new StringBuilder()
                .Append("Calletec crash report").Append('\n')
                .Append("Recorded (UTC): ").Append(now.ToString("o", CultureInfo.InvariantCulture)).Append('\n')
                .Append("Caught: ").Append(where).Append('\n')
                .Append("Kind: ").Append(GuiStartupPhase.FailureKind).Append('\n')
                .Append('\n')
                .Append(fault).Append('\n')
                .ToString();
            var name = string.Create(CultureInfo.InvariantCulture,
                $"crash-{now.UtcDateTime:yyyyMMdd'T'HHmmssfff'Z'}-{Guid.NewGuid().ToString("N")[..6]}.log");
            return _sink.TryWrite(name, _redactor.RedactKeepingFileNames(text));
        }
        catch (Exception)
        {
            // A reporter that throws would turn one fault into two.
            return false;
        }
    }

    /// <summary>
    /// Reports faults no thread handled and faulted tasks nobody observed, for the rest of the
    /// process. Installing twice changes nothing.
    /// </summary>
    public CrashReporter InstallProcessHandlers()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 0)
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception fault)
                {
                    Report(fault, "AppDomain.UnhandledException" + (e.IsTerminating ? ", the process is ending" : string.Empty));
                }
            };
            TaskScheduler.UnobservedTaskException += (_, e) =>
                Report(e.Exception, "TaskScheduler.UnobservedTaskException");
        }
        return this;
    }
}

/// <summary>Sends one crash report out of the computer.</summary>
public interface ICrashReportSender
{
    void Send(Exception fault, string dsn);
}

/// <summary>
/// Passes a fault on for sending only when the owner consented and a DSN is set; the Sentry gate
/// redacts what it sends. Never throws.
/// </summary>
public static class CrashReportDispatch
{
    private sealed class SentrySender : ICrashReportSender
    {
        public void Send(Exception fault, string dsn) => SentryCrashGate.Capture(fault, dsn);
    }

    private static readonly ICrashReportSender Sentry = new SentrySender();

    /// <summary>True when the report was handed to a sender.</summary>
    public static bool Send(Exception fault, bool consent, string? dsn, ICrashReportSender? sender = null)
    {
        ArgumentNullException.ThrowIfNull(fault);
        if (!SentryCrashGate.ShouldAttach(consent, dsn))
        {
            return false;
        }
        try
        {
            (sender ?? Sentry).Send(fault, dsn!);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
