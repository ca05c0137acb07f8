/*
 * Connects job requests to the secure control-plane client to quote, start, read back, complete
 * and cancel cloud jobs. A training start first checks that a consent record and an age screen are
 * present. It then stamps the screened set's hash into the JSON input and packs the photographs
 * into a temporary tar, adding its digest and length to the input. The archive is deleted however
 * the start ends, and the work passes to StartAndUploadAsync. A start that does not happen is
 * recorded under a new local reference: a training throws it, any other kind answers null.
 * IsNoAnswer maps network, protocol and parse failures, and cancellations the caller did not
 * request, to null or false. A journal entry is cleared only when the service shows the job ended
 * or unknown, or a bounded cancel succeeds.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calletec.Core.Cloud;
using Calletec.Core.Jobs;
using Calletec.Core.Project;
using Calletec.Core.Safeguards;
using Calletec.Core.Transfer;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Transfer;
using Calletec.Infrastructure.Transport;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// The loop's view of the control-plane client: start one production job from its evidence, read
/// it back, cancel it. Everything else about speaking to the service lives behind the client; what
/// is here is the per-kind wiring.
/// </summary>
public sealed partial class CalletecCloudJobStarter
    : ICalletecCloudJobStarter, ICalletecCloudJobPoll, ICalletecCloudJobQuote
{
    /// <summary>
    /// Every public call checks IsConfigured first, so an unconfigured client gives null or false
    /// rather than a request.
    /// </summary>
    private readonly ICalletecSecureCloudControlPlaneClient _client;
    /// <summary>
    /// Null is passed straight to CalletecCloudPlacements.Resolve and RenderChoiceFor, so both must
    /// accept an absent remembered choice.
    /// </summary>
    private readonly Calletec.Core.Cloud.ICalletecCloudPlacementStore? _placement;
    /// <summary>
    /// When null, a training is refused outright in EnsureTrainSafeguardsAsync, and the local
    /// render check in TryStartAsync is skipped.
    /// </summary>
    private readonly IPicturedConsentStore? _picturedConsent;
    /// <summary>
    /// When null, a training is refused with NotAgeCheckedSentence; nothing is packed or sent.
    /// </summary>
    private readonly Calletec.Infrastructure.Transfer.ITrainingSetAgeScreen? _ageScreen;
    /// <summary>
    /// Optional: when null every Clear is skipped, and TryReadAsync never finds a sender to test.
    /// </summary>
    private readonly Calletec.Core.Cloud.ICalletecCloudJobJournal? _journal;
    /// <summary>
    /// Optional: when null a failed start is still thrown or answered null, just not recorded.
    /// </summary>
    private readonly Calletec.Core.Cloud.ICalletecCloudStartFailureLog? _failures;

/// <summary>
/// Not age-checked, and therefore not sent.
/// </summary>
	public const string NotAgeCheckedSentence =
		"Calletec could not age-check your photographs, so they were not sent to Calletec Cloud.";

/// <summary>
/// The result-handle parameter that asks for a finished job's product as a converted likeness.
/// </summary>
public const string LikenessParameter = "likeness";

/// <summary>
/// The extension a downloaded likeness is kept under.
/// </summary>
	public const string LikenessExtension = ".safetensors";

/// <summary>
/// The result-handle parameter that names the job's reference frame.
/// </summary>
	internal const string FrameParameter = "frame";

	/// <summary>
	/// The result-handle parameter that carries how many frames the rendered result has, when it
	/// is more than one.
	/// </summary>
		internal const string FrameCountParameter = "frames";

/// <summary>The largest frame count a result handle may carry.</summary>
	internal const int MaxResultFrames = 1000;

/// <summary>
/// How often the frames of a result are asked for, and no more.
/// </summary>
	internal const int FrameAttempts = 2;

/// <summary>
/// The photographs are more than the service takes in one training: nothing is sent and nothing
/// is spent.
/// </summary>
public const string PhotographsTooLargeSentence =
    "Your photographs are more than Calletec Cloud can take in one training, so they were not sent and no credits were spent. Keep fewer photographs, then try again.";

/// <summary>Not offered — the Cloud gave the photographs no address to be uploaded to.</summary>
public const string NoPlaceForPhotographsSentence =
    "Calletec Cloud did not give your photographs a place to go, so they were not sent and no credits were spent. Try again later.";

/// <summary>The control-plane service's own state name for a job waiting on its inputs.</summary>
internal const string AwaitingInputsState = "awaiting_inputs";

/// <summary>
/// How long reading back, or cancelling, a job after its inputs step failed may take, and no
/// more. A job still waiting on inputs that will never come is cancelled rather than left
/// occupying the service.
/// </summary>
	internal static readonly TimeSpan ReadAfterFailedInputsReady = TimeSpan.FromSeconds(5);

/// <summary>
/// <paramref name="journal"/> is how a start is remembered past this call: what sits in it is
/// something that should be read back, reported, or cancelled.
/// </summary>
public CalletecCloudJobStarter(
    ICalletecSecureCloudControlPlaneClient client,
    Calletec.Core.Cloud.ICalletecCloudPlacementStore? placement = null,
    IPicturedConsentStore? picturedConsent = null,
    Calletec.Infrastructure.Transfer.ITrainingSetAgeScreen? ageScreen = null,
    Calletec.Core.Cloud.ICalletecCloudJobJournal? journal = null,
    Calletec.Core.Cloud.ICalletecCloudStartFailureLog? failures = null)
{
    _client = client;
    _placement = placement;
    _picturedConsent = picturedConsent;
    _ageScreen = ageScreen;
    _journal = journal;
    _failures = failures;
}

/// <summary>
/// What this request would cost, or null. Built through the same wiring as the start it
/// previews, so the price shown for a job is its price for the place that was chosen.
/// </summary>
public async Task<decimal?> TryQuoteAsync(
    Calletec.Core.Cloud.CalletecCloudJobStartRequest request,
    CancellationToken cancellationToken = default)
{
    ArgumentNullException.ThrowIfNull(request);

    // No tier or no configured client means no price can be asked for, so null is returned without
    // a request.
    if (string.IsNullOrWhiteSpace(request.TierId) || !_client.IsConfigured)
    {
        return null;
    }

    try
    {
        // The request mirrors what TryStartAsync would send: the lane is only passed for
        // "train-pipeline" and only when the request has one; every other kind sends a null lane.
        return await _client.QuoteAsync(
                new CalletecSecureCloudStartRequest
                {
                    Kind = request.Kind,
                    Tier = request.TierId,
                    // The same place the start resolves for, and the same remembered
                    // answer first.
                    Placement = Calletec.Core.Cloud.CalletecCloudPlacements.Resolve(
                        request.Placement,
                        _placement?.EuropeOnly),

                    // The same input and lane the start sends.
                    Input = request.Input,
                    Lane = string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal)
                        ? request.Lane is { } lane ? Calletec.Core.Cloud.CalletecCloudTrainLanes.WireName(lane) : null
                        : null,

                    RenderChoice = CalletecSecureCloudStartRequest.RenderChoiceFor(
                        request.Kind,
                        _placement?.EuropeOnlyChoice),
                },
                cancellationToken)
            .ConfigureAwait(false);
    }
    // Network failure is expected and offline-first, so a missing quote is the whole result.
    catch (Exception ex) when (
        ex is HttpRequestException or InvalidOperationException or JsonException
        || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
    {
        // The filter matches IsNoAnswer, so a cancellation the caller itself requested still
        // propagates instead of reading as "no quote".
        return null;
    }
}

/// <summary>
/// Reads one job back. Null when Cloud is not configured or the service gave no answer.
/// </summary>
public async Task<CalletecCloudJobStartResult?> TryReadAsync(
    string jobId,
    CancellationToken cancellationToken = default)
{
    ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
    if (!_client.IsConfigured)
    {
        return null;
    }

    try
    {
        // The caller's token governs this read; a cancellation it requested is not caught below
        // and propagates.
        var job = await _client.GetStatusAsync(jobId, cancellationToken).ConfigureAwait(false);

        // The service had no record at all — reported as what it said.
        if (job is null)
        {
            // Kept distinct from the null below: "unknown" means the service answered and had no
            // record, while null means there was no answer at all.
            return new CalletecCloudJobStartResult { JobId = jobId, State = "unknown" };
        }

        // A job still waiting on its inputs whose local sender is gone will never receive them:
        // it is cancelled and dropped from the journal instead of being left looking in flight.
        if (
            string.Equals(job.State, AwaitingInputsState, StringComparison.Ordinal) &&
            _journal is ICalletecCloudInputSenders senders &&
            senders.SenderOf(jobId) is { } sender &&
            !sender.IsAlive()
            && await TryCancelBrieflyAsync(jobId).ConfigureAwait(false))
        {
            // Reached only when every earlier test held and the cancel came back terminal within
            // ReadAfterFailedInputsReady. A failed or slow cancel falls through to ToResult, so
            // the job is still reported as awaiting inputs and stays in the journal.
            _journal?.Clear(jobId);
            
            return new CalletecCloudJobStartResult
            {
                JobId = jobId, State = "cancelled", TerminalReason = "cancelled",
            };
        }

        // Every field is passed through as the service gave it; nothing is interpreted here.
        return ToResult(job);
    }
    catch (Exception ex) when (IsNoAnswer(ex, cancellationToken))
    {
        return null;
    }
}

/// <summary>
/// Finishes a job whose inputs are already fixed, through the service's own complete call.
/// Null when Cloud is not configured, the job is unknown, or the service gave no answer.
/// </summary>
public async Task<CalletecCloudJobStartResult?> TryCompleteAsync(
    string jobId,
    CancellationToken cancellationToken = default)
{
    ArgumentException.ThrowIfNullOrWhiteSpace(jobId);

    if (!_client.IsConfigured)
    {
        return null;
    }

    try
    {
        var job = await _client.CompleteAsync(jobId, cancellationToken).ConfigureAwait(false);

        // Unlike TryReadAsync, a job the service has no record of gives null here, not an
        // "unknown" result.
        return job is null ? null : ToResult(job);
    }
    catch (Exception ex) when (IsNoAnswer(ex, cancellationToken))
    {
        return null;
    }
}

/// <summary>
/// Downloads a finished job's result into the folder: one file, or one per frame when the handle
/// carries a frame count (each asked for under its own frame parameter). A likeness is kept under
/// its likeness extension. Null when Cloud is not configured or the service gave no answer.
/// </summary>
public async Task<IReadOnlyList<string>?> TryDownloadResultAsync(
    string jobId,
    string resultHandle,
    string destinationDirectory,
    CancellationToken cancellationToken = default)
{
    ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
    ArgumentException.ThrowIfNullOrWhiteSpace(resultHandle);
    ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);

    if (!_client.IsConfigured)
    {
        return null;
    }

    try
    {
        var (clean, frames) = ResultFrames(resultHandle);
        var paths = new List<string>(frames);
        for (var frame = 0; frame < frames; frame++)
        {
            var handle = frames == 1 ? resultHandle : $"{clean}?{FrameParameter}={frame.ToString(CultureInfo.InvariantCulture)}";
            var path = await _client.DownloadResultAsync(handle, destinationDirectory, jobId, cancellationToken).ConfigureAwait(false);
            paths.Add(AsksForLikeness(resultHandle) ? KeptAsLikeness(path) ?? path : path);
        }

        return paths;
    }
    catch (Exception ex) when (IsNoAnswer(ex, cancellationToken))
    {
        return null;
    }
}

/// <summary>Whether the handle spells the likeness question as its own parameter — exact, and
/// leaving a longer parameter of the same name alone.</summary>
internal static bool AsksForLikeness(string resultHandle)
{
    // Only the text after the first '?' is examined; a handle without one never asks for a
    // likeness.
    var query = resultHandle.IndexOf('?', StringComparison.Ordinal);

    // Each parameter must equal "likeness=1" exactly: "x?frame=2&likeness=1" is true, while
    // "x?likeness=10" and "x?likenesses=1" are false.
    return query >= 0 && resultHandle[(query + 1)..].Split('&').Contains($"{LikenessParameter}=1", StringComparer.Ordinal);
}

/// <summary>What a downloaded likeness is kept under: the file moved to
/// <see cref="LikenessExtension"/>. A move that cannot be made leaves the original where the
/// service put it.</summary>
private static string? KeptAsLikeness(string path)
{
    // For example "out/job.bin" becomes "out/job.safetensors", and a path with no extension gains
    // one.
    var renamed = Path.ChangeExtension(path, LikenessExtension);

    // A file already under the likeness extension needs no move.
    if (string.Equals(path, renamed, StringComparison.Ordinal))
    {
        return path;
    }

    try
    {
        // Overwrite is on, so a file already at the new name is replaced.
        File.Move(path, renamed, true);
        return renamed;
    }
    // A rename that fails for any ordinary reason leaves the file where the service put it.
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        return path;
    }
}

/// <summary>The frame count off a handle's own parameter, with the handle stripped of its query —
/// or the handle unchanged and 1 when there is no query or no valid count in it.</summary>
internal static (string clean, int frames) ResultFrames(string resultHandle)
{
    // A handle without a query keeps its single frame and is returned as given.
    var query = resultHandle.IndexOf('?', StringComparison.Ordinal);
    if (query < 0)
    {
        return (resultHandle, 1);
    }

    // The stripped handle is used only when a valid count is found; otherwise the full handle with
    // its query is returned.
    var clean = resultHandle[..query];
    var parameters = resultHandle[(query + 1)..].Split('&');
    foreach (var parameter in parameters)
    {
        var equals = parameter.IndexOf('=', StringComparison.Ordinal);
        // equals > 0 skips a parameter that starts with '=', and the name must match exactly.
        if (equals > 0
            && string.Equals(parameter[..equals], FrameCountParameter, StringComparison.Ordinal)
            && int.TryParse(parameter[(equals + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            && value is >= 2 and <= MaxResultFrames)
        {
            // The first valid count wins: "h?frames=abc&frames=4" gives ("h", 4).
            // NumberStyles.None rejects signs and spaces, so "+4" and " 4" are skipped, and 1 or
            // 1001 falls outside the range.
            return (clean, value);
        }
    }

    // For example "h?frames=1" gives ("h?frames=1", 1), because a count of one is not carried as a
    // parameter.
    return (resultHandle, 1);
}

/// <summary>
/// Asks that a started job stop. True only when the service reports the job in a terminal state;
/// a job the service cannot find is reported as not having been cancelled.
/// </summary>
public async Task<bool> TryCancelAsync(
    string jobId,
    CancellationToken cancellationToken = default)
{
    ArgumentException.ThrowIfNullOrWhiteSpace(jobId);

    if (!_client.IsConfigured)
    {
        return false;
    }

    try
    {
        var job = await _client.CancelAsync(jobId, cancellationToken).ConfigureAwait(false);

        // A service reply for a job that has not yet reached a terminal state counts as not
        // cancelled, just like no reply.
        return job is not null && CalletecCloudJobStates.IsTerminal(job.State);
    }
    catch (Exception ex) when (IsNoAnswer(ex, cancellationToken))
    {
        return false;
    }
}

/// <summary>
/// What the service says about a job, and only what it says.
/// </summary>
private static CalletecCloudJobStartResult ToResult(CalletecSecureCloudJob job) => new()
{
    JobId = job.Id,
    State = job.State,
    GpuUtilPercent = job.GpuUtilPercent,
    ProgressAtMs = job.ProgressAtMs,
    AwaitingDelivery = job.AwaitingDelivery,
    ResultHandle = job.ResultHandle,
    TerminalReason = job.TerminalReason,
    HeldUntilMs = job.HeldUntilMs,
};

/// <summary>
/// The checks run in a fixed order, and each refusal throws before the next step: project path,
/// consent store, consent for this shipment, age screen present, readable project, at least one
/// photograph, and a screen that permits every photograph. The result gives the photograph count,
/// the set hash, and each photograph's content hash in screen order.
/// </summary>
private async Task<(int Screened, string SetSha256, IReadOnlyList<string> FramesSha256)>
    EnsureTrainSafeguardsAsync(Calletec.Core.Cloud.CalletecCloudJobStartRequest request, CancellationToken cancellationToken)
{
    // The project path comes from the local job request's "project" parameter; without it nothing
    // can be screened, so the start is refused as not age-checked.
    var upload = request.ArtifactsFor as Calletec.Infrastructure.Jobs.JobRequest;
    if (upload is null || !upload.Parameters.TryGetValue("project", out var projectPath)
        || string.IsNullOrWhiteSpace(projectPath))
    {
        throw new Calletec.Infrastructure.Transfer.PhotographsNotSentException(NotAgeCheckedSentence);
    }

    // FIRST, not behind the age check: without a consent record nothing is sent at all.
    if (_picturedConsent is null)
    {
        throw new Calletec.Infrastructure.Transfer.PhotographsNotSentException(
            "These photographs are not uploaded until the person pictured has a consent record.");
    }

    // The shipment consent check for this upload runs before any photograph is read.
    PicturedConsentEnforcement.EnsureShipmentAllowed(upload, _picturedConsent);

    if (_ageScreen is null)
    {
        throw new Calletec.Infrastructure.Transfer.PhotographsNotSentException(NotAgeCheckedSentence);
    }

    List<string> photographs;
    try
    {
        // Only the photographs UploadSelection accepts are screened, and each path is resolved
        // against the project before screening.
        var text = await File.ReadAllTextAsync(projectPath, cancellationToken).ConfigureAwait(false);
        var project = LikenessProject.FromJson(text);
        photographs = Calletec.Core.Transfer.UploadSelection.Accepted(project)
            .Select(image => ProjectImagePaths.Resolve(project, image.Path))
            .ToList();
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
    {
        // A missing, unreadable or malformed project, or a path that cannot be resolved, is
        // reported as not age-checked; the original failure is kept as the inner exception.
        throw new Calletec.Infrastructure.Transfer.PhotographsNotSentException(NotAgeCheckedSentence, ex);
    }

    if (photographs.Count == 0)
    {
        // An empty set is refused rather than sent, so a training never goes out with zero
        // screened photographs.
        throw new Calletec.Infrastructure.Transfer.PhotographsNotSentException(NotAgeCheckedSentence);
    }

    // The photographs already confirmed by an earlier screen, as the gate recorded them.
    var already = AgeScreenGate.ParseConfirmed(
        upload.Parameters.TryGetValue("ageConfirmedPhotographs", out var raw)
            ? raw
            : null);

    AgeScreenDecision decision;
    try
    {
        // Only I/O and access failures are turned into a refusal here; any other failure from the
        // screen propagates as it is.
        decision = await _ageScreen.ScreenBeforeShippingAsync(photographs, already, cancellationToken).ConfigureAwait(false);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        throw new Calletec.Infrastructure.Transfer.PhotographsNotSentException(NotAgeCheckedSentence, ex);
    }

    // The count test makes sure there is exactly one outcome per photograph, so the hashes sent
    // later line up one-to-one with the set that was screened.
    if (!decision.Permits || decision.Outcomes.Count != photographs.Count)
    {
        // The screen's own refusal wording is preferred; the generic sentence is used only when it
        // gives none.
        throw new Calletec.Infrastructure.Transfer.PhotographsNotSentException(
            decision.RefusalMessage ?? NotAgeCheckedSentence);
    }

    return (
        photographs.Count,
        SetSha256(decision),
        [.. decision.Outcomes.Select(outcome => outcome.ContentSha256)]);
}

/// <summary>
/// The screened set's one number: the lowercase hex SHA-256 of the outcomes' content hashes,
/// one LF-terminated line each, in the screen's order.
/// </summary>
internal static string SetSha256(AgeScreenDecision decision)
{
    ArgumentNullException.ThrowIfNull(decision);
    // For outcomes with hashes h1 and h2 this hashes the UTF-8 text "h1\nh2\n", so the same
    // photographs in a different order give a different set hash.
    var joined = string.Concat(decision.Outcomes.Select(outcome => outcome.ContentSha256 + "\n"));

    // The result is always 64 lowercase hex characters.
    return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(joined)));
}

/// <summary>
/// <paramref name="screened"/>, <paramref name="setSha256"/> and <paramref name="acceptance"/> become
/// what the service reads: a top-level <c>ageScreen</c> object and, when there is one, the
/// upload acceptance.
/// </summary>
private static JsonElement WithTrainProof(
    JsonElement? input,
    int screened,
    string setSha256,
    CalletecCloudUploadAcceptance? acceptance)
{
    // A missing or non-object input starts from an empty object. Re-parsing the raw text gives an
    // editable copy and leaves the caller's element untouched.
    var root = input is { ValueKind: JsonValueKind.Object } value
        ? JsonNode.Parse(value.GetRawText()) as JsonObject ?? []
        : new JsonObject();

    // Top-level, beside the rest of the input — NOT under parameters.
    root["ageScreen"] = new JsonObject
    {
        ["permitted"] = true,
        ["photographs"] = screened,
        ["setSha256"] = setSha256,
    };
    // Without an acceptance the input carries only the age screen, and no uploadAcceptance key is
    // written.
    if (acceptance is not null)
    {
        // "O" writes the acceptance time in round-trip ISO 8601 form, independent of the current
        // culture.
        root["uploadAcceptance"] = new JsonObject
        {
            ["accountId"] = acceptance.AccountId,
            ["wordingVersion"] = acceptance.WordingVersion,
            ["acceptedAt"] = acceptance.AcceptedAt.ToString("O", CultureInfo.InvariantCulture),
        };
    }

    // Clone is needed because the document is disposed when this method returns, and its
    // RootElement would not be usable after that.
    using var document = JsonDocument.Parse(root.ToJsonString());

    return document.RootElement.Clone();
}

/// <summary>
/// The one rule for when a failure counts as the service giving no answer: a network, protocol or
/// parse failure, or a cancellation this caller did not ask for.
/// </summary>
private static bool IsNoAnswer(Exception ex, CancellationToken cancellationToken) =>
    ex
        is HttpRequestException
        or InvalidOperationException
        or JsonException
        || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested);

/// <summary>
/// Sends one job for processing: given its kind and a production tier, returns what the service
/// says about it. Null when Cloud is not configured for this user or the job could not be
/// started — except for a training, whose failure to start is thrown with its reason.
/// </summary>
public async Task<Calletec.Core.Cloud.CalletecCloudJobStartResult?> TryStartAsync(
    Calletec.Core.Cloud.CalletecCloudJobStartRequest request,
    CancellationToken cancellationToken = default)
{
    // Null is an argument error here, unlike a missing tier or client, which is recorded as a
    // start that did not happen.
    ArgumentNullException.ThrowIfNull(request);
    // A kind outside the shipped table is not sent.
    Calletec.Core.Jobs.JobKindTable.Shipped.Require(request.Kind);

    // The cloud consent check for what this job would render.
    var cloudRefusal = PicturedConsentEnforcement.CloudRenderRefusal(request.Kind, request.Input, _picturedConsent);
    // Consent for what the job would render is checked before configuration, so a refusal is
    // thrown even when Cloud is not set up.
    if (cloudRefusal is not null)
    {
        throw new RevokedModelException(cloudRefusal);
    }

    // The same answer for the local request this job carries.
    if (_picturedConsent is not null && request.ArtifactsFor is Calletec.Infrastructure.Jobs.JobRequest localRequest)
    {
        // Runs only when a consent store exists and the job carries a local request.
        Calletec.Infrastructure.Consent.PicturedConsentEnforcement.EnsureLocalRenderAllowed(localRequest, _picturedConsent);
    }

    // An unsupported kind is still recorded; a training with one throws, and any other kind
    // answers null.
    if (!Calletec.Core.Cloud.CalletecCloudJobKinds.Accepts(request.Kind))
    {
        return NoStart(request.Kind, string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal), "unsupported_kind");
    }

    // When both are missing, "no_tier" is the reason recorded.
    if (string.IsNullOrWhiteSpace(request.TierId) || !_client.IsConfigured)
    {
        return NoStart(
            request.Kind,
            string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal),
            string.IsNullOrWhiteSpace(request.TierId) ? "no_tier" : "cloud_unavailable");
    }

    var input = request.Input;
    var upload = request.ArtifactsFor as Calletec.Infrastructure.Jobs.JobRequest;

    // EnsureTrainSafeguardsAsync throws unless the local request exists, so the null-forgiving use
    // of upload below always has a value.
    if (string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal))
    {
        var (screened, setSha256, screenedSet) =
            await EnsureTrainSafeguardsAsync(request, cancellationToken).ConfigureAwait(false);
        input = WithTrainProof(input, screened, setSha256, request.UploadAcceptance);
        // The parameters are copied into a new dictionary, so the caller's request keeps its
        // original parameters; the screened hashes are joined with commas in screen order.
        upload = upload! with
        {
            // What this job decided about its photographs goes out with it.
            Parameters = new Dictionary<string, string>(upload.Parameters, StringComparer.Ordinal)
            {
                ["screenedPhotographsSha256"] = string.Join(',', screenedSet),
            },
        };
    }

    var isTrain = string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal);
    string? photographsObject = null;
    string? likenessPath = null;

    // The finally below deletes the archive on every exit: return, throw or cancellation.
    try
    {
	        // A render names the likeness it applies; it must be a file this process can open.
	        if (
	            upload is not null
	            && !isTrain
	            && upload.Parameters.TryGetValue("checkpoint", out var trained)
	            && !string.IsNullOrWhiteSpace(trained))
	        {
	            try
	            {
	                // Called only for its check; the returned name is not used, and an invalid
	                // name fails with an exception caught below.
	                Calletec.Infrastructure.Transfer.RenderShipment.FileNameFor(trained);
	                // Opening the file, then closing it at once, proves the process can read the
	                // likeness before any job exists.
	                using var sample = new FileStream(trained, FileMode.Open, FileAccess.Read, FileShare.Read);
	                likenessPath = trained;
	            }
	            // A likeness that cannot be presented starts nothing.
	            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
	            {
	                // A likeness that cannot be opened answers null directly, without a failure
	                // record or a thrown reason.
	                return null;
	            }
	        }

	        if (upload is not null && isTrain)
	        {
	            try
	            {
		                // The archive name is new for each call, so concurrent starts never share
		                // a temporary file.
		                var sourceFrames = await Calletec.Infrastructure.Transport.SecureCloudJobArtifactEntryBuilder
		                    .BuildEntriesAsync(upload, cancellationToken).ConfigureAwait(false);
		                // The photographs are packed into one temporary archive, removed when this
		                // call ends either way.
		                photographsObject = Path.Combine(
		                    Path.GetTempPath(),
		                    "calletec-cloud-set-" + Guid.NewGuid().ToString("N") + ".tar");
		                // The digest and length are those of the packed archive, which is the
		                // exact file uploaded later.
		                var (sha256, length) = await CalletecCloudTrainingStart
		                    .PackAsync(sourceFrames, photographsObject, cancellationToken)
		                    .ConfigureAwait(false);

		                // These go under "parameters", while the age-screen proof stays at the top
		                // level of the input.
		                input = WithPhotographs(input, sha256, length);
	            }
	            catch (Calletec.Infrastructure.Transport.PhotographNotStrippableException ex)
	            {
	                // A photograph that cannot be stripped becomes a refusal that keeps its own
	                // message.
	                throw new Calletec.Infrastructure.Transfer.PhotographsNotSentException(ex.Message, ex);
	            }
	            catch (Calletec.Infrastructure.Transfer.PhotographsNotSentException)
	            {
	                // This is caught ahead of the broad filter below, so a refusal is never turned
	                // into "photographs_unreadable".
	                throw;
	            }
	            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
	                or InvalidOperationException or JsonException or ArgumentException)
	            {
	                // Reached only for a training, so NoStart throws here, with the finally still
	                // deleting the partly written archive.
	                return NoStart(request.Kind, isTrain, "photographs_unreadable");
	            }
	        }

	        // Gets the input with its proof and archive digest, plus the likeness path or the
	        // archive path, whichever applies.
	        return await StartAndUploadAsync(
            request, request.TierId, input, likenessPath, photographsObject,
            isTrain, cancellationToken)
            .ConfigureAwait(false);
    }
    finally
    {
        if (photographsObject is not null)
        {
            TryDelete(photographsObject);
        }
    }
}

            /// <summary>
            /// Starts the job on the control plane, records it as in flight, sends its likeness or
            /// photographs to the upload address the plane gave, and tells the plane its inputs are
            /// ready. A start the plane did not answer is recorded as not started; a failed
            /// inputs-ready is settled by reading the job back.
            /// </summary>
            private async Task<CalletecCloudJobStartResult?> StartAndUploadAsync(
                CalletecCloudJobStartRequest request,
                string? tierId,
                JsonElement? input,
                string? likenessPath,
                string? photographsObject,
                bool isTrain,
                CancellationToken cancellationToken)
            {
                CalletecSecureCloudJob job;
                try
                {
                    job = await _client.StartAsync(
                            new CalletecSecureCloudStartRequest
                            {
                                Kind = request.Kind,
                                Tier = tierId ?? string.Empty,
                                Placement = Calletec.Core.Cloud.CalletecCloudPlacements.Resolve(request.Placement, _placement?.EuropeOnly),
                                Input = input,
                                Lane = isTrain && request.Lane is { } lane ? Calletec.Core.Cloud.CalletecCloudTrainLanes.WireName(lane) : null,
                                RenderChoice = CalletecSecureCloudStartRequest.RenderChoiceFor(request.Kind, _placement?.EuropeOnlyChoice),
                            },
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (IsNoAnswer(ex, cancellationToken))
                {
                    return NoStart(request.Kind, isTrain, "start_unanswered");
                }

                _journal?.Record(new Calletec.Core.Cloud.CalletecCloudJournalEntry(job.Id, request.Kind, DateTimeOffset.UtcNow));
                if (!await UploadAsync(job, likenessPath, photographsObject, cancellationToken).ConfigureAwait(false))
                {
                    return ToResult(job);
                }

                try
                {
                    return ToResult(await _client.InputsReadyAsync(job.Id, cancellationToken).ConfigureAwait(false));
                }
                catch (Exception ex)
                {
                    return await AfterInputsReadyFailedAsync(job.Id, ex, cancellationToken).ConfigureAwait(false);
                }
            }

            /// <summary>
            /// Records why a start did not happen, under a new local reference. A training's
            /// failure is thrown with that reason and reference; any other kind answers null.
            /// </summary>
            private CalletecCloudJobStartResult? NoStart(string kind, bool isTrain, string reason)
            {
                // The reference is made locally because no job exists yet; the same reference is
                // both recorded and carried by the exception.
                var reference = Calletec.Core.Cloud.CalletecCloudStartFailure.NewLocalReference();
                
                _failures?.Record(kind, reason, reference);

                if (isTrain)
                {
                    // Thrown after the record, so the logged reason and the one the caller sees
                    // always match.
                    throw new Calletec.Core.Cloud.CalletecCloudStartFailedException(reason, reference);
                }

                return null;
            }

            /// <summary>
            /// Settles a job whose inputs step failed: it reads the job back and clears, cancels or
            /// reports it, then rethrows the failure unless it was just the service giving no
            /// answer.
            /// </summary>
            private async Task<CalletecCloudJobStartResult?> AfterInputsReadyFailedAsync(
                string jobId,
                Exception failure,
                CancellationToken cancellationToken)
            {
                // Whether this process's own cancellation is what this failure carries.
                var ownersCancel = failure is OperationCanceledException && cancellationToken.IsCancellationRequested;

                // Anything other than the service giving no answer propagates once the read-back
                // has settled.
                var rethrow = ownersCancel || !IsNoAnswer(failure, cancellationToken);

                // Stays null unless the job is found past its inputs and this process did not
                // cancel it.
                CalletecCloudJobStartResult? started = null;

                // Bounded: even a service that answers this read slowly costs nothing beyond
                // ReadAfterFailedInputsReady.
                CalletecSecureCloudJob? now = null;
                var readable = false;
                // A separate token is used, so the read still happens when the caller's own token
                // is what failed.
                using (var briefly = new CancellationTokenSource(ReadAfterFailedInputsReady))
                {
                    try
                    {
                        now = await _client.GetStatusAsync(jobId, briefly.Token).ConfigureAwait(false);
                        // Stays false when the read gets no answer; then the journal and job are
                        // left untouched.
                        readable = true;
                    }
                    catch (Exception ex) when (IsNoAnswer(ex, CancellationToken.None))
                    {
                        // No answer: the job is left as it is.
                    }
                }

                if (readable)
                {
                    // No record of the job, or a job that has already ended, leaves nothing to
                    // chase: its journal entry is dropped.
                    if (now is null)
                    {
                        _journal?.Clear(jobId);
                    }
                    else if (CalletecCloudJobStates.IsTerminal(now.State))
                    {
                        _journal?.Clear(jobId);
                    }
                    else if (string.Equals(now.State, AwaitingInputsState, StringComparison.Ordinal))
                    {
                        // A job still waiting on its inputs would never receive them, so it is
                        // cancelled.
                        await CancelAndForgetAsync(jobId).ConfigureAwait(false);
                    }
                    else if (ownersCancel)
                    {
                        // The owner cancelled, so a job that already moved past its inputs is
                        // stopped as well.
                        await CancelAndForgetAsync(jobId).ConfigureAwait(false);
                    }
                    else
                    {
                        // Advanced past its inputs anyway: reported as what the service says.
                        started = ToResult(now);
                    }
                }
                
                if (rethrow)
                {
                    // The original exception is rethrown with its stack trace intact, after the
                    // journal has been settled.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                }

                // For example, an HttpRequestException with a job read back as running gives that
                // job's result; the same job under the caller's cancellation is cancelled instead,
                // and the cancellation rethrown.
                return started;
            }

            // A job the service will not end is kept in the journal; it is dropped only once the
            // service has actually ended it.
            private async Task CancelAndForgetAsync(string jobId)
            {
                // Clears the journal only when the service reports a terminal state; a failed or
                // slow cancel keeps the entry so it can be chased later.
                if (await TryCancelBrieflyAsync(jobId).ConfigureAwait(false))
                {
                    _journal?.Clear(jobId);
                }
            }

            // A cancel bounded by ReadAfterFailedInputsReady; running out of time reads as not
            // having been cancelled.
            private async Task<bool> TryCancelBrieflyAsync(string jobId)
            {
                using var briefly = new CancellationTokenSource(ReadAfterFailedInputsReady);
                try
                {
                    // TryCancelAsync checks IsNoAnswer against this same token, so a timeout is
                    // not swallowed there; it arrives here as an OperationCanceledException and
                    // becomes false.
                    return await TryCancelAsync(jobId, briefly.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (briefly.IsCancellationRequested)
                {
                    return false;
                }
            }

            /// <summary>
            /// Puts the packed photographs — or, for a render, the likeness — to the upload address
            /// the service gave the job. A job with photographs but no address for them is
            /// cancelled and refused. False when there was nothing to upload.
            /// </summary>
            private async Task<bool> UploadAsync(
    CalletecSecureCloudJob job,
    string? likenessPath,
    string? photographsObject,
    CancellationToken cancellationToken)
{
    // The photograph archive takes precedence, and a likeness is considered only when there is no
    // archive.
    if (photographsObject is not null)
    {
        if (string.IsNullOrWhiteSpace(job.PhotographsUploadUrl))
        {
            // The job is cancelled before the refusal, so a job awaiting photographs that can
            // never arrive is not left running.
            await CancelAndForgetAsync(job.Id).ConfigureAwait(false);
            // The service's job id serves as the reference here, since a job already exists.
            _failures?.Record("train-pipeline", "no_upload_address", job.Id);
            throw new Calletec.Infrastructure.Transfer.PhotographsNotSentException(NoPlaceForPhotographsSentence)
            {
                ReferenceId = job.Id,
            };
        }

        // 1 << 20 gives a 1 MiB buffer, and the file is opened for asynchronous reads.
        await using (var stream =
            new FileStream(photographsObject, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true))
        {
            await _client.PutPresignedAsync(new Uri(job.PhotographsUploadUrl), stream, cancellationToken).ConfigureAwait(false);
            return true;
        }
    }

    // A likeness with no upload address is skipped without error, and the method returns false.
    if (likenessPath is not null && !string.IsNullOrWhiteSpace(job.LikenessUploadUrl))
    {
        await using (var stream =
            new FileStream(likenessPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true))
        {
            await _client.PutPresignedAsync(new Uri(job.LikenessUploadUrl), stream, cancellationToken).ConfigureAwait(false);
            return true;
        }
    }

    return false;
}

    /// <summary>
    /// Puts the packed photographs' digest and byte count under the input's <c>parameters</c>,
    /// creating that object when it is missing.
    /// </summary>
    private static JsonElement WithPhotographs(JsonElement? input, string sha256, long length)
    {
        // As in WithTrainProof, the input is copied; a missing or non-object input starts from an
        // empty object.
        var root = input is { ValueKind: JsonValueKind.Object } value
            ? JsonNode.Parse(value.GetRawText()) as JsonObject ?? []
            : new JsonObject();

        // A "parameters" value that is not an object, such as a string, is replaced by an empty
        // object.
        if (root["parameters"] is not JsonObject parameters)
        {
            parameters = [];
            root["parameters"] = parameters;
        }

        parameters["photographsSha256"] = sha256;
        // The length is written as an invariant-culture string, not a JSON number.
        parameters["photographsLength"] = length.ToString(CultureInfo.InvariantCulture);

        using var document = JsonDocument.Parse(root.ToJsonString());

        return document.RootElement.Clone();
    }

    private static void TryDelete(string path)
    {
        try
        {
            // The archive holds only a copy of the photographs, so a failed delete does not affect
            // the start.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Left behind; nothing else depends on it.
        }
    }
}
