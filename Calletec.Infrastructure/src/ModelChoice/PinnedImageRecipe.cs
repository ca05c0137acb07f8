/*
 * Decides whether an image job renders with the shipped recipe or with an installed alternate one,
 * and for an alternate one checks its weight files before handing them back. Resolve turns the
 * job's recorded key into a pinned key and returns null for anything shipped. It throws
 * InvalidOperationException when the alternate recipe cannot be resolved or belongs to another
 * family. ImageModelFiles.In fixes the four file names under the recipe's folder, and
 * EnsureInstalled compares the ones the chosen graph needs against the registry's pinned lengths.
 */
using Calletec.Core.ModelChoice;
using Calletec.Core.Training;

namespace Calletec.Infrastructure.ModelChoice;

/// <summary>The on-disk weight files of one image recipe.</summary>
/// <param name="RawDitPath">The raw sibling.</param>
/// <param name="TurboDitPath">The turbo sibling.</param>
/// <param name="VaePath">The VAE decoder.</param>
/// <param name="TextEncoderPath">The text encoder.</param>
public sealed record ImageModelFiles(
    string RawDitPath,
    string TurboDitPath,
    string VaePath,
    string TextEncoderPath)
{
    /// <summary>The canonical file names under a recipe folder.</summary>
    /// <param name="folder">A recipe folder.</param>
    /// <returns>Its four files.</returns>
    public static ImageModelFiles In(string folder)
    {
        // Only a non-blank folder is accepted. The file names combined below must stay identical
        // to the names EnsureInstalled looks up in the registry, or every alternate recipe
        // refuses.
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        return new(
            Path.Combine(folder, "dit-raw.safetensors"),
            Path.Combine(folder, "dit-turbo.safetensors"),
            Path.Combine(folder, "vae.safetensors"),
            Path.Combine(folder, "text-encoder.safetensors"));
    }
}

/// <summary>An installed alternate recipe that has been re-verified against its registry pin.</summary>
/// <param name="Recipe">The recipe as the registry pins it.</param>
/// <param name="Files">Its weight files.</param>
public sealed record PinnedImageModel(ModelRecipe Recipe, ImageModelFiles Files);

/// <summary>Resolves the pinned alternate recipes image jobs may render with.</summary>
public static class PinnedImageRecipe
{
    /// <summary>Resolves the recorded pinned key of an image job (<c>null</c> renders with the
    /// shipped recipe), re-verifying an installed alternate recipe's resident weight files
    /// against the registry's pinned file lengths.</summary>
    /// <remarks>
    /// A key that names the shipped recipe is always renderable. An alternate recipe that is not
    /// resolvable refuses; an installed alternate recipe whose resident files are missing or
    /// whose lengths do not match the registry's refuses rather than feeding loose weights to a
    /// decoder.
    /// </remarks>
    /// <param name="recordedKey">The pinned recipe key recorded on the job (<c>null</c> when
    /// unrecorded).</param>
    /// <param name="baseModel">The active base model — pins are keyed by its family.</param>
    /// <param name="modelChoice">The model-choice state the recipe resolves against.</param>
    /// <param name="use">Which diffusion graph the caller is about to build.</param>
    /// <returns>The pinned recipe with its verified files, or <c>null</c> for the shipped
    /// recipe.</returns>
    public static PinnedImageModel? Resolve(
        string? recordedKey, IBaseModelProfile baseModel, IModelChoiceService? modelChoice, BaseModelUse use)
    {
        ArgumentNullException.ThrowIfNull(baseModel);

        var key = ImageRecipeKeys.PinnedKey(recordedKey, baseModel);
        // The comparison is ordinal, so a key that differs from the shipped key only in case is
        // treated as an alternate and must resolve through model choice.
        if (string.Equals(key, ImageRecipeKeys.ShippedKey(baseModel), StringComparison.Ordinal))
        {
            return null;
        }

        // Any one of these refuses: no model-choice service, a key it cannot resolve, or a recipe
        // whose family is not the active base model's key.
        if (modelChoice is null
            || !modelChoice.TryResolvePinned(key, out var recipe)
            || !string.Equals(recipe.Family, baseModel.Key, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(ImageRecipeKeys.RefusalMessage(key, use));
        }

        // A key that differs from the shipped key can still resolve to a recipe flagged shipped,
        // and such a recipe skips the file check.
        if (recipe.Shipped)
        {
            // A shipped recipe renders with what ships.
            return null;
        }

        var pinned = new PinnedImageModel(recipe, ImageModelFiles.In(modelChoice.FolderOf(recipe)));
        EnsureInstalled(pinned, use);
        return pinned;
    }

    private static void EnsureInstalled(PinnedImageModel pinned, BaseModelUse use)
    {
        // Only the DiT for the graph being built is checked. A Turbo job never requires dit-raw
        // and any other use never requires dit-turbo, so a recipe with one sibling missing can
        // still render the graph it has.
        var promised = use == BaseModelUse.Turbo
            ? ("dit-turbo.safetensors", pinned.Files.TurboDitPath)
            : ("dit-raw.safetensors", pinned.Files.RawDitPath);
        var resident = new[]
        {
            promised,
            ("vae.safetensors", pinned.Files.VaePath),
            ("text-encoder.safetensors", pinned.Files.TextEncoderPath)
        };

        foreach (var (name, path) in resident)
        {
            var file = pinned.Recipe.Files.FirstOrDefault(
                f => string.Equals(f.Path, name, StringComparison.Ordinal));
            var info = new FileInfo(path);
            // A file the registry does not list, a missing file, or a length that differs by even
            // one byte refuses the whole recipe. The first failing file throws, so the files after
            // it are not checked.
            if (file is null || !info.Exists || info.Length != file.Length)
            {
                throw new InvalidOperationException(ImageRecipeKeys.RefusalMessage(pinned.Recipe.Key, use));
            }
        }
    }
}
