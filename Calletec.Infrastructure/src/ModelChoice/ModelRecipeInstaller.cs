/*
 * Installs a recipe by turning each of its files into a download descriptor and a destination
 * under root/family/key. It downloads the files one by one, then verifies every one again before
 * returning. InstallAsync and Remove both derive the folder through FolderOf, so ids that are not
 * plain fail before anything is fetched or deleted. A download or verification that does not
 * succeed throws RecipeInstallException.
 */
using Calletec.Core.ModelChoice;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Models;

namespace Calletec.Infrastructure.ModelChoice;

public sealed class RecipeInstallException(string message) : Exception(message);

/// <summary>
/// Puts a recipe's verified files inside one recipe folder. Refuses a path a catalogue should
/// never have asked for: a file outside the family's folder is not installed there, and an
/// id built out of a path separator could reach across folders.
/// </summary>
public sealed class ModelRecipeInstaller : IModelRecipeInstaller
{
    private readonly IVerifiedDownloader _downloader;
    private readonly string _root;

    public ModelRecipeInstaller(IVerifiedDownloader downloader, string root)
    {
        ArgumentNullException.ThrowIfNull(downloader);
        // No fallback folder: choosing "install nowhere" must fail rather than write
        // somewhere a caller never chose.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _downloader = downloader;
        // Made absolute once, so the folders built from it and the full paths checked in PathOf
        // share the same form.
        _root = Path.GetFullPath(root);
    }

    public string FolderOf(ModelRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        if (!ModelCatalogueJson.IsId(recipe.Family) || !ModelCatalogueJson.IsId(recipe.Key))
            throw new ArgumentException($"Recipe '{recipe.Key}' has a family or key that is not a plain id.", nameof(recipe));
        return Path.Combine(_root, recipe.Family, recipe.Key);
    }

    public async Task InstallAsync(ModelRecipe recipe, IProgress<JobProgress>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        var folder = FolderOf(recipe);

        // All destinations first, so a bad path fails before any file is fetched.
        var files = recipe.Files.Select(f => (Artifact: Describe(recipe, f), Destination: PathOf(folder, f))).ToList();

        foreach (var (artifact, destination) in files)
        {
            var result = await _downloader.DownloadAsync(artifact, destination, progress, cancellationToken).ConfigureAwait(false);
            // A file the downloader reports as already verified is accepted alongside a fresh
            // download. Any other state stops the install at this file, before later files are
            // fetched.
            if (result.State is not (DownloadState.Downloaded or DownloadState.AlreadyPresent))
                throw new RecipeInstallException($"'{artifact.Id}' was not installed: {result.State} {result.Message}".TrimEnd());
        }

        // The downloads say what happened; whether the files are right is asked here too, so
        // a file already on disk from elsewhere is verified rather than believed.
        foreach (var (artifact, destination) in files)
        {
            var verification = await _downloader.VerifyAsync(artifact, destination, cancellationToken).ConfigureAwait(false);
            if (verification.State != VerificationState.Valid)
                throw new RecipeInstallException($"'{artifact.Id}' did not verify: {verification.State} {verification.Message}".TrimEnd());
        }
    }

    public void Remove(ModelRecipe recipe)
    {
        // FolderOf throws for an id that is not plain before anything is deleted; a folder that
        // does not exist is not an error.
        var folder = FolderOf(recipe);
        // The whole folder, so nothing a Calletec never installed can outlive it.
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// Example: key "base" and path "weights/model.bin" give id "base:weights/model.bin" and file
    /// name "model.bin". The first source is the main URL and the rest are fallbacks; a file with
    /// no sources gets a null URL.
    /// </summary>
    private static ModelArtifactDescriptor Describe(ModelRecipe recipe, RecipeFile file) =>
        new()
        {
            Id = $"{recipe.Key}:{file.Path}",
            FileName = file.Path.Split('/')[^1],
            Description = $"{recipe.DisplayName}: {file.Path}",
            Component = recipe.Feature,
            Required = true,
            Licence = file.Licence,
            Url = file.Sources.Count > 0 ? file.Sources[0] : null,
            FallbackUrls = file.Sources.Skip(1).ToList(),
            ExpectedLength = file.Length,
            ExpectedSha256 = file.Sha256,
        };

    /// <summary>
    /// <see cref="RecipeFile.Path"/> is a relative, '/'-separated path inside the recipe's
    /// folder. One that would leave the folder fails here rather than writing beside it.
    /// </summary>
    private static string PathOf(string folder, RecipeFile file)
    {
        if (!ModelCatalogueJson.IsSafePath(file.Path))
            throw new RecipeInstallException($"'{file.Path}' is not a path a recipe may name.");
        var destination = Path.GetFullPath(Path.Combine([folder, .. file.Path.Split('/')]));
        // The separator is appended before the prefix test, so a sibling folder such as ".../key2"
        // does not pass for ".../key", and neither does the folder itself; case is ignored.
        if (!destination.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new RecipeInstallException($"'{file.Path}' leaves the recipe's folder.");
        return destination;
    }
}
