/*
 * Describes one downloadable model as a record of its files and runtime settings, and picks from
 * those files the one an ONNX runtime should load. RecipeFile and ModelRecipe are immutable
 * records that check nothing themselves, so the rules on ids, paths, hashes and sources hold only
 * for instances built by ModelCatalogueJson's readers. FindOnnx is the only logic here: it prefers
 * an explicit onnx.model setting and otherwise chooses by file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Calletec.Core.UpdatePipeline;
namespace Calletec.Core.ModelChoice;
/// <summary>One file a model needs: where its names are, how big it is unpacked, the HTTPS
/// addresses it can be fetched from, and the SHA-256 those bytes must match before they are used.</summary>
public sealed record RecipeFile(string Path, long Length, string Sha256, string Licence, IReadOnlyList<Uri> Sources);
/// <summary>
/// One switchable model: what it is for, about how much graphics memory it wants, and the exact bytes
/// it is made of, each one pinned by SHA-256.
///
/// <para><b>Trusted shape, untrusted content.</b> A recipe is trusted because it arrived inside a
/// catalogue whose signature and whole-catalogue SHA-256 were checked first, exactly like an update
/// bulletin. Everything in that catalogue is otherwise the owner's addresses and the GitHub releases
/// they point at, never a downloader's, so that stays true here. What is NOT presumed is the bytes
/// themselves: nothing becomes a model until this recipe's SHA-256 has matched the file on disk.</para>
///
/// <para>The list is append-only. A model is removed by adding a successor and moving the recommended
/// model onto it, or never by an app that already shipped: doing it any other way would delete a file
/// on an old cache folder that is still the folder a working install prefers.</para>
/// </summary>
public sealed record ModelRecipe
{
    /// <summary>Lowercase id, also the subfolder the recipe's files live in: <c>hm43.large</c>.</summary>
    public required string Key { get; init; }

    /// <summary>What this recipe is <i>for</i>: <c>hyperdrive</c> (ONNX) or <c>llm</c>. Saying so
    /// explicitly, instead of guessing from whether the key contains the word HM43, is what lets a
    /// newer catalogue introduce a third feature without changing this code.</summary>
    public required string Feature { get; init; }

    /// <summary>One catalogue recommends one model per device class and operating system, never per
    /// user, and after Update all families are switchable from Settings (co-existing models). This
    /// names the class a recipe belongs to, so a newer catalogue can introduce another family (a
    /// larger or smaller one) without changing this code.</summary>
    public required string Family { get; init; }

    /// <summary>Shown next to the radio button. Plain text and never interpreted.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Approximate graphics memory, in mebibytes, the model wants while a Scene is open. The
    /// owner knows these numbers at packaging time; they are a shelf label for "fits your card", not a
    /// measurement, and Hyperdrive offers but never forces processor mode on the strength of them.</summary>
    public required int GpuNeedMb { get; init; }

    /// <summary>Oldest Calletec that may activate this recipe's files. An older app must leave them be:
    /// it does not know what they are, and their SHA-256 is not what its own code expects.</summary>
    public required Version MinAppVersion { get; init; }

    /// <summary>
    /// Kept in catalogue order. From the reader it holds up to 64 files whose paths are unique
    /// ignoring case and never both file and folder. It may be empty, in which case FindOnnx
    /// returns null.
    /// </summary>
    public required IReadOnlyList<RecipeFile> Files { get; init; }

    /// <summary>What the recipe's model looks like inside the runtime's configuration once it is
    /// active, keyed by <c>"section.key"</c> (the same notation the runtime's own settings use):
    /// <c>onnx.model = cache/models/hm43.large/HyperMotion.onnx</c>. Written ONLY after every byte
    /// above checks out, and never invented for a file that is not there, so the only thing a
    /// switched recipe can do that the previous one could not is load these exact bytes. Paths are
    /// relative to the writable models folder, never absolute, so a cache that moves does not strand
    /// them; the conditional block writing them lives in
    /// <see cref="UpdatePipeline.ModelRecipeActivator"/>.</summary>
    public required IReadOnlyDictionary<string, string> Settings { get; init; }

    /// <summary>The file a runtime can be pointed at, however the recipe names it: by the <c>onnx.model</c>
    /// setting when it has one, otherwise a <c>.onnx</c> sitting directly on the models folder, otherwise
    /// an <c>.onnx</c> anywhere else. Null for a recipe whose features are not on ONNX at all.</summary>
    public RecipeFile? FindOnnx()
    {
        // Looked up with the dictionary's own comparer, which is ordinal for parsed recipes, so
        // the name must be exactly 'onnx.model'.
        if (Settings.TryGetValue("onnx.model", out string? named))
        {
            // Backslashes become '/' and case is ignored, matching the reader's duplicate rule, so
            // 'Sub\Model.onnx' finds 'sub/model.onnx'.
            RecipeFile? target = Files.FirstOrDefault(f => string.Equals(f.Path, named.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
            // A setting that names no listed file is ignored, and the search falls through to the
            // extension rules instead of failing.
            if (target is not null)
            {
                return target;
            }
        }
        // A top-level file wins whatever its position: with 'extra/b.onnx' listed before 'a.onnx',
        // this returns 'a.onnx'. Only when no top-level .onnx exists is the first nested one
        // taken, and the result is null when neither exists.
        return Files.FirstOrDefault(f => f.Path.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase) && !f.Path.Contains('/'))
            ?? Files.FirstOrDefault(f => f.Path.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For example, a recipe keyed hm43.large for hyperdrive that needs 6144 MB and has three files
    /// prints 'hm43.large (hyperdrive, 6144 MB graphics memory, 3 files)'.
    /// </summary>
    public override string ToString()
        => $"{Key} ({Feature}, {GpuNeedMb} MB graphics memory, {Files.Count} files)";
}
