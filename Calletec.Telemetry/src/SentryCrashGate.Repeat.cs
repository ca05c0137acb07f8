using System.Reflection;
using System.Text.RegularExpressions;
using Calletec.Telemetry.Redaction;
using Sentry;
using SentryRuntime = Sentry.Protocol.Runtime;

namespace Calletec.Telemetry;

/// <summary>
/// Consent-gated crash reporting that ships nothing when there is no DSN.
///
/// While recorded consent is off, <see cref="ShouldAttach"/> is <c>false</c>, so
/// <see cref="SentrySdk"/> is never initialized and nothing is collected or sent.
/// Consent is re-checked before every send, so a withdrawal takes effect for events
/// that were already captured.
/// </summary>
public static partial class SentryCrashGate
{
    /// <summary>Environment variable that points at a Sentry DSN.</summary>
    public const string DsnEnvVar = "CALLETEC_SENTRY_DSN";

    /// <summary>JSON key used by every host to report the recorded consent.</summary>
    internal const string ConsentJsonProperty = "crashReportsConsent";

    private static readonly object Gate = new();

    /// <summary>
    /// Serialises consent reads/writes. <see cref="ConsentAllowsSend"/> runs on the
    /// Sentry transport thread while the fields are updated from other threads, and
    /// the file-stamp cache must not interleave with an update.
    /// </summary>
    private static readonly object ConsentGate = new();

    /// <summary>Recorded consent; starts off, matching the never-asked default.</summary>
    private static bool _recordedConsent;

    /// <summary>
    /// The file consent is read from before a send, or <c>null</c> to trust only the
    /// recorded value.
    /// </summary>
    private static string? _consentPath;

    /// <summary>Last-write stamp of the consent file, so a read happens only when it changed.</summary>
    private static DateTime _consentStamp;

    /// <summary>True once <see cref="_consentStamp"/> reflects an actual read.</summary>
    private static bool _consentStampKnown;

    /// <summary>True when a report may be attached: consent is on and a DSN exists.</summary>
    public static bool ShouldAttach(bool recordedConsent, string? dsn) =>
        recordedConsent && !string.IsNullOrWhiteSpace(dsn);

    /// <summary>True when the SDK has been initialised and reports are flowing.</summary>
    public static bool IsAttached => SentrySdk.IsEnabled;

    /// <summary>
    /// The DSN to use: <see cref="DsnEnvVar"/> at runtime overrides whatever was
    /// stamped in, so a build can carry none and still be pointed at Sentry.
    /// </summary>
    public static string? ReadDsn() =>
        NonBlank(Environment.GetEnvironmentVariable(DsnEnvVar)) ?? ReadStampedDsn();

    /// <summary>
    /// Applies recorded consent: initialises Sentry when it should be on and has
    /// not been; leaves it alone when it should stay on; closes it when it should
    /// be off.
    /// </summary>
    public static void Apply(bool recordedConsent, string? dsn, CrashLogRedactor? redactor = null)
    {
        // Consent is recorded before the SDK decision so the send-time check matches this call
        // even when the client is already running and is left alone.
        SetRecordedConsent(recordedConsent);
        lock (Gate)
        {
            if (!ShouldAttach(recordedConsent, dsn))
            {
                DetachLocked();
                return;
            }

            // Init runs only once per attach; a later call with a different DSN keeps the client
            // already running until a detach.
            if (SentrySdk.IsEnabled)
            {
                return;
            }

            CrashLogRedactor scrubber = redactor ?? CrashLogRedactor.ForCurrentUser();
            // The null-forgiving operator holds because ShouldAttach already rejected a blank DSN.
            SentrySdk.Init(options => Configure(options, dsn!, scrubber));
        }
    }

    /// <summary>Best-effort detach for shutdown paths.</summary>
    public static void Detach()
    {
        lock (Gate)
        {
            DetachLocked();
        }
    }

    private static void DetachLocked()
    {
        if (SentrySdk.IsEnabled)
        {
            SentrySdk.Close();
        }
    }

    /// <summary>
    /// Applies the fixed client policy onto <paramref name="options"/>. Separated from
    /// the static-state <see cref="Apply"/> so the policy is directly testable without
    /// touching the process-global <see cref="SentrySdk"/>.
    /// </summary>
    internal static void Configure(SentryOptions options, string dsn, CrashLogRedactor redactor)
    {
        options.Dsn = dsn;

        options.IsGlobalModeEnabled = true;

        // Never the user-entered email or display name.
        options.SendDefaultPii = false;

        // Session and request telemetry are network traffic of their own, not
        // reports; crash reports carry neither.
        options.AutoSessionTracking = false;
        options.CaptureFailedRequests = false;

        options.AttachStacktrace = true;

        // Zero breadcrumbs plus a null-returning breadcrumb callback means none are kept even if
        // other code adds them.
        options.MaxBreadcrumbs = 0;
        // A zero sample rate and the null transaction callback together send no performance data.
        options.TracesSampleRate = 0;
        options.StackTraceMode = StackTraceMode.Original;
        options.Debug = false;

        // Closure-free delegates so the policy above is the entire client surface.
        options.SetBeforeBreadcrumb((_, _) => null);
        options.SetBeforeSendTransaction((_, _) => null);

        // Consent is checked before redaction on every event, so a withdrawal drops events queued
        // before it.
        Func<SentryEvent, SentryHint, SentryEvent?> redact = (evt, _) =>
            ConsentAllowsSend() ? SentryEventRedactor.Redact(evt, redactor) : null;
        // The exact delegate handed to the client is kept, so tests exercise the same instance.
        BeforeSend = redact;
        options.SetBeforeSend(redact);
    }

    /// <summary>The cleaner wired into the client, kept reachable so tests can drive it directly.</summary>
    internal static Func<SentryEvent, SentryHint, SentryEvent?>? BeforeSend { get; private set; }

    /// <summary>
    /// Points live consent at a file that is re-read before a send whenever its write
    /// stamp changed, so a withdrawn consent takes effect in the running session.
    /// </summary>
    public static void WatchConsentFile(string? path)
    {
        lock (ConsentGate)
        {
            _consentPath = string.IsNullOrWhiteSpace(path) ? null : path;
            // Forgetting the stamp makes the next send read the new file even when its stamp
            // equals the old one.
            _consentStampKnown = false;
        }
    }

    /// <summary>Updates the recorded consent the gate consults.</summary>
    public static void SetRecordedConsent(bool consent)
    {
        lock (ConsentGate)
        {
            _recordedConsent = consent;
            // A watched file is re-read on the next send, so it still wins over this value.
            _consentStampKnown = false;
        }
    }

    /// <summary>
    /// Initialises reporting for <paramref name="dsn"/> and captures
    /// <paramref name="exception"/> when the client is enabled.
    /// </summary>
    public static void Capture(Exception exception, string dsn)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentException.ThrowIfNullOrWhiteSpace(dsn);
        // Capture records consent as on and attaches; a send still passes ConsentAllowsSend, so a
        // watched file saying no still blocks it.
        Apply(true, dsn);
        if (SentrySdk.IsEnabled)
        {
            SentrySdk.CaptureException(exception);
        }
    }

    /// <summary>
    /// Consults the consent file when one is watched, by write stamp so the file is
    /// only read when it changed. On any failure the answer is NO.
    /// </summary>
    private static bool ConsentAllowsSend()
    {
        lock (ConsentGate)
        {
            string? path = _consentPath;
            if (path is not null)
            {
                try
                {
                    DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                    // An unchanged stamp skips the read, so a missing file stays at
                    // DateTime.MinValue and is read once; any change of stamp, including deletion,
                    // forces a fresh read.
                    if (!_consentStampKnown || stamp != _consentStamp)
                    {
                        // The file value overwrites any consent set through SetRecordedConsent, so
                        // while a path is watched the file wins.
                        _recordedConsent = ReadConsentFile(path);
                        _consentStamp = stamp;
                        _consentStampKnown = true;
                    }
                }
                catch (Exception)
                {
                    // A failed stat or read refuses this send but leaves the last recorded consent
                    // in place for the next call.
                    return false;
                }
            }

            return _recordedConsent;
        }
    }

    /// <summary>
    /// Reads a DSN stamped into the assembly as an <c>AssemblyMetadataAttribute</c>
    /// with the key <c>SentryDsn</c>; <see cref="DsnEnvVar"/> is the runtime override
    /// for a build that stamps nothing.
    /// </summary>
    private static string? ReadStampedDsn()
    {
        foreach (AssemblyMetadataAttribute metadata in typeof(SentryCrashGate).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (string.Equals(metadata.Key, "SentryDsn", StringComparison.Ordinal))
            {
                string? value = NonBlank(metadata.Value);
                if (value is not null)
                {
                    return value;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Trimmed, so surrounding whitespace in a variable or stamped value never reaches the DSN.
    /// </summary>
    private static string? NonBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>
/// Cleans everything a real crash report carries, on top of
/// <see cref="CrashLogRedactor"/>, which only knows about free text.
///
/// The Sentry SDK collects values the flat text scrub never scans: message, logger,
/// server name, the user block (email/name/IP), per-event extras and tags, contexts
/// (device, kernel), breadcrumbs, server-side request data, and frame fields such as
/// filenames, line context and locals.
/// </summary>
internal static partial class SentryEventRedactor
{
    private const string RuntimeContext = "runtime";
    private const string OsContext = "os";

    /// <summary>Returns a cleaned event, or <c>null</c> to refuse the send (fail closed).</summary>
    internal static SentryEvent? Redact(SentryEvent evt, CrashLogRedactor redactor)
    {
        try
        {
            return RedactCore(evt, redactor);
        }
        catch (Exception)
        {
            // Any exception while cleaning drops the event rather than sending it half cleaned.
            return null;
        }
    }

    private static SentryEvent? RedactCore(SentryEvent evt, CrashLogRedactor redactor)
    {
        // Returning null here refuses the send, matching the fail-closed rule.
        if (evt is null)
        {
            return null;
        }

        ArgumentNullException.ThrowIfNull(redactor);

        // Free-form string fields the flat scrub never sees.
        evt.Message = null;
        evt.Logger = null;
        evt.ServerName = null;

        // Account identity (email, username) never leaves.
        evt.User = new SentryUser();

        // Server-side telemetry (transaction name, request URL/headers): this is a
        // desktop client that never sets them, but clear defensively.
        evt.TransactionName = null;
        // Fresh empty objects replace the old ones instead of null, so serialisers that expect the
        // blocks still find them.
        evt.Request = new SentryRequest();

        // Per-event user-settable data.
        if (evt.Extra is IDictionary<string, object?> extra)
        {
            extra.Clear();
        }

        if (evt.Tags is IDictionary<string, string?> tags)
        {
            tags.Clear();
        }

        if (evt.Breadcrumbs is ICollection<Breadcrumb> breadcrumbs)
        {
            breadcrumbs.Clear();
        }

        if (evt.SentryExceptions is { } exceptions)
        {
            foreach (Sentry.Protocol.SentryException entry in exceptions)
            {
                // Exception values can carry a file path or user data; type/mechanism are code-derived.
                entry.Value = null;

                // Mechanism description and data may hold free text with user data.
                entry.Mechanism = null;

                entry.Module = ScrubSent(entry.Module, redactor);
                RedactFrames(entry.Stacktrace, redactor);
            }
        }

        if (evt.SentryThreads is { } threads)
        {
            foreach (SentryThread thread in threads)
            {
                thread.Name = null;
                RedactFrames(thread.Stacktrace, redactor);
            }
        }

        // Contexts are rebuilt last, after every field that could reference them is cleared.
        RedactDebugImages(evt.DebugImages, redactor);
        RedactContexts(evt.Contexts, redactor);
        return evt;
    }

    private static void RedactFrames(SentryStackTrace? stacktrace, CrashLogRedactor redactor)
    {
        // The member's path or username can reach a fault report through any frame field.
        IList<SentryStackFrame>? frames = stacktrace?.Frames;
        if (frames is null || frames.Count == 0)
        {
            return;
        }

        foreach (SentryStackFrame frame in frames)
        {
            frame.FileName = ScrubSent(frame.FileName, redactor);
            frame.AbsolutePath = ScrubSent(frame.AbsolutePath, redactor);

            // Module and package stay populated, scrubbed like every other text field.
            frame.Module = ScrubSent(frame.Module, redactor);
            frame.Package = ScrubSent(frame.Package, redactor);

            // Function stays populated as well, scrubbed, so stack traces stay readable.
            frame.Function = ScrubSent(frame.Function, redactor);

            // Line context and locals are source text and live values.
            frame.ContextLine = null;
            // Clearing in place leaves the lists present but empty; null lists are skipped.
            frame.PreContext?.Clear();
            frame.PostContext?.Clear();
            frame.Vars?.Clear();
        }
    }

    private static void RedactDebugImages(IEnumerable<Sentry.Protocol.DebugImage>? images, CrashLogRedactor redactor)
    {
        if (images is null)
        {
            return;
        }

        foreach (Sentry.Protocol.DebugImage image in images)
        {
            image.CodeFile = FileNameOnly(image.CodeFile, redactor);
            image.DebugFile = FileNameOnly(image.DebugFile, redactor);
        }
    }

    /// <summary>Keeps only the trailing file name of a path, dropping its directories.</summary>
    private static string? FileNameOnly(string? path, CrashLogRedactor redactor)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        // The home-directory user is scrubbed before the split, so if the path ends in a username
        // segment the leaf becomes the token instead of the name.
        string scrubbed = ScrubHomeDirectoryUser(path);
        int separator = scrubbed.LastIndexOfAny(['\\', '/']);
        string leaf = separator < 0 ? scrubbed : scrubbed[(separator + 1)..];
        // A path ending in a separator has an empty leaf and becomes null, e.g. "C:\Users\x\"
        // yields null.
        return leaf.Length == 0 ? null : redactor.Redact(leaf);
    }

    /// <summary>
    /// Replaces the contexts entirely with a fixed OS/runtime subset.
    ///
    /// <see cref="Sentry.Protocol.Runtime"/> and <c>OperatingSystem</c> carry the .NET
    /// and OS version the crash depends on, so those survive, scrubbed. Every other
    /// context (app, device, culture, trace, custom) is dropped.
    /// </summary>
    private static void RedactContexts(SentryContexts contexts, CrashLogRedactor redactor)
    {
        // Values are copied out before Clear, because the fresh OS and runtime objects are only
        // created after it.
        Sentry.Protocol.OperatingSystem? os = contexts.TryGetValue(OsContext, out object? osValue)
            ? osValue as Sentry.Protocol.OperatingSystem
            : null;
        SentryRuntime? runtime = contexts.TryGetValue(RuntimeContext, out object? runtimeValue)
            ? runtimeValue as SentryRuntime
            : null;

        (string Name, string Version, string Build, string KernelVersion, string RawDescription)? cleanedOs = os is null ? null : (
            Name: ScrubSent(os.Name, redactor),
            Version: ScrubSent(os.Version, redactor),
            Build: ScrubSent(os.Build, redactor),
            KernelVersion: ScrubSent(os.KernelVersion, redactor),
            RawDescription: ScrubSent(os.RawDescription, redactor));
        (string Name, string Version, string Build, string RawDescription, string Identifier)? cleanedRuntime = runtime is null ? null : (
            Name: ScrubSent(runtime.Name, redactor),
            Version: ScrubSent(runtime.Version, redactor),
            Build: ScrubSent(runtime.Build, redactor),
            RawDescription: ScrubSent(runtime.RawDescription, redactor),
            Identifier: ScrubSent(runtime.Identifier, redactor));

        // Everything else, including custom contexts, is dropped here.
        contexts.Clear();

        if (cleanedOs is not null)
        {
            // Reading the property after Clear yields a new empty OS context that receives only
            // the scrubbed fields.
            Sentry.Protocol.OperatingSystem freshOs = contexts.OperatingSystem;
            freshOs.Name = cleanedOs.Value.Name;
            freshOs.Version = cleanedOs.Value.Version;
            freshOs.Build = cleanedOs.Value.Build;
            freshOs.KernelVersion = cleanedOs.Value.KernelVersion;
            freshOs.RawDescription = cleanedOs.Value.RawDescription;
        }
        if (cleanedRuntime is not null)
        {
            SentryRuntime freshRuntime = contexts.Runtime;
            freshRuntime.Name = cleanedRuntime.Value.Name;
            freshRuntime.Version = cleanedRuntime.Value.Version;
            freshRuntime.Build = cleanedRuntime.Value.Build;
            freshRuntime.RawDescription = cleanedRuntime.Value.RawDescription;
            freshRuntime.Identifier = cleanedRuntime.Value.Identifier;
        }
    }

    /// <summary>
    /// Redaction runs before the home-directory scrub, so the scrub also covers anything the
    /// redactor leaves as a path. Null or empty passes through unchanged despite the non-null
    /// return type.
    /// </summary>
    private static string ScrubSent(string? value, CrashLogRedactor redactor) =>
        string.IsNullOrEmpty(value) ? value! : ScrubHomeDirectoryUser(redactor.Redact(value));

    /// <summary>
    /// Replaces the directory segment after a home root (<c>/home/</c>, <c>/Users/</c>,
    /// Windows <c>X:\Users\</c>, <c>X:\Documents and Settings\</c>) with a token, so a
    /// host-only filename keeps its name while losing the member's username.
    /// </summary>
    internal static string ScrubHomeDirectoryUser(string text)
    {
        // For example "/home/ana/app.log" becomes "/home/<redacted-name>/app.log"; the match
        // ignores case and stops at the next separator.
        return string.IsNullOrEmpty(text) ? text ?? string.Empty : HomeDirectoryUser().Replace(text, "${prefix}<redacted-name>");
    }

    [GeneratedRegex(@"(?<prefix>[A-Za-z]:[\\/]Users[\\/]|[A-Za-z]:[\\/]Documents and Settings[\\/]|/home/|/Users/)(?<name>[^\\/\r\n]+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex HomeDirectoryUser();
}
