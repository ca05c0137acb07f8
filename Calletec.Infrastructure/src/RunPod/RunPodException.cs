/*
 * A refused or failed RunPod call: its failure category, the HTTP status and RunPod's own detail
 * when there was an answer, how long RunPod asked to be left alone, and the call it answered.
 * The same facts travel as a RunPodFault, which can stamp them onto a sentence (a bracketed wire
 * tail) so they survive a hop that keeps only an exception's message, and strip them off again
 * for a person to read.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Calletec.Infrastructure.RunPod;

/// <summary>The method and absolute address of the RunPod call a fault answered.</summary>
public sealed record RunPodCall(string Method, string Url);

/// <summary>
/// What a RunPod refusal carried, apart from its sentence: the category, the status, RunPod's
/// detail and the call.
/// </summary>
public sealed partial record RunPodFault(
    RunPodFailure Failure,
    int? StatusCode = null,
    string? Detail = null,
    RunPodCall? Call = null)
{
    private const string WireOpening = " [runpod ";

    /// <summary>True when the fault is a conflict because no card of the asked kind is free.</summary>
    public bool SignalsNoGpuSupply() =>
        Failure == RunPodFailure.Conflict && Detail is { Length: > 0 } detail
        && (detail.Contains("no gpu", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("supply", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("no available", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("out of stock", StringComparison.OrdinalIgnoreCase));

    /// <summary>The sentence with this fault's facts appended as a wire tail.</summary>
    public string Stamp(string sentence)
    {
        ArgumentNullException.ThrowIfNull(sentence);
        var tail = "failure=" + Failure.ToString();
        if (StatusCode is { } status)
            tail += " status=" + status.ToString(CultureInfo.InvariantCulture);
        if (Call is { } call)
            tail += " call=" + call.Method + " " + call.Url;
        return sentence + WireOpening + tail + "]";
    }

    /// <summary>The message with every wire tail removed: what a person is shown.</summary>
    public static string WithoutWire(string? message) =>
        message is null ? string.Empty : WireTail().Replace(message, string.Empty);

    /// <summary>The fault a stamped message carries, or null when it carries none.</summary>
    public static RunPodFault? Read(string? message)
    {
        if (message is null)
            return null;
        var match = WireTail().Match(message);
        if (!match.Success
            || !Enum.TryParse<RunPodFailure>(match.Groups["failure"].Value, out var failure))
            return null;
        int? status = int.TryParse(match.Groups["status"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s)
            ? s
            : null;
        RunPodCall? call = match.Groups["method"].Success
            ? new RunPodCall(match.Groups["method"].Value, match.Groups["url"].Value)
            : null;
        return new RunPodFault(failure, status, null, call);
    }

    [GeneratedRegex(@" ?\[runpod failure=(?<failure>\w+)(?: status=(?<status>\d+))?(?: call=(?<method>\S+) (?<url>[^\]\s]+))?\]")]
    private static partial Regex WireTail();
}

/// <summary>A RunPod call that was refused, failed, or answered with something unreadable.</summary>
public sealed class RunPodException : Exception
{
    public RunPodException(
        RunPodFailure failure,
        string message,
        int? statusCode = null,
        string? detail = null,
        TimeSpan? retryAfter = null,
        RunPodCall? call = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Fault = new RunPodFault(failure, statusCode, detail, call);
        RetryAfter = retryAfter;
    }

    /// <summary>The facts of the refusal.</summary>
    public RunPodFault Fault { get; }

    public RunPodFailure Failure => Fault.Failure;

    public int? StatusCode => Fault.StatusCode;

    /// <summary>RunPod's own words, when its answer carried any.</summary>
    public string? Detail => Fault.Detail;

    /// <summary>How long RunPod asked to be left before the next call, when it said.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>True for the failures a later identical call may not meet.</summary>
    public bool IsTransient => Failure is RunPodFailure.Unreachable
        or RunPodFailure.RateLimited
        or RunPodFailure.ServiceError
        or RunPodFailure.WorkerTimeout;

    public bool SignalsNoGpuSupply() => Fault.SignalsNoGpuSupply();

    /// <summary>One sentence for the failure category, for when the message says nothing.</summary>
    public string Describe() => Failure switch
    {
        RunPodFailure.NoKey => "No RunPod API key is stored.",
        RunPodFailure.KeyRejected => "RunPod did not recognise the API key.",
        RunPodFailure.KeyNotPermitted => "The RunPod API key is not permitted to do this.",
        RunPodFailure.Unreachable => "RunPod could not be reached.",
        RunPodFailure.NotFound => "RunPod does not know what was asked for.",
        RunPodFailure.PayloadTooLarge => "The request was larger than RunPod accepts.",
        RunPodFailure.RateLimited => "RunPod asked for fewer requests for a while.",
        RunPodFailure.WorkerTimeout => "RunPod's worker did not answer in time.",
        RunPodFailure.AffinityWorkerGone => "The RunPod worker holding the job has gone.",
        RunPodFailure.BadRequest => "RunPod refused the request as malformed.",
        RunPodFailure.Conflict => "RunPod refused the request as conflicting with the endpoint's state.",
        RunPodFailure.ServiceError => "RunPod failed while answering.",
        _ => "RunPod answered unexpectedly.",
    };
}
