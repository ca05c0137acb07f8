/*
 * Saves one gallery picture into a destination folder, either as a plain byte copy or as a
 * transparent copy made by an ISceneCutout. FileSceneExport chooses the arm by format: the PNG arm
 * refuses when the source already sits in the destination and otherwise streams the bytes across,
 * while the transparent arm asks the cutout provider whether it is ready, runs it, and maps its
 * result onto one of the fixed refusal messages. Every outcome is a SceneExportResult whose
 * Refused and TransparentBackground flags are derived from the refusal, format and exported path.
 */
using Calletec.Core.Rendering;

namespace DradeDor.Sections.Scenes;

/// <summary>
/// Copies the chosen picture into the folder the user picked for scenes.
///
/// The original is never written or moved: a scene is a copy of the frame
/// that was chosen, saved where the writer asked for it. A picture already
/// in the destination folder is not exported — the response says so instead
/// of silently colliding names.
///
/// The PNG default keeps the SDXL <c>latent_frame_path</c> geometry and the
/// ControlNet hand-off that builds on it. The transparent PNG
/// comes from <see cref="ISceneCutout"/>, which cuts the figure out into the
/// backend's copy.
/// </summary>
public interface ISceneExport
{
    /// <summary>
    /// Copies <paramref name="image"/> into <paramref name="destinationDirectory"/>,
    /// keeping the file name the frame arrived with.
    /// </summary>
    /// <remarks>
    /// The source picture is never written, deleted or moved; the single file
    /// this may create in the destination is the copy. A refusal carries a
    /// message for the writer.
    /// </remarks>
    Task<SceneExportResult> ExportAsync(
        SceneImage image,
        string destinationDirectory,
        SceneExportFormat format = SceneExportFormat.Png,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// The transparent export's provider.
///
/// The live provider is <see cref="BackendSceneCutout"/>, which runs the
/// bundled cutout script on the python line and writes the copy where the
/// backend would have. The export reports the result's path as the exported
/// file.
/// </summary>
public interface ISceneCutout
{
    /// <summary>
    /// Whether this machine could cut a figure out now, and the blocker when
    /// it cannot. The answer is the same one
    /// <see cref="CutOutAsync"/> starts with, and it changes when the model
    /// finishes downloading — a long-lived consumer asks again instead of
    /// keeping the first answer.
    /// </summary>
    SceneCutoutGap Gap { get; }

    /// <summary>
    /// Cuts <paramref name="sourcePath"/>'s figure out into
    /// <paramref name="destinationDirectory"/> under the backend's name.
    /// </summary>
    /// <remarks>
    /// The predicted path is always filled in; the work may have been
    /// refused before a file existed. Whether a file exists now is the
    /// result's question, not this predicate's.
    /// </remarks>
    Task<SceneCutoutResult> CutOutAsync(
        string sourcePath,
        string destinationDirectory,
        CancellationToken cancellationToken = default);
}

/// <param name="Refusal">
/// Why the export was refused, in words a writer can act on; <c>null</c> when
/// a picture was exported.
/// </param>
/// <param name="Format">
/// The format that was asked for; <see cref="ExportedPath"/> carries the
/// extension it produced.
/// </param>
public sealed record SceneExportResult(
    string SourcePath,
    string? ExportedPath,
    bool FirstSceneTickIncluded,
    SceneLook Look,
    string? Refusal = null,
    SceneExportFormat Format = SceneExportFormat.Png)
{
    /// <summary>
    /// Whether the exported file carries the adjustments and the edited
    /// content of the canvas. A Native look round-trips the file untouched
    /// and draws nothing, so it exports bit-identical and reads <c>false</c>.
    /// </summary>
    public bool LookApplied => !Look.IsNone;

    /// <summary>
    /// Whether the exported file's outskirts are transparent:
    /// the figure kept on a clear canvas.
    /// </summary>
    public bool TransparentBackground => Format == SceneExportFormat.TransparentPng && ExportedPath is not null;

    /// <summary>Whether the export was refused.</summary>
    public bool Refused => Refusal is not null;
}

/// <summary>
/// Copies the source into the destination folder.
///
/// The transparent format hands the picture to the cutout
/// provider and reports the copy it wrote. A figure that was not found, with
/// nothing saved, is a refusal with its message, never a plain copy dressed
/// as a cutout.
/// </summary>
/// <remarks>
/// The PNG arm keeps the source bytes, so the chosen frame's geometry, seed
/// and any look stored beside it travel unchanged:
/// <c>latent_frame_path</c> and the ControlNet hand-off can
/// still read the file out of the destination, and the export makes sense
/// where backend callers already look for <c>latent_frame.png</c>,
/// <c>latent_frame.json</c> and its <c>.look</c> sidecar seam.
/// </remarks>
public sealed class FileSceneExport : ISceneExport
{
    /// <summary>Refusal shown when the destination already holds the picture.</summary>
    public const string SameFolderRefusal = "That picture is already in this folder.";

    /// <summary>Refusal when the cutout provider is missing or not ready on this machine.</summary>
    public const string CutoutUnavailableRefusal = "A transparent background is not available on this machine right now.";

    /// <summary>Refusal when the script could not find a figure in the picture.</summary>
    public const string NoFigureRefusal = "No figure was found to cut out in that picture, so no copy was saved.";

    /// <summary>Refusal when the cut-out copy could not be written.</summary>
    public const string CutoutFailedRefusal = "The copy with a transparent background could not be saved.";

    /// <summary>
    /// Optional; when null, every transparent export is refused as unavailable and only plain
    /// copies work.
    /// </summary>
    private readonly ISceneCutout? _cutout;

    /// <summary>
    /// Builds an exporter with no cutout provider, so it supports plain PNG copies only.
    /// </summary>
    public FileSceneExport()
        : this(null)
    {
    }

    public FileSceneExport(ISceneCutout? cutout)
    {
        _cutout = cutout;
    }

    /// <summary>
    /// The PNG arm lets file-system exceptions from opening, creating or copying propagate; only
    /// the same-folder case is returned as a refusal.
    /// </summary>
    public async Task<SceneExportResult> ExportAsync(
        SceneImage image,
        string destinationDirectory,
        SceneExportFormat format = SceneExportFormat.Png,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);

        // The bytes are read from DisplayPath, while every result reports image.Path as its
        // SourcePath.
        var source = image.DisplayPath;
        // The transparent arm returns here, so the same-folder check below applies only to plain
        // copies.
        if (format == SceneExportFormat.TransparentPng)
        {
            return await CutOutAsync(image, source, destinationDirectory, cancellationToken)
                .ConfigureAwait(false);
        }

        // The copy keeps the source's file name, so a name clash is the source itself or any file
        // of that name already in the destination.
        var target = Path.Combine(destinationDirectory, Path.GetFileName(source));
        // Example: source C:\Shots\a.png and destination C:\Shots give target C:\Shots\a.png,
        // which equals the source and is refused before any file is opened.
        if (SamePath(source, target) || File.Exists(target))
        {
            return new SceneExportResult(
                image.Path,
                ExportedPath: null,
                FirstSceneTickIncluded: false,
                image.LookApplied,
                SameFolderRefusal,
                SceneExportFormat.Png);
        }

        // Creates the folder and any missing parents; an existing folder is left as is.
        Directory.CreateDirectory(destinationDirectory);

        // FileMode.CreateNew never truncates; a file of the same name that appears after the check
        // above makes the open throw instead of being replaced.
        await using (var input = File.OpenRead(source))
        await using (var output = File.Open(target, FileMode.CreateNew))
        {
            // Cancellation stops the stream copy and the exception propagates after both streams
            // are disposed.
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }

        return new SceneExportResult(
            image.Path,
            target,
            FirstSceneTickIncluded: false,
            image.LookApplied,
            Refusal: null,
            SceneExportFormat.Png);
    }

    /// <summary>
    /// Refuses without running anything when no provider is present or it reports any gap, then
    /// maps the provider's result onto an export result.
    /// </summary>
    private async Task<SceneExportResult> CutOutAsync(
        SceneImage image,
        string source,
        string destinationDirectory,
        CancellationToken cancellationToken)
    {
        // Gap is read on every export rather than cached, so a model that finishes downloading
        // makes the next export available.
        if (_cutout is null || _cutout.Gap != SceneCutoutGap.None)
        {
            return Refused(image, CutoutUnavailableRefusal);
        }

        var cutout = await _cutout.CutOutAsync(source, destinationDirectory, cancellationToken)
            .ConfigureAwait(false);
        // A successful result reports the provider's CutoutPath as the exported file, not a path
        // built here.
        if (cutout.Ok)
        {
            return new SceneExportResult(
                image.Path,
                cutout.CutoutPath,
                FirstSceneTickIncluded: false,
                image.LookApplied,
                Refusal: null,
                SceneExportFormat.TransparentPng);
        }

        // Only an explicit false means no figure; null, as every pre-run refusal in
        // BackendSceneCutout sets it, falls to the generic failure message.
        return Refused(
            image,
            cutout.FigureFound == false ? NoFigureRefusal : CutoutFailedRefusal);
    }

    /// <summary>
    /// Always tagged TransparentPng, so it serves the cutout arm only; with ExportedPath null,
    /// TransparentBackground still reads false.
    /// </summary>
    private static SceneExportResult Refused(SceneImage image, string refusal)
        => new(
            image.Path,
            ExportedPath: null,
            FirstSceneTickIncluded: false,
            image.LookApplied,
            refusal,
            SceneExportFormat.TransparentPng);

    /// <summary>
    /// GetFullPath resolves relative parts against the current directory and collapses "." and
    /// "..", so differently written paths to one file compare equal; case is ignored only on
    /// Windows.
    /// </summary>
    private static bool SamePath(string source, string target)
    {
        var a = Path.GetFullPath(source);
        var b = Path.GetFullPath(target);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(a, b, comparison);
    }
}
