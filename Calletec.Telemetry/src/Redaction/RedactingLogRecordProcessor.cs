using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Logs;

namespace Calletec.Telemetry.Redaction;

/// <summary>
/// Scrubs log records before export.
/// </summary>
/// <remarks>
/// Body, formatted message, state, exception and event id are cleared outright;
/// attributes are filtered through the key allowlist and their values redacted.
/// </remarks>
public sealed class RedactingLogRecordProcessor : BaseProcessor<LogRecord>
{
    private readonly IReadOnlySet<string> _allowedKeys;
    private readonly CrashLogRedactor _redactor;

    public RedactingLogRecordProcessor(
        IReadOnlySet<string> allowedKeys,
        CrashLogRedactor redactor)
    {
        ArgumentNullException.ThrowIfNull(allowedKeys);
        ArgumentNullException.ThrowIfNull(redactor);
        _allowedKeys = allowedKeys;
        _redactor = redactor;
    }

    public override void OnEnd(LogRecord data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Attributes are filtered through the same key allowlist every other
        // outbound path uses.
        var attributes = data.Attributes;
        data.Body = null;
        data.FormattedMessage = null;
        data.State = null;
        data.Exception = null;
        // This resets the event id to 0 with no name.
        data.EventId = default;
        // Null or empty attributes are left as they are.
        if (attributes is { Count: > 0 })
        {
            // A new list replaces the attributes. The original list is not modified.
            data.Attributes = FilterAndScrub(attributes);
        }

    }

    private List<KeyValuePair<string, object?>> FilterAndScrub(
        IReadOnlyList<KeyValuePair<string, object?>> attributes)
    {
        var scrubbed = new List<KeyValuePair<string, object?>>(attributes.Count);
        foreach (var attribute in attributes)
        {
            // Attributes whose key is not allowed are dropped entirely.
            if (!_allowedKeys.Contains(attribute.Key))
            {
                continue;
            }

            // Strings are redacted, and null, bool and numeric values pass through as they are.
            // Any other value is replaced by its redacted ToString() text, so it leaves as a
            // string. A null ToString() becomes an empty string.
            scrubbed.Add(attribute.Value is string text
                ? new KeyValuePair<string, object?>(attribute.Key, _redactor.Redact(text))
                : attribute.Value is null or bool or sbyte or byte or short or ushort
                    or int or uint or long or ulong or float or double or decimal
                        ? attribute // numerics and bool can carry no path or secret
                        : new KeyValuePair<string, object?>(attribute.Key,
                            _redactor.Redact(attribute.Value.ToString() ?? string.Empty)));
        }
        return scrubbed;
    }
}
