/*
 * Decides whether a job or cloud task may use a pictured person's likeness, and returns or throws
 * the exact sentence the person sees. The job kind table gives each kind a consent rule, and three
 * rules are gated here: voice use checks the one likeness the job names, shared photographs need a
 * record that permits upload, and likeness renders check every likeness the request can point to.
 * A render's likeness is looked for in up to four parameters, by way of the project, checkpoint
 * and sitting plan files, and the first refusal found wins. Evidence keeps a missing likeness
 * apart from an unreadable one, so a file that cannot be read refuses the job instead of letting
 * it pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Calletec.Core.Consent;
using Calletec.Core.Jobs;
using Calletec.Core.Project;
using Calletec.Core.Rendering.Sittings;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Storage;
using Calletec.Infrastructure.Transfer;

namespace Calletec.Infrastructure.Consent;

/// <summary>
/// Whose permission a job asks for is now declared by the job kind, and the enforcement here reads it
/// rather than comparing kind names. An override becomes a parameter holding the likeness being
/// copied or used, and the two trained-set reroute shapes show up as their own consent rules.
/// </summary>
public static class PicturedConsentEnforcement
{
    /// <summary>
    /// Refusal reasons are the complete sentence the person sees - two alerts that disagree about which
    /// photographs are at fault have only ever happened by one of them saying "those" where the other
    /// says "this", so there is one set of these and both kinds of alert read them.
    /// </summary>
    public const string UploadRefusal =
        "These photographs are not uploaded until the person pictured has a consent record.";

    /// <summary>
    /// Given when the store cannot answer for the likeness; it is kept apart from UploadRefusal so
    /// the person is told to restore folder access instead of adding a record.
    /// </summary>
    public const string UnreadableUploadRefusal =
        "These photographs are not uploaded, because Calletec could not read the consent records on this computer. Allow it to read its data folder, then try again.";

    /// <summary>
    /// Given when a likeness id is named but the store cannot find or read its record.
    /// </summary>
    public const string UnreadableRenderRefusal =
        "Calletec will not render with this likeness, because it could not read the consent records on this computer. Allow it to read its data folder, then try again.";

    /// <summary>What was refused when the person's consent record was there but their likeness's photographs or recipe were not readable — a damaged file, or one another program had open for writing. The cloud path, which cannot see these records at all, gives its own answer (<c>CloudRenderRefusal</c>).</summary>
    public const string UnreadableLikenessFileRefusal =
        "Calletec will not render with this likeness, because a file in its folder is damaged or in use. Close any program that uses that folder, then try again.";

    /// <summary>
    /// Voice consent is judged against the record the job names, never against the task's word for it: a
    /// task is free to compose the value — a cloned voice's identity is <c>pose-voice-{id}</c>, the
    /// pairing the shelf matches by, which is not the likeness's id — and a match on what it composed
    /// answered "never consented to having a voice made" for a person whose recording had just been
    /// lent. Every tier reads the same three answers, so they say the same thing in every language.
    /// </summary>
    public const string VoiceNoLikenessRefusal =
        "Calletec makes a voice only for a likeness, and this job named none.";

    public const string VoiceNotCoveredRefusal =
        "The consent for this likeness does not cover its voice, so Calletec will not copy or use the voice.";

    public const string VoiceWithdrawnRefusal =
        "Consent for this likeness was withdrawn, so Calletec will not copy or use its voice.";

    public const string VoiceRetiredRefusal =
        "This likeness was deleted, so Calletec will not copy or use its voice.";

    public const string UnreadableVoiceRefusal =
        "Calletec will not copy or use this voice, because it could not read the consent records on this computer. Allow it to read its data folder, then try again.";

    /// <summary>
    /// Checks run in a fixed order and the first that applies answers: no likeness id, then an
    /// absent or failing store, then withdrawal, then deletion, then voice permission. Null means
    /// the voice may be used, and a likeness both withdrawn and deleted is told that it was
    /// withdrawn.
    /// </summary>
    public static string? VoiceRefusal(IPicturedConsentStore? store, string? likenessId)
    {
        if (string.IsNullOrWhiteSpace(likenessId))
        {
            return VoiceNoLikenessRefusal;
        }

        // A store that cannot find the record gets the same answer as having no store at all.
        if (store is null || !store.TryFind(likenessId, out var record))
        {
            return UnreadableVoiceRefusal;
        }

        if (PicturedConsentPolicy.IsRevoked(record))
        {
            return VoiceWithdrawnRefusal;
        }

        if (record?.RetiredAtUtc is not null)
        {
            return VoiceRetiredRefusal;
        }

        return PicturedConsentPolicy.PermitsVoice(record) ? null : VoiceNotCoveredRefusal;
    }

    /// <summary>
    /// Only kinds declared VoiceUse are checked, and any other kind returns at once. The likeness
    /// comes only from the picturedConsentLikenessId parameter, so a request without it is refused
    /// for naming none.
    /// </summary>
    public static void EnsureLocalVoiceAllowed(JobRequest request, IPicturedConsentStore? store, JobKindTable? kinds = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (RuleOf(request.Kind, kinds) is not JobConsentRule.LikenessCoversVoice)
        {
            return;
        }

        var refusal = VoiceRefusal(store, request.Parameters.GetValueOrDefault("picturedConsentLikenessId"));
        if (refusal is not null)
        {
            throw new VoiceConsentRefusedException(refusal);
        }
    }

    /// <summary>The pictured-person gate for anything about to leave this computer — nobody's pictures
    /// are shipped without an adult having confirmed the people in them are 18 or over, whoever it
    /// would be shipped to. Another computer asks again on arrival through the job's own (kind-checked)
    /// override, against its own consent records; a peer that hands the work on again asks again itself
    /// for the same reason (see the render gate below).</summary>
    public static void EnsureShipmentAllowed(JobRequest request,
        IPicturedConsentStore store, JobKindTable? kinds = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(store);

        // A training upload is judged on upload permission alone and returns without going through
        // the render checks.
        if (IsTrainingUpload(request, kinds))
        {
            // Photographs without a record are refused like any other - an answer that cannot be given
            // is one not given - and anything else is not a refusal, it is other files to ship.
            if (!store.TryFind(LikenessIdOf(request) ?? string.Empty, out var record))
            {
                throw new PhotographsNotSentException(UnreadableUploadRefusal);
            }

            if (!PicturedConsentPolicy.PermitsUpload(record))
            {
                throw new PhotographsNotSentException(UploadRefusal);
            }

            return;
        }

        // A likeness render is refused before shipping for the same reasons it would be refused
        // locally, but the refusal is thrown as PhotographsNotSentException.
        if (RendersALikeness(request.Kind, kinds) && RenderRefusalOf(request, store) is { } refusal)
        {
            // Refused before a plan, input, or weight file can be copied.
            throw new PhotographsNotSentException(refusal);
        }
    }

    /// <summary>
    /// Refuse rendering with a revoked (or unreadable-and-so-uncertain) likeness.
    ///
    /// <para>This is a <b>local</b> default — it guards a render this computer runs by itself. It does
    /// not guard a job handed to a peer: that hands the bytes away and never runs this. Rather than
    /// exempting the hand-off, the shipment gate runs it anyway (see <c>EnsureShipmentAllowed</c>),
    /// and a worker that keeps work to itself runs it for a hand-off a peer sent it. So a withdrawal is
    /// still refused all the way down, while any shipment can be answered again down the line.</para>
    /// </summary>
    public static void EnsureLocalRenderAllowed(JobRequest request, IPicturedConsentStore store, JobKindTable? kinds = null)
    {
        // Any kind whose rule is not ImageSubject passes without a check.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(store);
        if (!RendersALikeness(request.Kind, kinds))
        {
            return;
        }

        // Every render refusal is thrown as RevokedModelException with its own sentence, the
        // unreadable ones included.
        if (RenderRefusalOf(request, store) is { } refusal)
        {
            throw new RevokedModelException(refusal);
        }
    }

    /// <summary>Is this cloud task refused for rendering someone's likeness?</summary>
    public static bool CloudRenderRevoked(string? kind, System.Text.Json.JsonElement? input,
        IPicturedConsentStore? store, JobKindTable? kinds = null)
        => CloudRenderRefusal(kind, input, store, kinds) is not null;

    /// <summary>
    /// The sentence to show, or <see langword="null"/> when this render may go ahead.
    ///
    /// <para>Answers <b>unreadable</b> and <b>refused</b> differently — "close the program that has it
    /// open" is true of a file some other program holds, and of nothing else.</para>
    /// </summary>
    public static string? CloudRenderRefusal(string? kind, System.Text.Json.JsonElement? input,
        IPicturedConsentStore? store, JobKindTable? kinds = null)
    {
        // Anything that is not a likeness render, whose input is not an object, or that has no
        // parameters object is not refused here.
        if (!RendersALikeness(kind, kinds) || input is not { ValueKind: JsonValueKind.Object } request
            || !request.TryGetProperty("parameters", out var parameters)
            || parameters.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Revocation overrides everything about the shipment that led here - the model choice, and who the
        // worker is - so it is judged before anything else about it.
        if (parameters.TryGetProperty("picturedConsent", out var flag)
            && flag.ValueKind == JsonValueKind.String
            && string.Equals(flag.GetString(), "withdrawn", StringComparison.Ordinal))
        {
            // Only the exact, case-sensitive string "withdrawn" reaches here, and it refuses the
            // task even when there is no store.
            return RevokedModelException.Sentence;
        }

        // With no store, that flag is the only check, and the task goes ahead.
        if (store is null)
        {
            return null;
        }

        // Parameters are read as strings only, so a number or object in a likeness parameter
        // counts as absent.
        return RefusalOf(store, name => StringProperty(parameters, name));
    }

    /// <summary>
    /// Which likeness a plan is rendering with. The plan itself names no likeness — only the checkpoint
    /// it was sampled with does — so this reads that checkpoint's sidecar project.
    ///
    /// <para>A plan that cannot be read at all is not a plan with no likeness in it; the two are told
    /// apart so a file in use does not pass as "nothing here needs consent".</para>
    /// </summary>
    internal static LikenessEvidence FindSittingLikeness(string? planPath)
    {
        // No plan path, or no file at that path, names no likeness.
        var appendPath = SittingPaths.AsRead(planPath);
        if (appendPath is null || !File.Exists(appendPath))
        {
            return LikenessEvidence.Unnamed;
        }

        string? checkpointPath;
        try
        {
            // The plan's lines are replayed to rebuild its header, and the header's checkpoint
            // path is passed to FindLoraLikeness.
            checkpointPath = SittingPlanReplay.Reconstruct(
                CrossProcessJsonLines.EnumerateLinesOrThrow(appendPath, new FileInfo(appendPath).Length)).Header?.CheckpointPath;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A plan that exists but cannot be read is unreadable evidence, and that refuses the
            // render.
            return LikenessEvidence.Unreadable;
        }

        return FindLoraLikeness(checkpointPath);
    }

    /// <summary>
    /// Which likeness a trained checkpoint learned — its sidecar project, which is what pairs it with
    /// one.
    ///
    /// <para>Absent is told apart from unreadable: a file another program holds is not evidence that
    /// nothing there needs consent, and a render-consent check that cannot read a likeness's records
    /// must refuse rather than wave it through.</para>
    /// </summary>
    internal static LikenessEvidence FindLoraLikeness(string? loraPath)
    {
        var appendPath = SittingPaths.AsRead(loraPath);
        // RenderShipment locates the checkpoint's sidecar project, and when it finds none the
        // checkpoint names no likeness.
        var projectPath = appendPath is null ? null : RenderShipment.FindProjectDocument(appendPath);
        return projectPath is null ? LikenessEvidence.Unnamed : ReadProjectLikeness(projectPath);
    }

    /// <remarks>
    /// Not yet read versus genuinely absent: a missing project or one without an id names no likeness,
    /// while one that cannot be read is unreadable evidence.
    /// </remarks>
    internal static LikenessEvidence ReadProjectLikeness(string? projectPath)
    {
        // A missing project file is Unnamed, so this source alone never refuses the render.
        if (string.IsNullOrWhiteSpace(projectPath) || !File.Exists(projectPath))
        {
            return LikenessEvidence.Unnamed;
        }

        try
        {
            var id = LikenessProject.FromJson(File.ReadAllText(projectPath)).Id;
            // A project that parses but has a blank id names no likeness.
            return string.IsNullOrWhiteSpace(id) ? LikenessEvidence.Unnamed : new LikenessEvidence(id!, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or InvalidOperationException)
        {
            // Read and parse failures count as Unreadable, so a file another program holds open
            // refuses the render instead of passing it.
            return LikenessEvidence.Unreadable;
        }
    }

    /// <remarks>Unreadable evidence is refused outright; a named likeness carries its own answer.</remarks>
    private static string? RefusalFor(IPicturedConsentStore store, LikenessEvidence evidence) =>
        evidence.IsUnreadable ? UnreadableLikenessFileRefusal : RenderRefusal(store, evidence.Id);

    // Null for anything that is not a string.
    private static string? StringProperty(System.Text.Json.JsonElement parameters, string name) =>
        parameters.TryGetProperty(name, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Only withdrawal refuses here: a blank id leaves nothing to check, and a record the store
    /// cannot find gets the unreadable-records sentence.
    /// </summary>
    private static string? RenderRefusal(IPicturedConsentStore store, string? likenessId)
    {
        if (string.IsNullOrWhiteSpace(likenessId))
        {
            return null;
        }

        if (!store.TryFind(likenessId!, out var record))
        {
            return UnreadableRenderRefusal;
        }

        return PicturedConsentPolicy.IsRevoked(record) ? RevokedModelException.Sentence : null;
    }

    /// <summary>
    /// Only kinds with the ImageSubject rule count as rendering a likeness.
    /// </summary>
    private static bool RendersALikeness(string? kind, JobKindTable? kinds) =>
        RuleOf(kind, kinds) is JobConsentRule.LikenessMustStand;

    /// <summary>
    /// Falls back to the shipped kind table when none is given; a kind the table does not list gets
    /// JobConsentRule.Undeclared, and none of the gates here check it.
    /// </summary>
    private static JobConsentRule RuleOf(string? kind, JobKindTable? kinds) =>
        (kinds ?? JobKindTable.Shipped).TryGet(kind, out var declaration) ? declaration.Consent : JobConsentRule.Undeclared;

    // A job that shares a project's photographs, unless its training set was already shipped.
    private static bool IsTrainingUpload(JobRequest request, JobKindTable? kinds) =>
        RuleOf(request.Kind, kinds) is JobConsentRule.UploadNeedsPermittingRecord
        && !TrainingSetParameters.IsShipped(request.Parameters)
        && request.Parameters.TryGetValue("project", out var projectPath)
        && !string.IsNullOrWhiteSpace(projectPath);

    /// <summary>
    /// The id a project file names, for the gate that does not interpret project JSON itself (it lets
    /// the consuming task do it). Null when there is no readable id there.
    ///
    /// <para><b>Not used by the codec gates</b>, which need the answer when it cannot be read — see
    /// <see cref="ReadProjectLikeness"/>.</para>
    /// </summary>
    public static string? ProjectLikenessId(string? projectPath) => ReadProjectLikeness(projectPath).Id;

    /// <summary>
    /// The likeness a job is about to share, whichever shape names it: a picture-set transcode names it
    /// outright, and a training upload names it indirectly (its set is at the project — the same
    /// resolution every reroute uses, by the project's own id; a project with no id of its own has no
    /// likeness to consent to). Null when there is no readable likeness to name — the upload's own
    /// refusals handle that case instead.
    /// </summary>
    private static string? LikenessIdOf(JobRequest request)
    {
        // An explicit likeness id wins, so the project file is read only when no such id is given.
        if (request.Parameters.TryGetValue("picturedConsentLikenessId", out var likenessId)
            && !string.IsNullOrWhiteSpace(likenessId))
        {
            return likenessId;
        }

        // Without a project parameter there is no likeness to name; with one, the id comes from
        // ProjectLikenessId.
        return request.Parameters.TryGetValue("project", out var projectPath)
            ? ProjectLikenessId(projectPath) : null;
    }

    /// <summary>
    /// What is wrong with rendering this request, or <see langword="null"/> when nothing is.
    ///
    /// <para>An override names the likeness outright (a voice render, whose pairing id is not the
    /// likeness's); otherwise the different places a render asks for this have declared that
    /// what is wrong is whatever the likeness is wrong with:</para>
    /// <list type="bullet">
    /// <item>a render's own project</item>
    /// <item>a trained LoRA's dataset project</item>
    /// <item>a sitting's checkpoint — that is what trained it, and a plan carries no likeness of its own</item>
    /// </list>
    /// An ordinary checkpoint is not a likeness at all.
    /// </summary>
    private static string? RenderRefusalOf(JobRequest request, IPicturedConsentStore store) =>
        RefusalOf(store, name => request.Parameters.GetValueOrDefault(name));

    /// <remarks>One shape for both places a request is judged (the local enforcement and the cloud
    /// mapper) — so a new likeness-bearing parameter has exactly one place to be added.</remarks>
    private static string? RefusalOf(IPicturedConsentStore store, Func<string, string?> parameter) =>
        RenderRefusal(store, parameter("picturedConsentLikenessId"))
        ?? RefusalFor(store, ReadProjectLikeness(parameter("project")))
        ?? RefusalFor(store, FindLoraLikeness(parameter("checkpoint")))
        ?? RefusalFor(store, FindSittingLikeness(parameter("planPath")));
}
