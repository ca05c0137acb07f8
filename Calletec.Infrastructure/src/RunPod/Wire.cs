/*
 * Maps RunPod's JSON bodies onto records through explicit property names. RunPodPolicyWire.From
 * turns a RunPodJobPolicy into wire form: each timeout is range-checked and converted to whole
 * milliseconds, and the policy collapses to null when nothing is set. RunPodSubmitWire then leaves
 * out a null policy or webhook when serialized.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;

/// <summary>The error body in RunPod's HTTP error responses.</summary>
internal sealed record RunPodErrorWire(
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("status")] int? Status,
    [property: JsonPropertyName("title")] string? Title);

/// <summary>The triage knobs, in the units RunPod's endpoint takes. When every knob is absent, no
/// policy is built at all.</summary>
internal sealed record RunPodPolicyWire(
    [property: JsonPropertyName("executionTimeout")] int? ExecutionTimeout,
    [property: JsonPropertyName("ttl")] int? Ttl,
    [property: JsonPropertyName("lowPriority")] bool? LowPriority)
{
    /// <summary>
    /// Both timeouts are validated before any wire record is built, so an out-of-range value throws
    /// and returns nothing partial.
    /// </summary>
    public static RunPodPolicyWire? From(RunPodJobPolicy? policy)
    {
        if (policy is null)
            return null;

        // The execution timeout is checked first, so if both values are out of range only its name
        // appears in the exception.
        var execution = ToMilliseconds(
            policy.ExecutionTimeout,
            nameof(RunPodJobPolicy.ExecutionTimeout),
            RunPodLimits.MinimumExecutionTimeout,
            RunPodLimits.MaximumExecutionTimeout);
        var ttl = ToMilliseconds(
            policy.Ttl,
            nameof(RunPodJobPolicy.Ttl),
            RunPodLimits.MinimumJobTtl,
            RunPodLimits.MaximumJobTtl);

        // All absent is "send nothing", not "send an empty object".
        return execution is null && ttl is null && policy.LowPriority is null
            ? null
            : new RunPodPolicyWire(execution, ttl, policy.LowPriority);
    }

    /// <remarks>Out-of-range is a <c>BadRequest</c>, raised before anything reaches the wire --
    /// RunPod only ever sees endpoint-valid values, and the caller finds out what it asked for was
    /// out of range instead of having it silently clamped somewhere else.</remarks>
    private static int? ToMilliseconds(TimeSpan? span, string name, TimeSpan minimum, TimeSpan maximum)
    {
        // An absent span stays null and is later omitted rather than sent as zero.
        if (span is not { } value)
            return null;

        // The bounds are inclusive, so a value exactly equal to minimum or maximum passes.
        if (value < minimum || value > maximum)
        {
            throw new RunPodException(
                RunPodFailure.BadRequest,
                $"{name} must be between {minimum} and {maximum}; {value} is outside that.");
        }

        // The cast truncates toward zero: 90 seconds becomes 90000, and 1500.7 ms becomes 1500.
        return (int)value.TotalMilliseconds;
    }
}

/// <summary>Body for the worker-bounds update.</summary>
internal sealed record RunPodWorkerPatchWire(
    [property: JsonPropertyName("workers")] RunPodWorkerBounds Workers);

/// <summary>Body for submitting a job.</summary>
/// <remarks>
/// <c>input</c> is the payload verbatim, never a string.
/// </remarks>
internal sealed record RunPodSubmitWire(
    [property: JsonPropertyName("input")] JsonElement Input,
    [property: JsonPropertyName("policy"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RunPodPolicyWire? Policy = null,
    [property: JsonPropertyName("webhook"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Webhook = null);
