/*
 * Declares the store for the chosen training lane and last training job, plus plain holders for
 * the plane's job and fast-lane readings and its lane price quote.
 */
namespace Calletec.Core.Cloud;

/// <summary>
/// Where the last training lane was chosen, and which training job was started last.
/// </summary>
public interface ICalletecCloudTrainLaneStore
{
    CalletecCloudTrainLane Lane { get; }

    void SetLane(CalletecCloudTrainLane lane);

    string? LastTrainJobId { get; }

    void RememberTrain(string jobId);

    /// <summary>
    /// Changed carries only EventArgs; the new values must be read back from the store.
    /// </summary>
    event EventHandler Changed;

    /// <summary>
    /// Drops a training job the app should no longer show.
    /// </summary>
    void ForgetTrain(string jobId) { }

    /// <summary>
    /// Whether the last training job ran on Calletec Cloud.
    /// </summary>
    bool LastTrainOnCalletecCloud => false;

    /// <summary>
    /// Like ForgetTrain and LastTrainOnCalletecCloud, this has a default body, so an implementation
    /// that does not override it drops the value without error.
    /// </summary>
    void RememberWhereLastTrainRan(bool onCalletecCloud) { }
}

/// <summary>
/// What the plane has said about the fast lane of a job. The words are exactly the plane's;
/// the app never invents one.
/// </summary>
public sealed class CalletecCloudFastLaneRead
{
    /// <summary>
    /// The plane's exact outcome words; Outcome and Reason stay raw strings, so an unlisted word is
    /// kept, not mapped.
    /// </summary>
    public const string Bound = "bound";
    public const string PremiumRefunded = "premium_refunded";
    public const string Unbound = "unbound";
    public const string BoundLate = "bound_late";

    public const string Converted = "converted";

    public decimal? PremiumCredits { get; init; }

    public int? BindWindowMs { get; init; }

    public string? Outcome { get; init; }

    public string? Reason { get; init; }

    public int? BoundAfterMs { get; init; }
}

/// <summary>One job, as the plane last wrote it down. Only the fields this app has any use for.</summary>
public sealed class CalletecCloudJobSnapshot
{
    public required string JobId { get; init; }

    public required string State { get; init; }

    /// <summary>
    /// Lane keeps the raw wire word; CalletecCloudTrainLanes.Parse would read null here as
    /// standard.
    /// </summary>
    public string? Lane { get; init; }

    public CalletecCloudFastLaneRead? FastLane { get; init; }
}

/// <summary>
/// What the plane quotes for a training job on each lane, in credits.
/// </summary>
public sealed class CalletecCloudTrainLaneQuote
{
    /// <summary>
    /// Both figures are taken as quoted; nothing here derives FastCredits from PriceMultiplier.
    /// </summary>
    public required decimal StandardCredits { get; init; }

    public required decimal FastCredits { get; init; }
}
