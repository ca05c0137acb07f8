/*
 * Decides where a job's GPU time may be booked. The optional placement a launch asked for is
 * combined with the owner's optional Europe-only setting, and the result collapses to Europe
 * unless worldwide booking is positively allowed. WireName then turns the result into the word
 * sent to the service. The store interface holds this desktop's Europe-only flag, and the state
 * constants give the words a job's state is reported in. The start result carries what the service
 * answers on admission, including hold timing and delivery mode.
 */
namespace Calletec.Core.Cloud;

/// <summary>
/// Where a likeness's pictures are made — in Europe, or anywhere the Cloud can book at the
/// best price. Chosen at the sign-on Blank screen, per person, and remembered; the madam may
/// change her mind as many times as she likes.
///
/// Europe is the floor and the default — a madam who never sees the screen is never sent
/// abroad. Anywhere is a deliberate preference, honoured only for that person alone.
/// </summary>
public static class CalletecCloudPlacements
{
    /// <summary>
    /// These strings are the wire form. WireName is the only mapping from enum to wire string shown
    /// here.
    /// </summary>
    public const string EuropeWireName = "europe";
    public const string AnywhereWireName = "anywhere";

    /// <exception cref="ArgumentOutOfRangeException"><paramref name="placement"/> is not a real placement.</exception>
    public static string WireName(CalletecCloudPlacement placement) => placement switch
    {
        CalletecCloudPlacement.Europe => EuropeWireName,
        CalletecCloudPlacement.Anywhere => AnywhereWireName,
        _ => throw new ArgumentOutOfRangeException(nameof(placement), placement, "Not a Calletec Cloud placement."),
    };

    /// <summary>
    /// What a launch says it wants, given what the madam asked for (<c>null</c> if she didn't)
    /// and what her North Star says about the wider world (<c>null</c> if there is none).
    /// Anywhere only where the North Star allows the wider world and the madam did not ask
    /// for Europe; Europe otherwise (the same floor as
    /// <see cref="Bridge.CalletecCloudPlacementChoice.Resolve"/>). With no North Star at all
    /// this resolves to the standing Europe-first default.
    /// </summary>
    public static CalletecCloudPlacement Resolve(CalletecCloudPlacement? asked, bool? ownerEuropeOnly)
    {
        // Anywhere needs an explicit false from ownerEuropeOnly; null counts the same as true.
        // Examples: (null, false) gives Anywhere; (Anywhere, null) gives Europe; (Europe, false)
        // gives Europe; (Anywhere, true) gives Europe.
        var worldwide = ownerEuropeOnly is { } europeOnly && !europeOnly
                        && asked is null or CalletecCloudPlacement.Anywhere;
        return worldwide ? CalletecCloudPlacement.Anywhere : CalletecCloudPlacement.Europe;
    }
}

/// <summary>The current choice the madam dialed at Blank — the one the NEXT launch sends; a launch another desktop started is never this one's yet, so it falls back to the North Star the same as <c>null</c>.</summary>
public interface ICalletecCloudPlacementStore
{
    /// <summary>Last value this desktop saw or wrote.</summary>
    bool EuropeOnly { get; }

    /// <summary>
    /// EuropeOnly is the last value seen or written from anywhere. EuropeOnlyChoice only reports
    /// this desktop's own dial, and its default implementation returns null for implementers that
    /// do not override it.
    /// </summary>
    void SetEuropeOnly(bool europeOnly);

    event EventHandler? EuropeOnlyChanged;

    /// <summary>The value this desktop itself last dialed (persisted), or <c>null</c> if she never has.</summary>
    bool? EuropeOnlyChoice => null;
}

/// <summary>The state a Calletec Cloud job has reached — written in one place so the contract's words are typed once.</summary>
public static class CalletecCloudJobStates
{
    /// <summary>
    /// Succeeded, Failed, Cancelled and Unknown are the four terminal words checked by IsTerminal.
    /// </summary>
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    /// <summary>
    /// Unknown counts as terminal, so a job whose state cannot be read is treated as finished, not
    /// waited on.
    /// </summary>
    public const string Unknown = "unknown";

    /// <summary>
    /// The job is charged but not on the GPUs, because the account has reached its spend
    /// ceiling — bought minutes do not widen the ceiling, so buying more could not help.
    /// It resumes on its own when spend clears; the whole budget of the charge survives.
    /// </summary>
    public const string Held = "held";

    /// <summary>
    /// A reason word, not a state. IsTerminal does not recognise it, and it is distinct from the
    /// Held state itself.
    /// </summary>
    public const string HeldPastCeilingReason = "held_past_ceiling";

    /// <summary>
    /// Case-sensitive pattern match. Held, and any word not listed here (for instance a running
    /// state), returns false, so the job is still treated as live.
    /// </summary>
    public static bool IsTerminal(string state) =>
        state is Succeeded or Failed or Cancelled or Unknown;
}

/// <summary>What Calletec Cloud says back when a job is started, and what its state is at birth.</summary>
public sealed class CalletecCloudJobStartResult
{
    /// <summary>
    /// Required, so a result cannot be built without a job id.
    /// </summary>
    public required string JobId { get; init; }

    /// <summary>The state right after admission — still confirming, or already past.</summary>
    public required string State { get; init; }

    /// <summary>The job's newest GPU utilisation signal, if its runner has come up.</summary>
    public double? GpuUtilPercent { get; init; }

    /// <summary>
    /// Like the other optional members, this stays null unless the reply supplies it.
    /// </summary>
    public long? ProgressAtMs { get; init; }

    /// <summary>
    /// The service owns the result's handoff: once the job reaches a terminal state it brings
    /// the result itself, under the job id. The desktop must still confirm from the status
    /// endpoint before it calls the result machine, so it can bind the result to this launch.
    /// </summary>
    public bool AwaitingDelivery { get; init; }

    /// <summary>Optional audit handle for hosted result compatibility paths.</summary>
    public string? ResultHandle { get; init; }

    /// <summary>
    /// Null whenever the reply carries no fast-lane reading.
    /// </summary>
    public CalletecCloudFastLaneRead? FastLane { get; init; }

    /// <summary>Why the job has stopped short of a clean finish, when the cloud can say — the bought minutes ran out before a saved pass; the runner came down; so on.</summary>
    public string? TerminalReason { get; init; }

    /// <summary>
    /// When a <see cref="CalletecCloudJobStates.Held"/> job's hold would ceiling-expire, in
    /// epoch milliseconds — the control plane's <c>held_until_ms</c>, carried so the
    /// restart-recovery preflight persists the exact server instant instead of re-deriving a
    /// guessed one from the hold timestamps. Null for any other state and for a
    /// cloud server that does not send it.
    /// </summary>
    public long? HeldUntilMs { get; init; }
}
