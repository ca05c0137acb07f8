/*
 * Rewrites a Sentry event in place before it is sent, returning it, or null to drop it. RedactCore
 * clears free-text, user and request fields and replaces the tags with the recorded device tags.
 * It then scrubs exception and thread stack frames, debug-image paths and the os and runtime
 * contexts. Every string that is kept goes through ScrubSent: first the account-root redactor,
 * then a regex that replaces the user name in a home-directory path. Any exception during this
 * work drops the whole event.
 */
using System.Text.RegularExpressions;
using Calletec.Telemetry.Redaction;
using Sentry;
using Sentry.Protocol;

namespace Calletec.Telemetry;

/// <summary>
/// Strips a managed crash event down before Sentry send. The crash event is a DENY-BY-DEFAULT allowlist:
/// message, logger, server name, user, transaction, request, extra data, tags and breadcrumbs are
/// cleared, so no free-form text or unrelated local context leaves the process. What egresses is the
/// managed stack with scrubbed paths, the os/runtime contexts with scrubbed values, debug images reduced
/// to file names, and the device-tag set recorded under <see cref="SentryCrashGate.SetDeviceTag"/>.
/// The <c>SendDefaultPii</c> option independently stays off.
/// </summary>
internal static partial class SentryEventRedactor
{
    private const string OsContext = "os";
    private const string RuntimeContext = "runtime";

    /// <summary>
    /// Returns the redacted event, or <c>null</c> (drop the event) when it is null or redaction fails.
    /// </summary>
    internal static SentryEvent? Redact(SentryEvent? evt, CrashLogRedactor redactor)
    {
        try
        {
            // Every exception from RedactCore ends here as a null return, which the BeforeSend
            // hook passes to Sentry as a dropped event.
            return RedactCore(evt, redactor);
        }
        catch (Exception)
        {
            // A failed scrub DROPS the event rather than shipping it unscrubbed.
            return null;
        }
    }

    private static SentryEvent? RedactCore(SentryEvent? evt, CrashLogRedactor redactor)
    {
        if (evt is null)
        {
            return null;
        }

        // A null redactor throws here, and Redact catches it, so the event is dropped rather than
        // sent unscrubbed.
        ArgumentNullException.ThrowIfNull(redactor);

        // Deny-by-default: clear everything that is not part of the allowlisted managed-crash report.
        evt.Message = null;
        evt.Logger = null;
        // The host name is withheld from the event that egresses.
        evt.ServerName = null;
        // Fresh empty user and request objects replace whatever the SDK filled in.
        evt.User = new SentryUser();
        evt.TransactionName = null;
        evt.Request = new SentryRequest();
        // Extra and Tags are cleared only when they are mutable dictionaries at runtime.
        if (evt.Extra is IDictionary<string, object?> extra)
        {
            extra.Clear();
        }

        if (evt.Tags is IDictionary<string, string> tags)
        {
            tags.Clear();
        }

        // The device tags are set after the clear, so they are the only tags the event carries.
        foreach (var tag in SentryCrashGate.DeviceTags)
        {
            evt.SetTag(tag.Key, tag.Value);
        }

        if (evt.Breadcrumbs is ICollection<Breadcrumb> breadcrumbs)
        {
            breadcrumbs.Clear();
        }

        if (evt.SentryExceptions is { } exceptions)
        {
            foreach (var sentryException in exceptions)
            {
                // The message and mechanism are removed, but Type is not touched, so the exception
                // class still goes out.
                sentryException.Value = null;
                sentryException.Mechanism = null;
                // Module and the frame paths may name a user home directory: scrub them rather than
                // dropping the only crash signal.
                sentryException.Module = ScrubSent(sentryException.Module, redactor);
                RedactFrames(sentryException.Stacktrace, redactor);
            }
        }

        if (evt.SentryThreads is { } threads)
        {
            foreach (var thread in threads)
            {
                // No thread names; stacks are scrubbed like the exceptions'.
                thread.Name = null;
                RedactFrames(thread.Stacktrace, redactor);
            }
        }

        // Debug images keep only the file name of their code and debug files.
        RedactDebugImages(evt.DebugImages, redactor);
        RedactContexts(evt.Contexts, redactor);

        return evt;
    }

    private static void RedactFrames(SentryStackTrace? stacktrace, CrashLogRedactor redactor)
    {
        // The managed stack egresses with its paths scrubbed and no source text riding the frames.
        var frames = stacktrace?.Frames;
        // A null stack trace, null frames or an empty frame list leaves nothing to do.
        if (frames is not { Count: > 0 })
        {
            return;
        }

        foreach (var frame in frames)
        {
            // For example, if the account-root redactor leaves "C:\Users\someone\src\App.cs"
            // unchanged, the regex turns it into "C:\Users\<redacted-name>\src\App.cs".
            frame.FileName = ScrubSent(frame.FileName, redactor);
            frame.AbsolutePath = ScrubSent(frame.AbsolutePath, redactor);
            frame.Module = ScrubSent(frame.Module, redactor);
            frame.Package = ScrubSent(frame.Package, redactor);
            frame.Function = ScrubSent(frame.Function, redactor);

            // Source lines around the frame and local variables are removed entirely, not
            // scrubbed.
            frame.ContextLine = null;
            frame.PreContext?.Clear();
            frame.PostContext?.Clear();
            frame.Vars?.Clear();
        }
    }

    private static void RedactDebugImages(
        IEnumerable<Sentry.Protocol.DebugImage>? images, CrashLogRedactor redactor)
    {
        if (images is null)
        {
            return;
        }

        foreach (var image in images)
        {
            image.CodeFile = FileNameOnly(image.CodeFile, redactor);
            image.DebugFile = FileNameOnly(image.DebugFile, redactor);
        }
    }

    private static string? FileNameOnly(string? path, CrashLogRedactor redactor)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        var redacted = ScrubHomeDirectoryUser(path);
        // With no separator, LastIndexOfAny returns -1 and the whole string is kept. For example,
        // "/home/someone/lib/libx.so" becomes "/home/<redacted-name>/lib/libx.so" and then
        // "libx.so".
        var remainder = redacted.Substring(redacted.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        // A path that ends in a separator leaves an empty remainder, which becomes null. Only the
        // file name is passed to the account-root redactor.
        return remainder.Length != 0 ? redactor.Redact(remainder) : null;
    }

    /// <summary>
    /// Keeps only the os and runtime contexts, each value scrubbed; every other context (device, app, gpu,
    /// memory and the like, which carry host identity and local paths) is cleared.
    /// </summary>
    private static void RedactContexts(SentryContexts contexts, CrashLogRedactor redactor)
    {
        // A value stored under the key with a different type is treated as absent.
        var os = contexts.TryGetValue(OsContext, out var osObj) ? osObj as Sentry.Protocol.OperatingSystem : null;
        var rt = contexts.TryGetValue(RuntimeContext, out var rtObj) ? rtObj as Sentry.Protocol.Runtime : null;
        // The kept fields are copied and scrubbed before Clear, which would otherwise discard
        // them.
        var savedOs = os is null ? default((string?, string?, string?, string?, string?)?) : (
            ScrubSent(os.Name, redactor), ScrubSent(os.Version, redactor), ScrubSent(os.Build, redactor),
            ScrubSent(os.KernelVersion, redactor), ScrubSent(os.RawDescription, redactor));
        var savedRt = rt is null ? default((string?, string?, string?, string?, string?)?) : (
            ScrubSent(rt.Name, redactor), ScrubSent(rt.Version, redactor), ScrubSent(rt.Build, redactor),
            ScrubSent(rt.RawDescription, redactor), ScrubSent(rt.Identifier, redactor));
        // Every other context, including device, app and gpu, is dropped here.
        contexts.Clear();
        if (savedOs is { } o)
        {
            // After Clear, this property supplies the os context that receives the five saved
            // values; its other fields stay unset.
            var newOs = contexts.OperatingSystem;
            (newOs.Name, newOs.Version, newOs.Build, newOs.KernelVersion, newOs.RawDescription) = o;
        }
        if (savedRt is { } r)
        {
            var newRt = contexts.Runtime;
            (newRt.Name, newRt.Version, newRt.Build, newRt.RawDescription, newRt.Identifier) = r;
        }
    }

    /// <summary>
    /// Rewrites the user-name segment of a home-directory path (Windows, macOS or Linux) to a typed
    /// redaction anchor; the rest of the path is kept.
    /// </summary>
    internal static string ScrubHomeDirectoryUser(string text)
        => string.IsNullOrEmpty(text)
            ? text ?? string.Empty
            : HomeDirectoryUser().Replace(text, "${prefix}<redacted-name>");

    /// <summary>
    /// The prefix matches Windows Users or Documents and Settings roots, or /home/ and /Users/,
    /// ignoring case, so "c:/users/" also matches. The name runs to the next slash, backslash or
    /// line break, and every match in the text is replaced.
    /// </summary>
    [GeneratedRegex(
        @"(?<prefix>[A-Za-z]:[\\/]Users[\\/]|[A-Za-z]:[\\/]Documents and Settings[\\/]|/home/|/Users/)(?<name>[^\\/\r\n]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HomeDirectoryUser();

    /// <summary>
    /// Runs a value through the account-root redactor, then the home-directory scrub; null or empty
    /// values pass through unchanged.
    /// </summary>
    private static string? ScrubSent(string? value, CrashLogRedactor redactor)
        => string.IsNullOrEmpty(value) ? value : ScrubHomeDirectoryUser(redactor.Redact(value));
}
