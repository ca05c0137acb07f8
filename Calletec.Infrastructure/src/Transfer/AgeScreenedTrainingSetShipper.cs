/*
 * Wraps another training-set shipper with a gate. For a training run it reads the project
 * document, strips metadata from derived copies and asks the age screen about every accepted
 * photograph, and only then hands the request to the inner shipper. After the handover it hashes
 * each screened file again, compares it with the digest the screen recorded, and withdraws the
 * shipped job on any change or failed check. A consent store, when one is wired, is checked first
 * for every request. A refusal at the screen steps reaches the caller as
 * PhotographsNotSentException, carrying the sentence the user reads.
 */
using Calletec.Core.Transfer;
using Calletec.Infrastructure.Consent;
using Calletec.Core.Safeguards;
using Calletec.Infrastructure.Jobs;
using Calletec.Core.Project;
using Calletec.Infrastructure.Pipeline;
using System.Security.Cryptography;
using System.Text.Json;
using Calletec.Infrastructure.Transport;

namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// Refuses to send a training set to the rented card until every photograph
/// in it has been age-screened and the screen permits the send.
/// </summary>
/// <remarks>
/// <para>
/// The screen runs over the photographs the project document lists as
/// accepted, after every derived copy under the project's derived folders
/// has had its location data cleared. If the screen refuses, or does not
/// answer for every photograph, nothing is sent; where a disposal is wired,
/// the photographs refused for sharing are moved aside and the refusal
/// sentence names them.
/// </para>
/// <para>
/// The whole set is withheld when the screen cannot run: when no screener
/// is wired, when the document cannot be read, or when a listed file has
/// gone missing since it was checked in.
/// </para>
/// <para>
/// Once the set has been handed over, every screened photograph is hashed
/// again. If one has changed, or the check could not run, the shipped job is
/// removed and the send is refused.
/// </para>
/// <para>
/// Jobs that are not a training run, and runs whose parameters already mark
/// the set as shipped (<see cref="TrainingSetParameters.IsShipped"/>), go
/// straight to the inner shipper.
/// </para>
/// </remarks>
public sealed class AgeScreenedTrainingSetShipper : ITrainingSetShipper
{
    /// <summary>The sentence shown when the screen could not run.</summary>
    public const string NotAgeCheckedSentence =
        "Calletec could not age-check your photographs, so they were not sent to the rented card.";

    private readonly ITrainingSetShipper _inner;
    private readonly ITrainingSetAgeScreen? _screen;
    private readonly IRefusedPhotographDisposal? _disposal;
    private readonly IPicturedConsentStore? _consent;
    private readonly Func<string>? _projectsRoot;

    /// <summary>
    /// Folders, under the projects root, where the back half writes the images
    /// it derives. A photograph under one of them is rewritten without its
    /// location data before it is screened; a file anywhere else is left as
    /// it is.
    /// </summary>
    public static IReadOnlyList<string> DerivedFolders { get; } =
        ["repaired", "cropped", "converted"];

    /// <param name="projectsRoot">
    /// Where the work is kept — read through <see cref="Func{TResult}"/> because the
    /// path isn't known when the composition root is built. Absent, no derived copy is cleaned.
    /// </param>
    public AgeScreenedTrainingSetShipper(
        ITrainingSetShipper inner,
        ITrainingSetAgeScreen screen,
        IRefusedPhotographDisposal? disposal = null,
        IPicturedConsentStore? consent = null,
        Func<string>? projectsRoot = null)
    {
        // Only the inner shipper is required. A missing screen makes every training run refuse,
        // and a missing disposal, consent store or projects root each switches off its own step.
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _screen = screen;
        _disposal = disposal;
        _consent = consent;
        _projectsRoot = projectsRoot;
    }

    /// <summary>
    /// True only when a screen was given; a training run without one is refused outright in
    /// ShipAsync rather than passed through.
    /// </summary>
    public bool ScreensEveryPhotograph => _screen is not null;

    public async Task<JobRequest> ShipAsync(
        JobRequest request,
        IProgress<JobProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Consent is enforced before anything else, for every kind of job, so even a request that
        // skips the screen below can be stopped here.
        if (_consent is not null)
            PicturedConsentEnforcement.EnsureShipmentAllowed(request, _consent);

        // Non-training jobs, sets already marked shipped and requests without a project path go
        // straight through. So does any request when the inner shipper is the shared
        // TrainingSetShipper.Unavailable instance, which is left to answer it itself.
        if (!ShipsATrainingSet(request, out var documentPath)
            || ReferenceEquals(_inner, TrainingSetShipper.Unavailable))
            return await _inner.ShipAsync(request, progress, cancellationToken).ConfigureAwait(false);

        if (_screen is null)
            throw new PhotographsNotSentException(NotAgeCheckedSentence);

        // The order matters: the list is read, derived copies are cleaned, and only then is the
        // set screened, so the screen judges and hashes the bytes that will actually go out.
        var kept = await KeptPhotographsAsync(documentPath, cancellationToken).ConfigureAwait(false);
        await MakeDerivedPhotographsCleanAsync(kept, _projectsRoot?.Invoke(), cancellationToken)
            .ConfigureAwait(false);
        // An absent ageConfirmedPhotographs parameter is passed to the gate as null.
        var confirmation = AgeScreenGate.ParseConfirmed(
            request.Parameters.TryGetValue("ageConfirmedPhotographs", out var value) ? value : null);
        AgeScreenDecision decision;
        try
        {
            // Only I/O and access failures become the not-age-checked refusal; any other exception
            // from the screen propagates as it is.
            decision = await _screen.ScreenBeforeShippingAsync(kept, confirmation, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new PhotographsNotSentException(NotAgeCheckedSentence, exception);
        }
        // A permit alone is not enough: a screen that permits but judged only 11 of 12 kept
        // photographs is refused, because the twelfth was never screened.
        if (!decision.Permits || decision.Outcomes.Count != kept.Count)
            throw new PhotographsNotSentException(
                await RefusalSentenceAsync(documentPath, decision, cancellationToken).ConfigureAwait(false));

        // The inner shipper does the actual copy; everything after this is about withdrawing it if
        // the screened bytes no longer match.
        var shipped = await _inner.ShipAsync(request, progress, cancellationToken).ConfigureAwait(false);

        // Re-verify, and do it *after* the copy: the copy can take a while, and in
        // that window the file can still be rewritten. A screen that only asked the
        // bytes up front would wave the switched file through. The judgments were
        // sha256-stamped for this; comparing now is what makes the stamp mean something.
        bool unchanged;
        try
        {
            unchanged = await AllUnchangedAsync(decision, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The card has already taken the set, but one of its copies cannot be vouched
            // for any more. The answer to a check that did not run is no; the shipped job
            // is removed.
            await RemoveQuietlyAsync(shipped).ConfigureAwait(false);
            // The job is withdrawn, then the original failure is rethrown as it was rather than
            // wrapped in PhotographsNotSentException.
            throw;
        }

        // A mismatch withdraws the job the same way a failed check does, then refuses with the
        // not-age-checked sentence.
        if (!unchanged)
        {
            await RemoveQuietlyAsync(shipped).ConfigureAwait(false);
            // No fallback here: the changed photograph is one the screen never judged.
            throw new PhotographsNotSentException(NotAgeCheckedSentence);
        }

        // Reached only when every screened file still hashes to the digest recorded for it.
        return shipped;
    }

    /// <summary>
    /// Removal is not gated; it goes straight to the inner shipper with the same parameters.
    /// </summary>
    public Task<bool> RemoveAsync(
        IReadOnlyDictionary<string, string> parameters,
        CancellationToken cancellationToken = default)
        => _inner.RemoveAsync(parameters, cancellationToken);

    /// <summary>
    /// The refusal, written out for this set. Falls back to the screen's generic sentence
    /// when no photograph was refused for sharing, or when moving the files aside failed.
    /// </summary>
    private async Task<string> RefusalSentenceAsync(
        string documentPath, AgeScreenDecision decision, CancellationToken cancellationToken)
    {
        // The screen's own refusal wording is preferred over the generic sentence when the screen
        // gives one.
        var fallback = decision.RefusalMessage ?? NotAgeCheckedSentence;
        if (_disposal is null)
            return fallback;

        // Only outcomes refused with reason UnderTheRefusalLine go to the disposal. Refusals for
        // any other reason leave the files in place and get the fallback wording.
        var effective = decision.Refused.Where(outcome => outcome.Reason == AgeScreenReason.UnderTheRefusalLine).ToArray();
        if (effective.Length == 0)
            return fallback;

        try
        {
            var wording = await _disposal.RemoveRefusedAsync(documentPath, effective, cancellationToken)
                .ConfigureAwait(false);
            // Blank wording from the disposal counts as none, and the fallback is used.
            return string.IsNullOrWhiteSpace(wording) ? fallback : wording;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The refusal is what matters; a photograph that would not move is kept.
            return fallback;
        }
    }

    /// <summary>
    /// Decides whether the gate applies and, when it does, hands back the project parameter as the
    /// document path.
    /// </summary>
    private static bool ShipsATrainingSet(JobRequest request, out string documentPath)
    {
        // Assigned on every path so the out value is always set; callers read it only when true
        // comes back.
        documentPath = string.Empty;
        // All four conditions must pass. The kind must be exactly train-pipeline, compared
        // ordinally so case matters. The set must not already be marked shipped, and the project
        // parameter must be present and not blank.
        if (!string.Equals(request.Kind, "train-pipeline", StringComparison.Ordinal)
            || TrainingSetParameters.IsShipped(request.Parameters)
            || !request.Parameters.TryGetValue("project", out var value)
            || string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        documentPath = value;
        return true;
    }

    /// <summary>
    /// The accepted photographs the document lists. Raising is the fail-closed answer: a document
    /// that cannot be read, or one naming a photograph the disk no longer has, cannot be screened.
    /// </summary>
    private static async Task<IReadOnlyList<string>> KeptPhotographsAsync(
        string documentPath, CancellationToken cancellationToken)
    {
        LikenessProject document;
        try
        {
            var json = await File.ReadAllTextAsync(documentPath, cancellationToken).ConfigureAwait(false);
            document = LikenessProject.FromJson(json);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            throw new PhotographsNotSentException(
                "Your photographs could not be sent to the rented card.",
                exception);
        }

        var kept = new List<string>();
        // Each accepted image path is resolved against the document and must exist now; a single
        // missing file refuses the whole set rather than shipping the rest.
        foreach (var image in UploadSelection.Accepted(document))
        {
            var path = ProjectImagePaths.Resolve(document, image.Path);
            if (!File.Exists(path))
                throw new PhotographsNotSentException(
                    "Your photographs could not be sent to the rented card.");
            kept.Add(path);
        }

        return kept;
    }

    /// <summary>
    /// Rewrites without their metadata the photographs that live under one of the
    /// <see cref="DerivedFolders"/> of <paramref name="projectsRoot"/>, and returns how many were rewritten.
    ///
    /// It has to run before the screen, not after: a derived copy that still carries the location
    /// is one of the photographs about to be shipped. A file that cannot be read, written or stripped
    /// is left as it was, and the screen still asks about it.
    /// </summary>
    internal static async Task<int> MakeDerivedPhotographsCleanAsync(
        IReadOnlyList<string> photographs, string? projectsRoot, CancellationToken cancellationToken,
        Func<FileSystemInfo, string?>? linkTarget = null)
    {
        // Injectable, so the link check can be exercised without creating a real link.
        linkTarget ??= static info => info.LinkTarget;

        // With no projects root nothing is treated as derived, so no file is rewritten and 0 is
        // returned.
        if (string.IsNullOrWhiteSpace(projectsRoot))
            return 0;

        // Folder matching follows the platform's usual case rule: case-insensitive on Windows and
        // macOS, exact elsewhere.
        var paths = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The full path of each folder this overwrites in place. A photograph is rewritten only when it
        // already lives under one.
        var derivedFolders = DerivedFolders
            .Select(folder => Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(Path.Combine(projectsRoot, folder))) + Path.DirectorySeparatorChar)
            .ToArray();

        var made = 0;
        foreach (var photograph in photographs)
        {
            // Checked between files, so a cancellation stops the loop before the next photograph
            // is read.
            cancellationToken.ThrowIfCancellationRequested();

            // Resolved to a full path so that relative paths and .. segments compare on the same
            // footing as the derived folders.
            var full = Path.GetFullPath(photograph);
            // The trailing separator on each folder keeps look-alikes out. With root /work,
            // /work/repaired/a.jpg matches /work/repaired/, but /work/repaired-old/a.jpg matches
            // nothing and is skipped untouched.
            var folder = derivedFolders.FirstOrDefault(
                root => full.StartsWith(root, paths));
            if (folder is null)
                continue;

            try
            {
                // Checked before reading, so a file reached through a link is never read or
                // overwritten here.
                if (ThroughALink(full, folder, linkTarget))
                    continue;

                var original = await File.ReadAllBytesAsync(full, cancellationToken).ConfigureAwait(false);
                // Only a file that carries metadata is rewritten.
                if (PhotographLocationStripper.CheckForMetadata(original)
                    is not PhotographMetadataCheck.CarriesMetadata)
                    continue;

                var clean = PhotographLocationStripper.Strip(original);
                // Stripped or not, never written back if something would still be there afterwards.
                if (PhotographLocationStripper.CheckForMetadata(clean) is not PhotographMetadataCheck.Clean)
                    continue;

                // Counted only once the replacement has succeeded; a file that threw anywhere
                // above is neither counted nor changed.
                await ReplaceAsync(full, clean, cancellationToken).ConfigureAwait(false);
                made++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                 or PhotographNotStrippableException)
            {
                // Left as it was; the screen still asks about it.
            }
        }

        return made;
    }

    /// <summary>
    /// Whether the path to a photograph, from the file up to the derived folder, runs through a
    /// link — a symlink, a junction, or anything else the platform reports as one. Overwriting
    /// through a link would change a file outside the work folder.
    /// </summary>
    private static bool ThroughALink(
        string full, string folder, Func<FileSystemInfo, string?> linkTarget)
    {
        // Up to and including the derived folder.
        var root = Path.TrimEndingDirectorySeparator(folder);
        // Walks from the file up through its parent folders and stops once a path is shorter than
        // the derived folder. For /work/repaired/sub/a.jpg under /work/repaired/, it checks a.jpg,
        // sub and repaired, but not /work.
        for (string? step = full; step is not null && step.Length >= root.Length; step = Path.GetDirectoryName(step))
        {
            // Files and folders need different info types. A path that exists as neither fails the
            // Exists test below and is not counted as a link.
            FileSystemInfo info = File.Exists(step) ? new FileInfo(step) : new DirectoryInfo(step);
            try
            {
                // Any non-null link target marks the path as a link, whatever kind of link it is.
                if (info.Exists && linkTarget(info) is not null)
                    return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Unable to place it: safer to say the path may pass through a link than to
                // overwrite through one.
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces <paramref name="full"/> by writing beside it and moving over it, so a
    /// half-written file is never left in its place.
    /// </summary>
    private static async Task ReplaceAsync(string full, byte[] clean, CancellationToken cancellationToken)
    {
        // Rewriting keeps the file's last-write time.
        var stamp = File.GetLastWriteTimeUtc(full);
        // The staged name sits in the same folder with a random suffix, so two runs cannot collide
        // on it and the move never leaves the folder.
        var staged = full + ".clean-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(staged, clean, cancellationToken).ConfigureAwait(false);
            // Overwrite must be set because the original file is still in place.
            File.Move(staged, full, overwrite: true);
            File.SetLastWriteTimeUtc(full, stamp);
        }
        finally
        {
            // This runs on success too, but after a completed move the staged name no longer
            // exists. It only removes a leftover when writing or moving failed.
            if (File.Exists(staged))
                File.Delete(staged);
        }
    }

    /// <summary>
    /// Rehashes every screened file and reports whether all of them still match the digests the
    /// screen recorded.
    /// </summary>
    private static async Task<bool> AllUnchangedAsync(AgeScreenDecision decision, CancellationToken cancellationToken)
    {
        foreach (var outcome in decision.Outcomes)
        {
            // Each file is opened afresh. A file that has vanished throws here, and ShipAsync
            // treats that as a failed check and withdraws the job.
            await using var stream = File.OpenRead(outcome.Path);
            var bytes = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            // The comparison is ordinal against lowercase hex, so the recorded digest must be
            // lowercase to match. The first mismatch ends the loop with false.
            if (!string.Equals(Convert.ToHexStringLower(bytes), outcome.ContentSha256, StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    private async Task RemoveQuietlyAsync(JobRequest shipped)
    {
        try
        {
            // CancellationToken.None is used so that a cancelled ship still gets its job
            // withdrawn.
            await _inner.RemoveAsync(shipped.Parameters, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or HttpRequestException)
        {
            // The refusal that follows is what the caller sees; a failed removal is not reported.
        }
    }
}
