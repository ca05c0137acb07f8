/*
 * Tests whether a RunPod key may submit by cancelling a freshly made job id, then turns the
 * outcome into a verdict. Success, or a non-transient answer about the job, means it may submit; a
 * key failure names which one; a transient failure leaves the question open. RunPod's raw detail
 * travels with the verdict.
 */
namespace Calletec.Infrastructure.RunPod;

/// <summary>
/// The outcome of asking RunPod whether the key on the wire is permitted to submit.
/// </summary>
/// <param name="Verdict">What RunPod said.</param>
/// <param name="Detail">
/// RunPod's own rejection text, kept verbatim so it can be reproduced against RunPod if this probe and
/// the key ever disagree.
/// </param>
public sealed record RestrictedKeySubmitProbeResult(RestrictedKeySubmitVerdict Verdict, string? Detail = null);

/// <summary>
/// Asks RunPod whether the key on the wire is permitted to submit, without submitting anything.
/// </summary>
/// <remarks>
/// The probe asks RunPod to cancel a job id no job can have. A key that is not permitted is refused
/// before the id is looked at; a permitted one gets an answer about the job itself, which is enough to
/// show it may submit. One request, one answer: a failed request is not retried here.
/// </remarks>
public static class RestrictedKeySubmitProbe
{
    /// <summary>
    /// Where the probe's ids start, so RunPod's log of what it refused says what it was.
    /// </summary>
    public const string JobIdPrefix = "calletec-key-check-";

    public static async Task<RestrictedKeySubmitProbeResult> ProbeAsync(
        IRunPodDataApi data, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(data);

        // A new GUID on every call, in its 32-digit N form, makes an id that no earlier job can
        // have.
        string jobId = JobIdPrefix + Guid.NewGuid().ToString("N");
        try
        {
            await data.CancelAsync(jobId, cancellationToken).ConfigureAwait(false);
        }
        catch (RunPodException answered)
        {
            // Only RunPodException is turned into a verdict; any other exception leaves this
            // method.
            return new RestrictedKeySubmitProbeResult(Verdict(answered), answered.Detail);
        }

        return new RestrictedKeySubmitProbeResult(RestrictedKeySubmitVerdict.MaySubmit);
    }

    /// <summary>
    /// The key failures are matched before the transient test, so a refusal of the key is reported
    /// as such even if the same answer is marked transient.
    /// </summary>
    private static RestrictedKeySubmitVerdict Verdict(RunPodException answered) => answered.Failure switch
    {
        RunPodFailure.KeyNotPermitted => RestrictedKeySubmitVerdict.NotPermitted,
        RunPodFailure.KeyRejected => RestrictedKeySubmitVerdict.KeyRejected,
        RunPodFailure.NoKey => RestrictedKeySubmitVerdict.NoKey,

        // A transient failure says nothing about the key; the next refresh can ask again.
        _ when answered.IsTransient => RestrictedKeySubmitVerdict.Unanswered,

        // The key got past the permission check and RunPod answered about the job itself: that is the
        // capability proof.
        _ => RestrictedKeySubmitVerdict.MaySubmit
    };
}
