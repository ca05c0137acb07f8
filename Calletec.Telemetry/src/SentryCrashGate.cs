/*
 * Decides whether the Sentry SDK runs, and filters every event it would send. Apply records
 * consent, then under a lock either closes the SDK (no consent or no DSN) or initializes it once
 * through Configure. The BeforeSend hook that Configure installs re-checks consent on every event
 * and passes allowed events through SentryEventRedactor. Consent lives in static fields guarded by
 * a second lock. WatchConsentFile makes that check re-read the preference file whenever its
 * last-write time changes, replacing the last recorded value. Device tags are stored by
 * SetDeviceTag in a concurrent dictionary and read back in fixed order by the redactor.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reflection;
using Calletec.Telemetry.Redaction;
using Sentry;

namespace Calletec.Telemetry;

/// <summary>
/// The Sentry crash-report egress gate: attached only when BOTH the user's recorded consent and a DSN
/// are present, from the ONE Telemetry composition root that every host calls
/// (<see cref="AddCalletecTelemetryExtensions.AddCalletecTelemetry"/>). A build-from-source with no DSN
/// never sends, and a user opt-out detaches the SDK. It sets <c>SendDefaultPii</c> to <c>false</c> and
/// attaches no Sentry user, and every event passes through <see cref="SentryEventRedactor"/> before send.
/// </summary>
public static partial class SentryCrashGate
{
    /// <summary>The environment variable the DSN is read from first.</summary>
    public const string DsnEnvVar = "CALLETEC_SENTRY_DSN";

    /// <summary>The JSON property of the user's preference file that holds the crash-report consent.</summary>
    internal const string ConsentJsonProperty = "crashReportsConsent";

    /// <summary>
    /// This is the value ConsentAllowsSend returns. SetRecordedConsent writes it, and so does the
    /// file re-read while a file is watched.
    /// </summary>
    private static bool _recordedConsent;
    /// <summary>
    /// A null path means no preference file is watched.
    /// </summary>
    private static string? _consentPath;
    /// <summary>
    /// This is the last-write time seen at the previous re-read; DateTime.MinValue stands for a
    /// missing file.
    /// </summary>
    private static DateTime _consentStamp;
    /// <summary>
    /// While this is false, the next consent check re-reads the file even if the stamp matches.
    /// That is why WatchConsentFile resets it.
    /// </summary>
    private static bool _consentStampKnown;

    /// <summary>
    /// The decision the composition root applies, kept pure for testing: attach only when the user's
    /// recorded consent is on AND a DSN is present. Build-from-source (no DSN) therefore runs with the
    /// whole egress OFF, and an opt-out run never reaches the SDK at all.
    /// </summary>
    public static bool ShouldAttach(bool recordedConsent, string? dsn)
        => recordedConsent && !string.IsNullOrWhiteSpace(dsn);

    /// <summary>Whether the Sentry SDK is currently live in this process - true only after a consented run with a DSN.</summary>
    public static bool IsAttached => SentrySdk.IsEnabled;

    /// <summary>
    /// The DSN the gate resolves at the composition root: <see cref="DsnEnvVar"/> first, then the optional
    /// <c>SentryDsn</c> stamped as assembly build metadata.
    /// </summary>
    public static string? ReadDsn() => NonBlank(Environment.GetEnvironmentVariable(DsnEnvVar)) ?? ReadStampedDsn();

    /// <summary>
    /// The composition-root entry every process calls: records the consent and applies the consent × DSN
    /// decision. A no-op when <see cref="IsAttached"/> is already true and still consented. When no
    /// <paramref name="redactor"/> is given, the current user's account-root redactor is used.
    /// </summary>
    public static void Apply(bool recordedConsent, string? dsn, CrashLogRedactor? redactor = null)
    {
        // Consent is recorded under ConsentGate before Gate is taken, so the two locks are never
        // held together here, and the hook of an SDK that is already running sees the new value.
        SetRecordedConsent(recordedConsent);
        lock (Gate)
        {
            // For example, consent true with a DSN of "   " fails ShouldAttach and detaches, and
            // consent false with any DSN detaches as well.
            if (!ShouldAttach(recordedConsent, dsn))
            {
                DetachLocked();
                return;
            }

            // If the SDK is already running, its existing DSN, options and redactor stay in force,
            // even when this call passes a different DSN or redactor.
            if (SentrySdk.IsEnabled)
            {
                return;
            }

            // Default to the Windows account context so a bare composition-root call still scrubs.
            var scrubber = redactor ?? CrashLogRedactor.ForCurrentUser();
            // The DSN is known to be non-blank because ShouldAttach passed. Init runs inside Gate,
            // so two concurrent Apply calls cannot both initialize.
            SentrySdk.Init(options => Configure(options, dsn!, scrubber));
        }
    }

    /// <summary>Detaches the SDK if attached (the user opt-out path).</summary>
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
            // A later Apply with consent and a DSN initializes the SDK afresh through Configure,
            // which installs a new BeforeSend.
            SentrySdk.Close();
        }
    }

    /// <summary>
    /// The single place the SDK options live, so the egress and PII choices are pinned by a direct test:
    /// crash-only reporting (no sessions, performance, breadcrumbs, or failed-request capture), no default
    /// PII, stack traces attached (<c>AttachStacktrace=true</c>), a process-wide client every thread
    /// reports through (<c>IsGlobalModeEnabled=true</c>), and a consent-gated, redacting <c>BeforeSend</c>,
    /// which is also kept in <see cref="BeforeSend"/>.
    /// </summary>
    internal static void Configure(SentryOptions options, string dsn, CrashLogRedactor redactor)
    {
        options.Dsn = dsn;
        options.IsGlobalModeEnabled = true;
        options.SendDefaultPii = false;
        options.AutoSessionTracking = false;
        options.CaptureFailedRequests = false;
        options.AttachStacktrace = true;
        // No breadcrumbs are kept, and the BeforeBreadcrumb hook below also drops any that are
        // offered.
        options.MaxBreadcrumbs = 0;
        // With a zero sample rate no transactions are sampled, and BeforeSendTransaction drops any
        // that still arrive.
        options.TracesSampleRate = 0;
        options.StackTraceMode = StackTraceMode.Original;
        options.Debug = false;

        // Drop what the egress never needs (no crumbs, transactions).
        options.SetBeforeBreadcrumb(static (_, _) => null);
        options.SetBeforeSendTransaction(static (_, _) => null);

        // The hook captures this call's redactor. Consent is read on every event, so consent
        // withdrawn after Init drops events even while the SDK stays attached.
        Func<SentryEvent, SentryHint, SentryEvent?> beforeSend = (evt, _) => ConsentAllowsSend()
            ? SentryEventRedactor.Redact(evt, redactor)
            : null;
        // The delegate is stored before it is installed, so tests get the exact delegate the SDK
        // runs; each Configure call overwrites it.
        BeforeSend = beforeSend;
        options.SetBeforeSend(beforeSend);
    }

    /// <summary>
    /// The device tags a managed crash event carries (OS / CPU architecture / language / GPU), in
    /// <see cref="DeviceTagNames"/> order, as recorded by the host through <see cref="SetDeviceTag"/>.
    /// A tag that was never set is left out.
    /// </summary>
    internal static IReadOnlyList<KeyValuePair<string, string>> DeviceTags
    {
        get
        {
            var tags = new List<KeyValuePair<string, string>>();
            // The loop iterates DeviceTagNames rather than the dictionary, so the order is fixed:
            // OS, arch, language, GPU. A missing name maps to a default pair whose Key is null,
            // and the Where drops it; for example, with only GpuTag set the result has one entry.
            tags.AddRange(DeviceTagNames
                .Select(name => DeviceTagValues.TryGetValue(name, out var value)
                    ? new KeyValuePair<string, string>(name, value)
                    : default)
                .Where(tag => tag.Key is not null));
            // The result is an immutable snapshot, so later SetDeviceTag calls do not change a
            // list that has already been returned.
            return tags.ToImmutableArray();
        }
    }

    /// <summary>
    /// Records ONE device tag value. Only printable ASCII is kept, the result is trimmed and capped at
    /// <see cref="DeviceTagMaxLength"/>; a value that ends up empty removes the tag. A name outside
    /// <see cref="DeviceTagNames"/> is rejected.
    /// </summary>
    public static void SetDeviceTag(string name, string? value)
    {
        // The comparison is ordinal and case-sensitive, so "CALLETEC_OS" throws even though
        // "calletec_os" is accepted.
        if (!DeviceTagNames.Contains(name, StringComparer.Ordinal))
        {
            throw new ArgumentException($"'{name}' is not a device tag.", nameof(name));
        }

        var clean = new string((value ?? string.Empty).Where(c => c >= ' ' && c <= '~').ToArray()).Trim();
        // Bounds the STORED value, not only what is emitted.
        if (clean.Length > DeviceTagMaxLength)
        {
            // For example, a 70-character value is cut to its first 64 characters, then trailing
            // spaces are trimmed, so the stored value can be shorter than 64.
            clean = clean[..DeviceTagMaxLength].TrimEnd();
        }

        // A null value, or one that is all control or non-ASCII characters, ends up here and
        // removes any earlier value for the tag.
        if (clean.Length == 0)
        {
            DeviceTagValues.TryRemove(name, out _);
            return;
        }

        // The indexer replaces any earlier value for this name. Writes need no lock because the
        // dictionary is concurrent.
        DeviceTagValues[name] = clean;
    }

    /// <summary>
    /// Binds the consent gate to the user's preference file: <see cref="ConsentAllowsSend"/> re-reads the
    /// file whenever its last-write time changes, so a consent write elsewhere is honored without a
    /// counterpart call here. A null or blank path unbinds, leaving the <see cref="SetRecordedConsent"/> value.
    /// </summary>
    public static void WatchConsentFile(string? path)
    {
        lock (ConsentGate)
        {
            _consentPath = string.IsNullOrWhiteSpace(path) ? null : path;
            // Resetting this makes the next consent check re-read the new file, even if its stamp
            // equals the old file's.
            _consentStampKnown = false;
        }
    }

    /// <summary>
    /// Records the user's consent preference read BY THE HOST and feeds the same
    /// <see cref="ConsentAllowsSend"/> gate the Sentry <c>BeforeSend</c> hook checks.
    /// </summary>
    public static void SetRecordedConsent(bool consent)
    {
        lock (ConsentGate)
        {
            _recordedConsent = consent;
        }
    }

    /// <summary>
    /// Manual capture: attaches with consent recorded as given, then sends one exception if the SDK is live.
    /// </summary>
    public static void Capture(Exception exception, string dsn)
    {
        // Both arguments are checked before any consent is recorded, so invalid input changes no
        // state.
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentException.ThrowIfNullOrWhiteSpace(dsn);

        // Consent is recorded as true for the process before attaching. Later BeforeSend checks
        // therefore return true unless a watched file says otherwise.
        Apply(true, dsn);
        lock (ConsentGate)
        {
            // A watched file is re-read at the next check, so its recorded value still wins.
            _consentStampKnown = false;
        }
        // CaptureException is called only when the SDK is live after Apply.
        if (SentrySdk.IsEnabled)
        {
            SentrySdk.CaptureException(exception);
        }
    }

    /// <summary>
    /// The consent check the Sentry <c>BeforeSend</c> hook runs: the recorded-consent flag, refreshed from
    /// the watched preference file (see <see cref="WatchConsentFile"/>) whenever it changed.
    /// </summary>
    private static bool ConsentAllowsSend()
    {
        // This runs for every event. The whole check, including the file I/O, happens under
        // ConsentGate, so SetRecordedConsent and WatchConsentFile cannot interleave with a
        // re-read.
        lock (ConsentGate)
        {
            var watched = _consentPath;
            if (watched is not null)
            {
                try
                {
                    // A missing file gets the MinValue stamp, so deleting or creating the file
                    // counts as a change and triggers one re-read.
                    var stamp = File.Exists(watched)
                        ? File.GetLastWriteTimeUtc(watched)
                        : DateTime.MinValue;
                    // The first check after WatchConsentFile always re-reads. Later checks with
                    // the same stamp reuse the cached flag and do no read.
                    if (!_consentStampKnown || stamp != _consentStamp)
                    {
                        // The stamp is updated only after a successful read, so if ReadConsentFile
                        // throws, the next event tries again.
                        _recordedConsent = ReadConsentFile(watched);
                        _consentStamp = stamp;
                        _consentStampKnown = true;
                    }
                }
                catch (Exception)
                {
                    // An unreadable preference file fails CLOSED: nothing is sent.
                    return false;
                }
            }

            // With no watched file, the result is simply the value last given to
            // SetRecordedConsent.
            return _recordedConsent;
        }
    }

    /// <summary>
    /// Reads the <see cref="ConsentJsonProperty"/> bool from the preference file; throws when the file
    /// is missing, is not JSON or holds no such bool.
    /// </summary>
    private static bool ReadConsentFile(string path)
    {
        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(path));
        return document.RootElement.GetProperty(ConsentJsonProperty).GetBoolean();
    }

    private static string? ReadStampedDsn()
    {
        // The first SentryDsn entry with a non-blank value wins; blank entries are skipped and the
        // search continues.
        foreach (var metadata in typeof(SentryCrashGate).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (string.Equals(metadata.Key, "SentryDsn", StringComparison.Ordinal))
            {
                var dsn = NonBlank(metadata.Value);
                if (dsn is not null)
                {
                    return dsn;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The returned value is trimmed, so a padded DSN is passed on without its surrounding
    /// whitespace.
    /// </summary>
    private static string? NonBlank(string? value)
        => !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    /// <summary>
    /// Attach and detach take Gate, while consent state uses ConsentGate, so the per-event consent
    /// check never waits on Gate.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly object ConsentGate = new();

    public const string OsTag = "calletec_os";
    public const string ArchTag = "calletec_arch";
    public const string LanguageTag = "calletec_lang";

    /// <summary>
    /// The GPU-presence tag's name, named ONCE - the host's stamp path and the event tags share it.
    /// </summary>
    public const string GpuTag = "calletec_gpu";
    /// <summary>
    /// This array fixes both which names SetDeviceTag accepts and the order DeviceTags returns.
    /// </summary>
    private static readonly string[] DeviceTagNames = [OsTag, ArchTag, LanguageTag, GpuTag];
    private static readonly ConcurrentDictionary<string, string> DeviceTagValues = new(StringComparer.Ordinal);

    /// <summary>
    /// The widest device-tag value <see cref="SetDeviceTag"/> stores.
    /// </summary>
    internal const int DeviceTagMaxLength = 64;

    /// <summary>
    /// The <c>BeforeSend</c> hook <see cref="Configure"/> last installed, exposed for tests.
    /// </summary>
    internal static Func<SentryEvent, SentryHint, SentryEvent?>? BeforeSend { get; private set; }
}
