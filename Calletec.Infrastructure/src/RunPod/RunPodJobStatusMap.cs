/*
 * Turns one RunPod status reply into the program's job state, failure text, progress and a
 * complete job snapshot. SnapshotOf is the full path: it takes the state from StateOf, builds
 * progress with ProgressOf, and gets the failure text from FailureOf. ProgressOf reads the
 * worker's own publication through PublishedProgress and then lays RunPod's timings and outcome
 * flags over it. Failure text comes first from RunPod's error, then from the worker's published
 * error, and last from a fixed message. The class keeps no state, so calls can be made in any
 * order and repeated on the same reply.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod.Model;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// Translates RunPod's live job answer into the submitter's ordinary job truth. RunPod's status word is a small
/// vocabulary of states, each saying only that the job is queued, executing, finished, errored, or was removed. This
/// class maps it onto <see cref="JobState"/>: a job not yet picked up is queued, one that has started is running, and
/// once it stops the outcome is read precisely enough that a removed job is not reported as a failure and a job that
/// errored tells the caller why.
/// </summary>
public static class RunPodJobStatusMap
{
    /// <summary>
    /// Shown beside a rented run in status that RunPod removed for reaching the time limit it was dispatched with.
    /// It tells the caller what has happened and why, rather than leaving a bare "TIMED_OUT" or a missing reason.
    /// </summary>
    public const string TimedOutMessage = "The rented run reached the time limit it was submitted with and was removed.";

    /// <summary>
    /// Shown when RunPod reports a rented run failed but supplied no reason, so the caller is still told something
    /// rather than an empty error.
    /// </summary>
    public const string FailedWithoutReasonMessage = "The rented run failed, and RunPod gave no reason.";

    /// <summary>
    /// Returns the ordinary job state a RunPod job stands in, or <see langword="null"/> for a state the map does not
    /// recognise. Both <see cref="RunPodJobState.InProgress"/> and <see cref="RunPodJobState.Running"/> mean the
    /// worker has started, so both read as <see cref="JobState.Running"/>.
    /// </summary>
    public static JobState? StateOf(RunPodJobState state)
    {
        // An unrecognised state returns null rather than a guess, so that SnapshotOf can keep the
        // previous snapshot's state. TimedOut counts as Failed here, and ErrorOf supplies the
        // wording that tells it apart from an ordinary failure.
        return state switch
        {
            RunPodJobState.InQueue => JobState.Queued,
            RunPodJobState.InProgress or RunPodJobState.Running => JobState.Running,
            RunPodJobState.Completed => JobState.Succeeded,
            RunPodJobState.Failed or RunPodJobState.TimedOut => JobState.Failed,
            RunPodJobState.Cancelled => JobState.Cancelled,
            _ => null,
        };
    }

    /// <summary>
    /// Returns the reason a stopped RunPod job gives for stopping — spelled out where the bare word is opaque, since
    /// a removed job carries nothing of its own — or <see langword="null"/> when the job has not failed.
    /// </summary>
    /// <param name="status">The status to read.</param>
    /// <returns>The failure reason, or <see langword="null"/> when the job did not fail.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="status"/> is null.</exception>
    public static string? ErrorOf(RunPodJobStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // The timeout case is checked before the Failed case and always starts with the fixed
        // message, adding any reply text after it. For example, an Error of " oom " gives
        // TimedOutMessage followed by a space and "oom".
        if (status.State == RunPodJobState.TimedOut)
        {
            return string.IsNullOrWhiteSpace(status.Error)
                ? TimedOutMessage
                : TimedOutMessage + " " + status.Error.Trim();
        }

        // Every other state, including Cancelled, Completed and unrecognised ones, has no failure
        // text, so a cancelled job is never reported with an error.
        if (status.State != RunPodJobState.Failed)
        {
            return null;
        }

        // A job that failed but reported no reason still gets a message rather than leaving the caller with nothing.
        return string.IsNullOrWhiteSpace(status.Error) ? FailedWithoutReasonMessage : status.Error.Trim();
    }

    /// <summary>
    /// The worker's published error is used only when RunPod says Failed and gives no reason of its
    /// own. For example, Failed with a null Error and a worker Error of "disk full " gives "disk
    /// full". A TimedOut status or a reason supplied by RunPod goes through ErrorOf unchanged.
    /// </summary>
    private static string? FailureOf(RunPodJobStatus status, JobProgress? workers)
    {
        if (status.State == RunPodJobState.Failed && string.IsNullOrWhiteSpace(status.Error)
            && workers?.Error is { } subset && !string.IsNullOrWhiteSpace(subset))
        {
            return subset.Trim();
        }

        return ErrorOf(status);
    }

    /// <summary>
    /// Reads the worker's own publication out of a RunPod status answer. RunPod carries it under the
    /// <c>progress</c> member of <see cref="RunPodJobStatus.Output"/>.
    /// </summary>
    /// <param name="status">The status to read.</param>
    /// <returns>The worker's publication, or <see langword="null"/> when it published none or the answer is absent or malformed.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="status"/> is null.</exception>
    public static JobProgress? PublishedProgress(RunPodJobStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Output must be a JSON object whose "progress" member is also an object. An array, a
        // string, a null, or a missing member returns null without trying to deserialise anything.
        if (status.Output is not { ValueKind: JsonValueKind.Object } output ||
            !output.TryGetProperty(ProgressMember, out JsonElement progress) ||
            progress.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Only JsonException is caught, so a publication with the wrong shape becomes "no
        // publication" rather than breaking the status read. Any other exception still propagates.
        try
        {
            return DeserializePublishedProgress(progress);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Deserialises the worker's bare publication into its own <see cref="JobProgress"/> using the infrastructure's
    /// shared serialiser options.
    /// </summary>
    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification =
            "RunPod /status progress blob; JobProgress uses reflection defaults for additive wire fields.")]
    private static JobProgress? DeserializePublishedProgress(JsonElement progress)
    {
        return JsonSerializer.Deserialize<JobProgress>(progress, InfrastructureJson.Options);
    }

    /// <summary>
    /// Fills an ordinary <see cref="JobProgress"/> with what RunPod measured about the request itself — how long it
    /// waited for a worker and how long it ran — and carries over the worker's own publication when there is one. The
    /// durations are RunPod's there, even when the worker published an elapsed time of its own, because they describe
    /// the rented request rather than the step it ran.
    /// </summary>
    /// <param name="status">The status to read.</param>
    /// <param name="phase">
    /// The timing phase a status that published none should be keyed as — normally the submitting orchestrator's own
    /// job kind, so an answer that is silent leaves the caller knowing which kind of work was on the other end rather
    /// than nothing at all. A publication's own phase always wins, because it names what the worker actually ran.
    /// </param>
    /// <returns>Progress describing the rented request and, when present, the step itself.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="status"/> is null.</exception>
    public static JobProgress ProgressOf(RunPodJobStatus status, string? phase = null)
    {
        ArgumentNullException.ThrowIfNull(status);

        // The worker's publication, if there is one, is the base. Without it, a fresh progress
        // keyed only by the fallback phase is used.
        JobProgress? workers = PublishedProgress(status);
        JobProgress carried = workers
            ?? new JobProgress { Phase = phase };
        // RunPod's DelayTime and ExecutionTime replace the worker's values only when they are
        // present. For Error, failure text is used first. Otherwise a non-terminal status keeps
        // the worker's error, and a terminal one clears it: a Completed reply whose worker
        // published Error "warn" ends with a null Error.
        return carried with
        {
            Phase = carried.Phase ?? phase,
            QueuedMilliseconds = status.DelayTime ?? carried.QueuedMilliseconds,
            RunningMilliseconds = status.ExecutionTime ?? carried.RunningMilliseconds,
            Done = status.State == RunPodJobState.Completed,
            Cancelled = status.State == RunPodJobState.Cancelled,
            Error = FailureOf(status, workers) ?? (status.IsTerminal ? null : carried.Error),

            // RunPod's own answer says nothing about pausing.
            Paused = false,
            CreditPaused = false,
        };
    }

    /// <summary>
    /// Composes one ordinary job snapshot from the submitted job and the RunPod status read just now.
    /// </summary>
    /// <param name="job">The submitted remote job.</param>
    /// <param name="status">The live RunPod status answer.</param>
    /// <param name="readAtUtc">The instant the status was read, used for start and completion where the answer does not supply them.</param>
    /// <param name="previous">An earlier snapshot to inherit timeline facts from, or <see langword="null"/>.</param>
    /// <returns>The resulting immutable snapshot.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="job"/> or <paramref name="status"/> is null.</exception>
    public static JobSnapshot SnapshotOf(
        RemoteJob job,
        RunPodJobStatus status,
        DateTimeOffset readAtUtc,
        JobSnapshot? previous = null)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(status);

        // A state the map does not recognise keeps the previous snapshot's state, or falls back to
        // Queued when there is no previous snapshot.
        JobState state = StateOf(status.State) ?? previous?.State ?? JobState.Queued;
        bool terminal = state.IsTerminal();
        // Once a start time is set it is inherited unchanged. Otherwise it is stamped with
        // readAtUtc the first time a state other than Queued is seen, so a job first seen already
        // finished gets the same start and completion time.
        DateTimeOffset? started = previous?.StartedUtc ?? (state == JobState.Queued ? null : readAtUtc);

        // CompletedUtc follows the same rule as the start time: it is inherited, or stamped at
        // readAtUtc on the first terminal read. The job's Kind becomes the progress phase whenever
        // the worker published none.
        return new JobSnapshot
        {
            Id = job.Id,
            Kind = job.Kind,
            State = state,
            Progress = ProgressOf(status, job.Kind),
            Error = FailureOf(status, PublishedProgress(status)),
            SubmittedUtc = job.SubmittedUtc,
            StartedUtc = started,
            CompletedUtc = previous?.CompletedUtc ?? (terminal ? readAtUtc : null),
        };
    }

    /// <summary>The wire name of the worker-published nested member inside a RunPod status output.</summary>
    public const string ProgressMember = "progress";
}
