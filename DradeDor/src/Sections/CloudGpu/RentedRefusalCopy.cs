/*
 * Maps a fault raised while a rented run was starting to a RentedRefusal. For tests the exception
 * kinds in a fixed order, maps endpoint statuses through StatusKind, and sends any other RunPod
 * fault through BareKind. It then hands a kind and its facts to Row, which chooses the sentence,
 * remedy, settings door and override. Text from the provider or the exception passes through Clean
 * first, and a row that needs such text becomes null when Clean drops it. Frame, Offer and the
 * removal-sentence helpers turn a row or a list of photographs into the words a screen shows.
 */
using System.Globalization;
using DradeDor.Controls;
using Calletec.Core.Licensing;
using Calletec.Core.Rendering;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.RunPod.Provision;
using Calletec.Infrastructure.Transfer;
using Calletec.Infrastructure.Transport;

namespace DradeDor.Sections.CloudGpu;

/// <summary>
/// What the two screens that start a rented run say when one will not begin.
/// </summary>
public static class RentedRefusalCopy
{
    /// <summary>
    /// Offer pairs this label with StartAnywayNote for the StartAnyway override, which Row gives
    /// only to an insufficient balance whose facts say the estimate is covered.
    /// </summary>
    public const string StartAnywayLabel = "Start anyway";

    public const string StartAnywayNote =
        "The balance covers the estimate and not the margin above it, so a run that overruns stops when the credit runs out and the hours it used are still paid for.";

    /// <summary>What the prompt asks when Start anyway was pressed on the prepare screen.</summary>
    public const string StartAnywayAskHeading = "Start with the credit you have?";

    /// <summary>
    /// Body text for the prompt headed StartAnywayAskHeading.
    /// </summary>
    public const string StartAnywayAskBody =
        "A run that goes past the estimate stops when your RunPod credit runs out, and the hours it ran are still charged.";

    public const string StartAnywayNotNow = "Not now";

    /// <summary>
    /// Offer pairs this label with TryAnywayNote for the TryAnyway override, which Row gives only
    /// to NoCardFree.
    /// </summary>
    public const string TryAnywayLabel = "Try anyway";

    public const string TryAnywayNote =
        "The same card is asked for again, and RunPod may queue the run until one is free or refuse it again.";

    /// <summary>
    /// Row and BareKind use this sentence with AccountKeyPermissionsRemedy when a key failure is
    /// traced to the control host.
    /// </summary>
    public const string AccountKeyCannotManageEndpointsSentence =
        "Your RunPod account key cannot manage endpoints.";

    public const string AccountKeyPermissionsRemedy = "In RunPod, give it All permissions.";

    public const string AccountKeyNotRecognisedSentence = "Your RunPod account key was not recognised.";

    public const string AccountKeyPasteRemedy = "Paste a current one under RunPod keys.";

    /// <summary>
    /// Paired in Row with RestrictedKeyPermissionsRemedy and the RunPodKeySettings door, unlike the
    /// other key rows, which use the Cloud GPU door.
    /// </summary>
    public const string RestrictedKeyCannotSubmitSentence = "Your RunPod run key cannot submit work.";

    public const string RestrictedKeyPermissionsRemedy =
        "In RunPod, give it Read and Write on api.runpod.ai.";

    public const string RestrictedKeyNotRecognisedSentence = "RunPod did not recognise your run key.";

    public const string CheckBothKeysRemedy = "Calletec no longer takes RunPod keys. Train on this computer, or turn on Calletec Cloud in Cloud GPU.";

    public const string OwnKeyRetiredRemedy = "Calletec no longer takes RunPod keys. Train on this computer, or turn on Calletec Cloud in Cloud GPU.";

    /// <summary>
    /// Used when a key was not recognised but Plane cannot tell which host the request went to.
    /// </summary>
    public const string KeyNotRecognisedSentence = "RunPod did not recognise a key this computer sent.";

    public const string KeyNotPermittedSentence = "A RunPod key this computer sent is not permitted to do this.";

    public const string NoAccountKeySentence = "Reading the account needs the account key.";

    public const string NoRestrictedKeySentence = "A rented run needs the run key it submits work with.";

    public const string PasteOneKeyRemedy = "Calletec no longer takes RunPod keys. Train on this computer, or turn on Calletec Cloud in Cloud GPU.";

    public const string NoKeyStoredSentence = "No RunPod key is stored on this computer.";

    public const string PasteBothKeysRemedy =
        "Calletec no longer takes RunPod keys. Train on this computer, or turn on Calletec Cloud in Cloud GPU.";

    public const string NoWorkerImageSentence =
        "This build carries no worker image for a rented run, so no run can be placed.";

    public const string NoWorkerImageRemedy = "Train on this computer until a build that carries one is installed.";

    public const string NoCardTickedSentence = "No card is ticked for a rented run yet.";

    public const string NoCardTickedRemedy = "Tick one in Cloud GPU, under Cards for training.";

    /// <summary>
    /// Row shows this sentence and NoPlaceForTheRunRemedy only when the facts carry no usable
    /// detail; a cleaned detail replaces both.
    /// </summary>
    public const string NoPlaceForTheRunSentence = "No RunPod data centre lies in a place you allow a rented run to go, so no run can be placed.";

    public const string NoPlaceForTheRunRemedy =
        "Tick another region, or Anywhere RunPod has a place, in Settings.";

    /// <summary>
    /// Fallback for CardNotPlaceable when PlacementSentence yields nothing or Clean drops what it
    /// yields.
    /// </summary>
    public const string CardNotPlaceableSentence = "The card ticked for this run has no Serverless stock in any place a rented run may go.";

    public const string CardNotPlaceableRemedy = "Choose another card in Cloud GPU.";

    public const string ProviderRefusedSilentlySentence = "RunPod refused to prepare the rented card and did not say why.";

    /// <summary>
    /// Has no closing full stop because WithTheirWords appends the provider's words in brackets and
    /// then the period.
    /// </summary>
    public const string StoreNotCreatedLead =
        "RunPod could not create the small store this run needs, one that exists only for the length of the run and is deleted when your likeness has arrived";

    /// <summary>
    /// The same lead, finished for the case where RunPod gave no usable detail.
    /// </summary>
    public const string StoreNotCreatedSilentlySentence =
        "RunPod could not create the small store this run needs, one that exists only for the length of the run and is deleted when your likeness has arrived, and did not say why.";

    public const string StoreNotPlaceableSentence =
        "No place this run may go can hold the small store the run needs, one that exists only for the length of the run and is deleted when your likeness has arrived.";

    public const string EndpointBusySentence =
        "The rented training endpoint is still carrying another run's store, one that exists only for the length of the run and is deleted when your likeness has arrived.";

    public const string EndpointBusyRemedy = "Wait for that run to end, then start this one again.";

    public const string AgreementNotCarriedSentence =
        "Photographs go to a rented card only after the agreement on New likeness is ticked for the run.";

    public const string AgreementNotCarriedRemedy =
        "Tick it on New likeness, then press Start training again.";

    public const string PasteS3KeyRemedy = "Calletec no longer takes RunPod keys. Train on this computer, or turn on Calletec Cloud in Cloud GPU.";

    public const string RunPodUnreachableSentence = "RunPod could not be reached.";

    public const string RunPodServerErrorSentence = "RunPod returned a server error while preparing the rented card.";

    public const string RunPodRateLimitedSentence = "RunPod is rate limiting these requests while preparing the rented card.";

    /// <summary>
    /// Remedy shared by the transient rows (unreachable, server error, rate limited) and by
    /// conflict, worker timeout and affinity rows.
    /// </summary>
    public const string LaterAttemptRemedy = "A later attempt may succeed.";


    public const string RunPodNotFoundSentence =
        "RunPod could not find the endpoint this run was sent to.";

    /// <summary>
    /// Paired with RunPodNotFoundSentence when BareKind maps a NotFound failure.
    /// </summary>
    public const string RunPodNotFoundRemedy =
        "Run the check in Cloud GPU, which finds or recreates the two endpoints.";

    public const string RunPodPayloadTooLargeSentence = "The description of this run is larger than RunPod accepts.";

    public const string RunPodBadRequestSilentlySentence = "RunPod refused a request for this run as malformed and did not say why.";

    public const string RunPodConflictSilentlySentence =
        "RunPod refused a request for this run because of the endpoint's current state and did not say why.";

    public const string RunPodWorkerTimeoutSentence = "The rented worker this run was pinned to did not become free in time.";

    public const string RunPodAffinityWorkerGoneSentence = "The rented worker this run was pinned to no longer exists.";

    public const string RunPodUnexpectedSilentlySentence =
        "RunPod answered a request for this run in a way Calletec does not recognise, and did not say why.";

    /// <summary>
    /// Row chooses this remedy for PhotographsNotSent when PhotographsNotSentException.IsNoStore
    /// accepts the raised sentence.
    /// </summary>
    public const string TrainOnThisComputerRemedy = "Choose This computer under Where it trains on the New likeness screen to train here instead.";

    /// <summary>
    /// Frame puts Opening before every sentence and Closing after it.
    /// </summary>
    private const string Opening = "Training could not start.";

    private const string Closing = "Nothing has been lost.";

    /// <summary>
    /// Gives a sentence the refused prepare screen's ending: the opening, the sentence and
    /// its remedy, then the reassurance.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="sentence" /> is null or blank.</exception>
    public static string Frame(string sentence, string remedy)
    {
        // A blank sentence is rejected. The remedy may be empty but not null, and an empty remedy
        // adds nothing, not even a space.
        ArgumentException.ThrowIfNullOrWhiteSpace(sentence);
        ArgumentNullException.ThrowIfNull(remedy);
        // Example: Frame(RunPodUnreachableSentence, LaterAttemptRemedy) gives "Training could not
        // start. RunPod could not be reached. A later attempt may succeed. Nothing has been lost."
        return $"{Opening} {sentence}{(remedy.Length > 0 ? " " + remedy : "")} {Closing}";
    }

    /// <summary>
    /// The one sentence that tells a person photographs could not be used and were removed
    /// from this likeness, while their own files were not touched.
    /// </summary>
    /// <param name="fileNames">The photographs removed, as the user named them — by file name.</param>
    public static string RemovedFromThisLikeness(IReadOnlyList<string> fileNames)
    {
        // The list must name at least one photograph. Every name must be non-blank and a bare file
        // name with no slash or backslash, so a path never reaches the message.
        ArgumentNullException.ThrowIfNull(fileNames);
        if (fileNames.Count == 0) throw new ArgumentException("Name the photograph.", nameof(fileNames));
        foreach (var name in fileNames)
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(['/', '\\']) >= 0)
                throw new ArgumentException("A photograph is named by its file name.", nameof(fileNames));

        // One name takes the singular wording ("was removed", "Your own file").
        if (fileNames.Count == 1)
            return $"{fileNames[0]} could not be used and was removed from this likeness. Your own file was not touched.";

        // Two names are joined by " and ". Three or more are joined by ", " with " and " before
        // the last, so a.jpg, b.jpg, c.jpg reads "a.jpg, b.jpg and c.jpg".
        var listed = fileNames.Count == 2
            ? $"{fileNames[0]} and {fileNames[1]}"
            : $"{string.Join(", ", fileNames.Take(fileNames.Count - 1))} and {fileNames[^1]}";
        // IsRemovedFromThisLikeness matches these exact tails, so changing the wording here also
        // changes what it recognises.
        return $"{listed} could not be used and were removed from this likeness. Your own files were not touched.";
    }

    /// <summary>
    /// Whether <paramref name="sentence" /> is one <see cref="RemovedFromThisLikeness" />
    /// made from named photographs.
    /// </summary>
    /// <remarks>
    /// A sentence is the removal message only if its names parse, and if rebuilding them
    /// gives the sentence back.
    /// </remarks>
    public static bool IsRemovedFromThisLikeness(string sentence)
    {
        // A slash or backslash cannot appear in a sentence RemovedFromThisLikeness builds, so the
        // sentence is rejected at once. A sentence with '!' goes on to parsing, since a file name may hold one.
        if (string.IsNullOrWhiteSpace(sentence) || sentence.Contains('/') || sentence.Contains('\\'))
            return false;

        string listed;
        // These tails must match character for character the ones RemovedFromThisLikeness appends
        // for one name and for several.
        const string tail = " could not be used and was removed from this likeness. Your own file was not touched.";
        const string tails = " could not be used and were removed from this likeness. Your own files were not touched.";
        // Only the tail is removed; the leading text that remains is the listed names.
        if (sentence.EndsWith(tail, StringComparison.Ordinal))
            listed = sentence[..^tail.Length];
        else if (sentence.EndsWith(tails, StringComparison.Ordinal))
            listed = sentence[..^tails.Length];
        else
            return false;

        // Rebuilding from the parsed names and comparing exactly is the final test. For example, a
        // single name holding " and " parses as two names, the rebuild takes the plural tail, and
        // the result is false.
        var names = Names(listed);
        return names is not null && string.Equals(sentence, RemovedFromThisLikeness(names), StringComparison.Ordinal);
    }

    /// <summary>Reads <c>"a.jpg, b.jpg and c.JPG"</c> back into <c>a.jpg, b.jpg, c.JPG</c>, or <see langword="null" />.</summary>
    /// <remarks>
    /// Reads from the right: the last " and " joins the final name, and the names before it
    /// are joined with ", ".
    /// </remarks>
    internal static string[]? Names(string listed)
    {
        // An empty listing holds no names, so the answer is null rather than one empty name.
        if (listed.Length == 0) return null;
        // The last " and " is taken as the join before the final name, so any earlier " and "
        // stays inside the head.
        var cut = listed.LastIndexOf(" and ", StringComparison.Ordinal);
        // With no " and " the whole listing is one name.
        if (cut < 0) return [listed];
        var head = listed[..cut];
        var last = listed[(cut + " and ".Length)..];
        // An empty head, as in " and c.jpg", leaves only the last name. Otherwise the head splits
        // on ", " and the last name is appended.
        string[] names = head.Length == 0 ? [last] : [.. head.Split(", "), last];
        // Any empty piece, for example from "a.jpg, , b.jpg and c.jpg" or a trailing " and ",
        // makes the whole parse null.
        return names.All(name => name.Length > 0) ? names : null;
    }

    /// <summary>Every refusal kind.</summary>
    public static IReadOnlyList<RentedRefusalKind> Kinds { get; } = Enum.GetValues<RentedRefusalKind>();

    /// <summary>
    /// The refusal a fault raised while starting a rented run stands for, or
    /// <see langword="null" /> when it is not one this file words.
    /// </summary>
    public static RentedRefusal? For(Exception fault, string? tickedCard)
    {
        // The checks below run in order and the first match decides. For example, a
        // store-not-created fault is never read by the bare RunPod fallback at the end.
        ArgumentNullException.ThrowIfNull(fault);
        // Null when the fault carries no RunPod fault. Every later use guards against that.
        var runPod = RemoteFault.RunPod(fault);

        // The kinds that show the exception's own message require a non-blank message. Without one
        // the fault falls through to later checks and may end as a bare RunPod kind or null.
        if (RemoteFault.WasRaisedAs<EntitlementRefusedException>(fault) && CarriesASentence(fault))
            return Row(RentedRefusalKind.NotEntitled, new RentedRefusalFacts(null, null, fault.Message, false, null));
        // BalanceCoversEstimate sets the EstimateCovered fact, which decides in Row whether Start
        // anyway is offered.
        if (RemoteFault.WasRaisedAs<InsufficientBalanceException>(fault) && CarriesASentence(fault))
            return Row(RentedRefusalKind.InsufficientBalance,
                new RentedRefusalFacts(null, null, fault.Message, RemoteFault.BalanceCoversEstimate(fault), null));
        if (RemoteFault.WasRaisedAs<UncostedSubmissionException>(fault) && CarriesASentence(fault))
            return Row(RentedRefusalKind.Uncosted, new RentedRefusalFacts(null, null, fault.Message, false, null));
        if (RemoteFault.WasRaisedAs<RentedCardChoiceChangedException>(fault))
            return Row(RentedRefusalKind.CardChoiceChanged, new RentedRefusalFacts(null, null, null, false, null));
        if (RemoteFault.WasRaisedAs<TrainingAgreementNotCarriedException>(fault))
            return Row(RentedRefusalKind.AgreementNotCarried, new RentedRefusalFacts(null, null, null, false, null));
        if (RemoteFault.WasRaisedAs<PhotographsNotSentException>(fault) && CarriesASentence(fault))
            return Row(RentedRefusalKind.PhotographsNotSent, new RentedRefusalFacts(null, null, fault.Message, false, null));
        // The ticked card and the message are passed on. Row shows the cleaned message, or
        // StoreNotPlaceableSentence when it is dropped.
        if (RemoteFault.WasRaisedAs<RentedStoreNotPlaceableException>(fault))
            return Row(RentedRefusalKind.StoreNotPlaceable, new RentedRefusalFacts(tickedCard, null, fault.Message, false, null));

        if (RemoteFault.WasRaisedAs<RentedStoreNotCreatedException>(fault))
        {
            // Key and transient failures behind a store-creation fault are reported as those
            // failures. Only the rest keep the store wording with RunPod's detail.
            var failure = runPod?.Failure;
            return failure switch
            {
                RunPodFailure.NoKey =>
                    Row(RentedRefusalKind.NoAccountKey, new RentedRefusalFacts(null, null, null, false, null)),
                RunPodFailure.KeyRejected =>
                    Row(RentedRefusalKind.AccountKeyNotRecognised, new RentedRefusalFacts(null, null, null, false, null)),
                RunPodFailure.KeyNotPermitted =>
                    Row(RentedRefusalKind.AccountKeyCannotManageEndpoints, new RentedRefusalFacts(null, null, null, false, null)),
                RunPodFailure.Unreachable or RunPodFailure.RateLimited or RunPodFailure.ServiceError =>
                    Row(TransientKind(failure), new RentedRefusalFacts(null, null, null, false, null)),
                _ => Row(RentedRefusalKind.StoreNotCreated, new RentedRefusalFacts(null, runPod?.Detail, null, false, null)),
            };
        }

        // The sentence and tip come from parsing the placement message. Row attaches the tip only
        // when the sentence survives Clean.
        if (RemoteFault.WasRaisedAs<RentedCardNotPlaceableException>(fault))
            return Row(RentedRefusalKind.CardNotPlaceable,
                new RentedRefusalFacts(tickedCard, null, PlacementSentence(fault), false, PlacementTip(fault)));
        if (RemoteFault.WasRaisedAs<RestrictedKeyCannotSubmitException>(fault))
            return Row(RentedRefusalKind.RestrictedKeyCannotSubmit, new RentedRefusalFacts(null, null, null, false, null));

        if (RemoteFault.WasRaisedAs<RentedSubmitConflictException>(fault)
            || RemoteFault.WasRaisedAs<RentedAcquisitionConflictException>(fault))
        {
            // A conflict that signals no GPU supply becomes NoCardFree, which offers Try anyway.
            // Any other conflict keeps RunPod's detail.
            return runPod?.SignalsNoGpuSupply() == true
                ? Row(RentedRefusalKind.NoCardFree, new RentedRefusalFacts(tickedCard, null, null, false, null))
                : Row(RentedRefusalKind.RunPodConflict, new RentedRefusalFacts(tickedCard, runPod?.Detail, null, false, null));
        }

        if (RemoteFault.WasRaisedAs<RentedAcquisitionUnavailableException>(fault))
            return Row(TransientKind(runPod?.Failure), new RentedRefusalFacts(null, null, null, false, null));

        if (RemoteFault.WasRaisedAs<RentedAcquisitionRefusedException>(fault))
        {
            // Only the two key failures get their own rows here. Every other failure becomes
            // ProviderRefused with RunPod's detail.
            return runPod?.Failure switch
            {
                RunPodFailure.KeyRejected =>
                    Row(RentedRefusalKind.AccountKeyNotRecognised, new RentedRefusalFacts(null, null, null, false, null)),
                RunPodFailure.KeyNotPermitted =>
                    Row(RentedRefusalKind.AccountKeyCannotManageEndpoints, new RentedRefusalFacts(null, null, null, false, null)),
                _ => Row(RentedRefusalKind.ProviderRefused, new RentedRefusalFacts(null, runPod?.Detail, null, false, null)),
            };
        }

        if (RemoteFault.WasRaisedAs<RentedEndpointUnavailableException>(fault))
        {
            var refusal = RemoteFault.EndpointRefusal(fault);
            // An unavailable endpoint with no refusal, or with a status StatusKind does not map,
            // yields null rather than a guessed row.
            if (refusal is null || StatusKind(refusal.Status) is not { } statusKind)
                return null;
            return Row(statusKind, new RentedRefusalFacts(tickedCard, refusal.Detail, null, false, null));
        }

        // Any other fault that still carries a RunPod fault is mapped by its failure alone through
        // BareKind.
        if (runPod is not null)
            return Row(BareKind(runPod), new RentedRefusalFacts(tickedCard, runPod.Detail, null, false, null));

        // Null tells the caller this method has no wording for the fault.
        return null;
    }

    /// <summary>
    /// The row for <paramref name="kind" />, with <paramref name="facts" />' own words filled
    /// in wherever they pass the privacy check.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="kind" /> has no row.</exception>
    public static RentedRefusal? Row(RentedRefusalKind kind, RentedRefusalFacts facts)
    {
        // The provider's detail and the raised sentence are cleaned once, before the kind is
        // chosen. A value Clean drops reads as absent in every row below.
        ArgumentNullException.ThrowIfNull(facts);
        var detail = Clean(facts.Detail);
        var raised = Clean(facts.RaisedSentence);
        // The four rows built from a raised sentence return null when Clean dropped it, so For can
        // return null even for a fault it recognised. The last constructor argument is false only
        // for NotEntitled and for a removal sentence.
        return kind switch
        {
            RentedRefusalKind.NotEntitled =>
                raised is null ? null
                : new(kind, raised, "",
                    RentedRefusalDoor.YourPass, RentedRefusalOverride.None, false),
            RentedRefusalKind.Uncosted =>
                raised is null ? null
                : new(kind, raised, "",
                        RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.InsufficientBalance =>
                raised is null ? null
                : new(kind, raised, "", RentedRefusalDoor.CloudGpu,
                    facts.EstimateCovered ? RentedRefusalOverride.StartAnyway : RentedRefusalOverride.None, true),
            RentedRefusalKind.CardChoiceChanged =>
                new(kind, "The card choice changed while this run was being prepared. Start it again.", "", RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.NoAccountKey => new(kind, NoAccountKeySentence, OwnKeyRetiredRemedy, RentedRefusalDoor.CloudGpu, RentedRefusalOverride.None, true),
            RentedRefusalKind.NoRestrictedKey => new(kind, NoRestrictedKeySentence, OwnKeyRetiredRemedy, RentedRefusalDoor.CloudGpu, RentedRefusalOverride.None, true),
            RentedRefusalKind.NoWorkerImage => new(kind, NoWorkerImageSentence, NoWorkerImageRemedy, RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.NoCardTicked =>
                new(kind, NoCardTickedSentence, NoCardTickedRemedy, RentedRefusalDoor.CloudGpu, RentedRefusalOverride.None, true),
            RentedRefusalKind.NoPlaceForTheRun =>
                new(kind, detail ?? NoPlaceForTheRunSentence, detail is null ? NoPlaceForTheRunRemedy : "", RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.CardNotPlaceable =>
                new(kind, raised ?? CardNotPlaceableSentence, CardNotPlaceableRemedy, RentedRefusalDoor.CloudGpu, RentedRefusalOverride.None, true, raised is null ? null : Clean(facts.RaisedTip)),
            RentedRefusalKind.AccountKeyCannotManageEndpoints =>
                new(kind, AccountKeyCannotManageEndpointsSentence, AccountKeyPermissionsRemedy, RentedRefusalDoor.CloudGpu, RentedRefusalOverride.None, true),
            RentedRefusalKind.AccountKeyNotRecognised =>
                new(kind, AccountKeyNotRecognisedSentence, AccountKeyPasteRemedy, RentedRefusalDoor.CloudGpu, RentedRefusalOverride.None, true),
            RentedRefusalKind.ProviderRefused =>
                new(kind, WithTheirWords("RunPod refused to prepare the rented card", detail, ProviderRefusedSilentlySentence), "", RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.RunPodUnreachable =>
                new(kind, RunPodUnreachableSentence, LaterAttemptRemedy, RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.RunPodServerError =>
                new(kind, RunPodServerErrorSentence, LaterAttemptRemedy, RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.RunPodRateLimited =>
                new(kind, RunPodRateLimitedSentence, LaterAttemptRemedy, RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.NoCardFree =>
                new(kind, RentedRunCopy.NoCardFreeFact(facts.TickedCard, null), CardNotPlaceableRemedy, RentedRefusalDoor.CloudGpu, RentedRefusalOverride.TryAnyway, true),
            RentedRefusalKind.RestrictedKeyCannotSubmit =>
                new(kind, RestrictedKeyCannotSubmitSentence, RestrictedKeyPermissionsRemedy, RentedRefusalDoor.RunPodKeySettings, RentedRefusalOverride.None, true),
            RentedRefusalKind.RestrictedKeyNotRecognised =>
                new(kind, RestrictedKeyNotRecognisedSentence, OwnKeyRetiredRemedy, RentedRefusalDoor.CloudGpu, RentedRefusalOverride.None, true),
            RentedRefusalKind.KeyNotRecognised =>
                new(kind, KeyNotRecognisedSentence, OwnKeyRetiredRemedy, RentedRefusalDoor.CloudGpu, RentedRefusalOverride.None, true),
            RentedRefusalKind.KeyNotPermitted =>
                new(kind, KeyNotPermittedSentence, OwnKeyRetiredRemedy, RentedRefusalDoor.CloudGpu, RentedRefusalOverride.None, true),
            RentedRefusalKind.NoKeyStored => new(kind, NoKeyStoredSentence, OwnKeyRetiredRemedy, RentedRefusalDoor.CloudGpu, RentedRefusalOverride.None, true),
            RentedRefusalKind.RunPodNotFound =>
                new(kind, RunPodNotFoundSentence, RunPodNotFoundRemedy, RentedRefusalDoor.CloudGpu, RentedRefusalOverride.None, true),
            RentedRefusalKind.RunPodPayloadTooLarge =>
                new(kind, RunPodPayloadTooLargeSentence, "", RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.RunPodBadRequest =>
                new(kind, WithTheirWords("RunPod refused a request for this run as malformed", detail, RunPodBadRequestSilentlySentence), "", RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.RunPodConflict =>
                new(kind, WithTheirWords("RunPod refused a request for this run because of the endpoint's current state", detail, RunPodConflictSilentlySentence), LaterAttemptRemedy, RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.RunPodWorkerTimeout =>
                new(kind, RunPodWorkerTimeoutSentence, LaterAttemptRemedy, RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.RunPodAffinityWorkerGone =>
                new(kind, RunPodAffinityWorkerGoneSentence, LaterAttemptRemedy, RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.RunPodUnexpected =>
                new(kind, WithTheirWords("RunPod answered a request for this run in a way Calletec does not recognise", detail, RunPodUnexpectedSilentlySentence), "", RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.PhotographsNotSent =>
                raised is null ? null
                : new(kind, raised,
                    PhotographsNotSentException.IsNoStore(raised) ? TrainOnThisComputerRemedy
                    : PhotographsNotSentException.IsAboutTheS3Key(raised) ? OwnKeyRetiredRemedy : "",
                    PhotographsNotSentException.IsAboutTheS3Key(raised) ? RentedRefusalDoor.CloudGpu : RentedRefusalDoor.None,
                    RentedRefusalOverride.None,
                    !IsRemovedFromThisLikeness(raised)),
            RentedRefusalKind.StoreNotCreated =>
                new(kind, WithTheirWords(StoreNotCreatedLead, detail, StoreNotCreatedSilentlySentence), "", RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.StoreNotPlaceable => new(kind, raised ?? StoreNotPlaceableSentence, "", RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.EndpointBusy => new(kind, EndpointBusySentence, EndpointBusyRemedy, RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            RentedRefusalKind.AgreementNotCarried => new(kind, AgreementNotCarriedSentence, AgreementNotCarriedRemedy, RentedRefusalDoor.None, RentedRefusalOverride.None, true),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Every kind has a row."),
        };
    }

    /// <summary>
    /// The label and note a refusal's override offers, or <see langword="null" /> when it
    /// offers none.
    /// </summary>
    public static (string Label, string Note)? Offer(RentedRefusalOverride offer) => offer switch
    {
        RentedRefusalOverride.StartAnyway => (StartAnywayLabel, StartAnywayNote),
        RentedRefusalOverride.TryAnyway => (TryAnywayLabel, TryAnywayNote),
        _ => null,
    };

    /// <summary><c>null</c> when the endpoint's own status names no fault.</summary>
    public static RentedRefusalKind? StatusKind(RentedEndpointStatus status) => status switch
    {
        RentedEndpointStatus.NoProvisioningKey => RentedRefusalKind.NoAccountKey,
        RentedEndpointStatus.NoRestrictedKey => RentedRefusalKind.NoRestrictedKey,
        RentedEndpointStatus.NotConfigured => RentedRefusalKind.NoWorkerImage,
        RentedEndpointStatus.NoPoolChosen => RentedRefusalKind.NoCardTicked,
        RentedEndpointStatus.PlaceRefused => RentedRefusalKind.NoPlaceForTheRun,
        RentedEndpointStatus.ProviderRefused => RentedRefusalKind.ProviderRefused,
        RentedEndpointStatus.RestrictedKeyCannotSubmit => RentedRefusalKind.RestrictedKeyCannotSubmit,
        RentedEndpointStatus.RestrictedKeyRejected => RentedRefusalKind.RestrictedKeyNotRecognised,
        RentedEndpointStatus.ProvisioningKeyNotPermitted => RentedRefusalKind.AccountKeyCannotManageEndpoints,
        RentedEndpointStatus.ProvisioningKeyRejected => RentedRefusalKind.AccountKeyNotRecognised,
        RentedEndpointStatus.EndpointBusy => RentedRefusalKind.EndpointBusy,
        _ => null,
    };

    /// <summary>
    /// A rate-limit answer, a server error, or else a connection failure — which mean the same
    /// thing to a person wherever in the flow they were raised.
    /// </summary>
    private static RentedRefusalKind TransientKind(RunPodFailure? failure) => failure switch
    {
        RunPodFailure.RateLimited => RentedRefusalKind.RunPodRateLimited,
        RunPodFailure.ServiceError => RentedRefusalKind.RunPodServerError,
        _ => RentedRefusalKind.RunPodUnreachable,
    };

    /// <summary>
    /// The kind a RunPod fault stands for when no exception of its own names it. Key
    /// failures are answered from <see cref="Plane" />, so they name the key the request used.
    /// </summary>
    public static RentedRefusalKind BareKind(RunPodFault fault)
    {
        // Only the failure is read, apart from the host for key failures and the supply signal for
        // conflicts. Failures not listed become RunPodUnexpected.
        ArgumentNullException.ThrowIfNull(fault);
        // DeviceKeyMissing maps to NoKeyStored here, while For maps it to NoAccountKey when it
        // comes with a store-creation fault.
        return fault.Failure switch
        {
            RunPodFailure.NoKey => RentedRefusalKind.NoKeyStored,
            RunPodFailure.KeyRejected => Plane(fault) switch
            {
                RunPodPlane.Control => RentedRefusalKind.AccountKeyNotRecognised,
                RunPodPlane.Data => RentedRefusalKind.RestrictedKeyNotRecognised,
                _ => RentedRefusalKind.KeyNotRecognised,
            },
            RunPodFailure.KeyNotPermitted => Plane(fault) switch
            {
                RunPodPlane.Control => RentedRefusalKind.AccountKeyCannotManageEndpoints,
                RunPodPlane.Data => RentedRefusalKind.RestrictedKeyCannotSubmit,
                _ => RentedRefusalKind.KeyNotPermitted,
            },
            RunPodFailure.Unreachable => RentedRefusalKind.RunPodUnreachable,
            RunPodFailure.NotFound => RentedRefusalKind.RunPodNotFound,
            RunPodFailure.PayloadTooLarge => RentedRefusalKind.RunPodPayloadTooLarge,
            RunPodFailure.RateLimited => RentedRefusalKind.RunPodRateLimited,
            RunPodFailure.WorkerTimeout => RentedRefusalKind.RunPodWorkerTimeout,
            RunPodFailure.AffinityWorkerGone => RentedRefusalKind.RunPodAffinityWorkerGone,
            RunPodFailure.BadRequest => RentedRefusalKind.RunPodBadRequest,
            RunPodFailure.Conflict => fault.SignalsNoGpuSupply()
                ? RentedRefusalKind.NoCardFree
                : RentedRefusalKind.RunPodConflict,
            RunPodFailure.ServiceError => RentedRefusalKind.RunPodServerError,
            _ => RentedRefusalKind.RunPodUnexpected,
        };
    }

    /// <summary>
    /// Which RunPod host the fault's call went to: the control API, the endpoint surface on
    /// <c>api.runpod.ai</c>, or neither.
    /// </summary>
    public static RunPodPlane Plane(RunPodFault fault)
    {
        // A fault with no call, or a call whose Url is not an absolute URI, has Unknown plane.
        ArgumentNullException.ThrowIfNull(fault);
        if (fault.Call is not { } call || !Uri.TryCreate(call.Url, UriKind.Absolute, out var uri))
            return RunPodPlane.Unknown;
        // The control client's base host is tested first. Host comparison ignores case because DNS
        // host names are case-insensitive.
        if (string.Equals(uri.Host, RunPodControlClient.BaseAddress.Host, StringComparison.OrdinalIgnoreCase))
            return RunPodPlane.Control;
        // Any host other than the two RunPod hosts gives Unknown, and BareKind then uses the
        // generic key sentences.
        return string.Equals(uri.Host, new Uri(RunPodDataClient.Host).Host, StringComparison.OrdinalIgnoreCase)
            ? RunPodPlane.Data
            : RunPodPlane.Unknown;
    }

    /// <summary>Our lead with their words in brackets, or the silent sentence when they said nothing.</summary>
    private static string WithTheirWords(string lead, string? theirWords, string silently) =>
        theirWords is null ? silently : $"{lead} ({theirWords.TrimEnd('.')}).";

    /// <summary>
    /// Their words, screened by <see cref="RentedRefusalPrivacy" /> and given the product's
    /// punctuation, or <see langword="null" />.
    /// </summary>
    private static string? Clean(string? text) =>
        string.IsNullOrWhiteSpace(text) || RentedRefusalPrivacy.Finds(text) is not null
            ? null
            : RentedRefusalPrivacy.WithTheProductsPunctuation(text.Trim());

    /// <summary>
    /// Blank or whitespace messages count as saying nothing, which keeps For from building a row
    /// whose only text is empty.
    /// </summary>
    private static bool CarriesASentence(Exception fault) => !string.IsNullOrWhiteSpace(fault.Message);

    /// <summary>
    /// What a placement refusal says to the person: the card and how many places it may go
    /// when the refusal parses, else its message without the wire text.
    /// </summary>
    private static string? PlacementSentence(Exception fault)
    {
        // A parsed refusal with a non-blank card and at least one pinned data centre gives a
        // counted sentence. Otherwise the message itself is used.
        if (RentedCardNotPlaceableException.TryParse(fault.Message) is { } line
            && !string.IsNullOrWhiteSpace(line.Card) && line.PinnedDataCentres.Count > 0)
        {
            // For example, a parse with 3 pinned data centres gives "RunPod has no … in stock in
            // any of the 3 places this run may go". Invariant culture keeps the digits the same in
            // every locale.
            var places = line.PinnedDataCentres.Count;
            // ShortName supplies the card's short form, and the trimmed card name is used when it
            // returns null.
            var name = RentedRunCopy.ShortName(line.Card) ?? line.Card.Trim();
            return places == 1
                ? $"RunPod has no {name} in stock in the one place this run may go."
                : $"RunPod has no {name} in stock in any of the {places.ToString(CultureInfo.InvariantCulture)} places this run may go.";
        }
        // The message is stripped of its wire text, then of a trailing screen remedy, because Row
        // appends CardNotPlaceableRemedy and the advice would otherwise appear twice.
        var said = RentedCardNotPlaceableException.WithoutWire(fault.Message).Trim();
        const string screenRemedy = "Choose another card on the Cloud GPU screen.";
        if (said.EndsWith(screenRemedy, StringComparison.Ordinal))
            said = said[..^screenRemedy.Length].TrimEnd();
        // An empty remainder is null, so Row falls back to CardNotPlaceableSentence.
        return said.Length == 0 ? null : said;
    }

    /// <summary>
    /// Which countries the refused places are in, or <see langword="null" /> when the refusal
    /// names no places or any of them cannot be named.
    /// </summary>
    private static string? PlacementTip(Exception fault)
    {
        // The tip needs the same parse as the sentence and at least one pinned data centre.
        if (RentedCardNotPlaceableException.TryParse(fault.Message) is not { PinnedDataCentres: { Count: > 0 } places })
            return null;
        var countries = new List<string>();
        foreach (var id in places)
        {
            // One unnamed id drops the whole tip, so it never lists only some of the places.
            if (CountryOf(id) is not { } country) return null;
            // Each country is listed once, in the order its first data centre appears.
            if (!countries.Contains(country, StringComparer.Ordinal)) countries.Add(country);
        }
        // Countries are joined like removed photographs: "A", "A and B", or "A, B and C".
        var listing = countries.Count == 1
            ? countries[0]
            : $"{string.Join(", ", countries.Take(countries.Count - 1))} and {countries[^1]}";

        // The count is of data centres, not countries. Three places in two countries read "The 3
        // places are in A and B."
        return places.Count == 1
            ? $"The one place is in {listing}."
            : $"The {places.Count.ToString(CultureInfo.InvariantCulture)} places are in {listing}.";
    }

    /// <summary>
    /// The country a data centre id names, or <see langword="null" />: US and CA ids name
    /// their country first, all others second.
    /// </summary>
    internal static string? CountryOf(string id)
    {
        // An id with no dash cannot be read, so null is returned.
        var parts = id.Trim().Split('-');
        if (parts.Length < 2) return null;
        // For example, "US-TX-3" yields "US" and "EU-RO-1" yields "RO". Codes are uppercased
        // before the lookup, so the case of an id does not matter.
        var code = parts[0].ToUpperInvariant() switch { "US" => "US", "CA" => "CA", _ => parts[1].ToUpperInvariant() };
        // A code EnglishNameOf cannot name gives null, which PlacementTip turns into no tip at
        // all.
        return Calletec.Core.Rendering.OutputMark.DeclaredCountry.EnglishNameOf(code) is { } name ? WithTheWhereEnglishUsesIt(name) : null;
    }

    /// <summary>
    /// The country's name as a reader means it in a sentence.
    /// </summary>
    internal static string WithTheWhereEnglishUsesIt(string country)
        => TakesTheByName.Contains(country)
        || country.StartsWith("United ", StringComparison.Ordinal)
        || country.EndsWith(" Republic", StringComparison.Ordinal)
        || country.EndsWith(" Islands", StringComparison.Ordinal)
            ? $"the {country}"
            : country;

    /// <summary>
    /// Names here must match exactly, case included, because the set is ordinal. Other countries
    /// that take "the" are caught by the prefix and suffix rules instead, for example "United
    /// Kingdom" or any name ending " Islands".
    /// </summary>
    private static readonly HashSet<string> TakesTheByName = new(StringComparer.Ordinal)
    {
        "Bahamas", "Comoros", "Gambia", "Maldives", "Netherlands", "Philippines",
    };
}
