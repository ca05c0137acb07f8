/*
 * Describes the Krea2 image family in two parts: the four model files a recipe must list, and the
 * schema of training settings a recipe may carry. The schema has one block of four size settings
 * for each sized preset, with defaults from that preset's TrainingConfig table, plus a learning
 * rate and flow shift shared by all presets. ApplyTo lays a recipe over a project's baseline
 * settings, and it picks the size block through PrefixOf and SizeSetting from the baseline's own
 * preset. RecipeProblems reports each missing required file, and it checks only recipes that were
 * not shipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calletec.Core.Common;
using Calletec.Core.Project;
using Calletec.Core.Training;

namespace Calletec.Core.ModelChoice;

/// <summary>
/// The Krea2 image family: the model files a recipe for it must carry and the
/// training dials a recipe may set. Each sized preset has its own size block
/// (network dimension, network alpha, epochs and repeats), while the learning
/// rate and the flow shift are one value shared by every preset.
/// </summary>
public sealed class Krea2ModelFamily : ModelFamily
{
    /// <summary>The family's key.</summary>
    public override string Key { get; } = "krea2";
    /// <summary>The feature this family serves.</summary>
    public override string Feature { get; } = "image";

    /// <summary>The four model files this family needs, each named exactly as
    /// a recipe lists it.</summary>
    public static IReadOnlyList<string> RequiredFiles { get; } = ["dit-raw.safetensors", "dit-turbo.safetensors", "vae.safetensors",
        "text-encoder.safetensors"];

    /// <summary>The presets that carry a size block, with that block's prefix
    /// inside recipe settings.</summary>
    public static IReadOnlyList<(TrainingPreset Preset, string Prefix)> SizedPresets { get; } = [(TrainingPreset.Fast, "fast"),
        (TrainingPreset.Balanced, "balanced"), (TrainingPreset.HighFidelity, "high_fidelity")];

    /// <summary>The key recipes name this family by.</summary>
    public const string FamilyKey = "krea2";
    /// <summary>The raw transformer file.</summary>
    public const string RawDitFile = "dit-raw.safetensors";
    /// <summary>The turbo transformer file.</summary>
    public const string TurboDitFile = "dit-turbo.safetensors";
    /// <summary>The VAE file.</summary>
    public const string VaeFile = "vae.safetensors";
    /// <summary>The text encoder file.</summary>
    public const string TextEncoderFile = "text-encoder.safetensors";

    /// <summary>The trainer's own names for the dials a recipe may set.</summary>
    public const string LearningRate = "learning_rate";
    /// <summary>See <see cref="LearningRate" />.</summary>
    public const string DiscreteFlowShift = "discrete_flow_shift";
    /// <summary>See <see cref="LearningRate" />.</summary>
    public const string NetworkDim = "network_dim";
    /// <summary>See <see cref="LearningRate" />.</summary>
    public const string NetworkAlpha = "network_alpha";
    /// <summary>See <see cref="LearningRate" />.</summary>
    public const string MaxTrainEpochs = "max_train_epochs";
    /// <summary>See <see cref="LearningRate" />.</summary>
    public const string NumRepeats = "num_repeats";

    /// <summary>Names the setting that belongs inside the preset's size block.
    /// A preset without a size block is refused.</summary>
    public static string SizeSetting(TrainingPreset preset, string name)
    {
        // PrefixOf scans SizedPresets for the preset, so Fast yields "fast" and any preset missing
        // from that list yields null.
        string? prefix = PrefixOf(preset);

        // The schema has no unprefixed size entries, so a preset without a block is refused here
        // rather than given a name no recipe setting could match.
        if (prefix == null)
        {
            throw new ArgumentOutOfRangeException(nameof(preset), preset, "This preset keeps its own size and has no size block.");
        }

        // Example: (HighFidelity, "num_repeats") gives "high_fidelity.num_repeats".
        return prefix + "." + name;
    }

    /// <summary>The settings a recipe of this family may carry.</summary>
    public override System.Collections.Generic.IReadOnlyList<RecipeSetting> Schema { get; } = CreateSchema();

    /// <summary>
    /// Read only by CreateSchema, for the defaults of the two shared dials; being static, it is set
    /// before any instance initializer runs CreateSchema.
    /// </summary>
    private static readonly TrainingSettings Defaults = new();

    /// <summary>The schema entries of one preset's size block, defaulting to
    /// that preset's training table.</summary>
    private static IEnumerable<RecipeSetting> SizeSettings(TrainingPreset preset, string prefix)
    {
        // Each block defaults to its own preset's table, so the same dial can default differently
        // per block; dimension and alpha are bounded 4 to 128, epochs and repeats 1 to 20.
        TrainingConfig table = TrainingConfig.ForPreset(preset);
        yield return RecipeSetting.Whole(prefix + "." + NetworkDim, table.NetworkDim, TrainingSettings.NetworkDimMin, TrainingSettings.NetworkDimMax);
        yield return RecipeSetting.Whole(prefix + "." + NetworkAlpha, table.NetworkAlpha, TrainingSettings.NetworkDimMin, TrainingSettings.NetworkDimMax);
        yield return RecipeSetting.Whole(prefix + "." + MaxTrainEpochs, table.MaxTrainEpochs, TrainingSettings.EpochsMin, TrainingSettings.EpochsMax);
        yield return RecipeSetting.Whole(prefix + "." + NumRepeats, table.NumRepeats, TrainingSettings.NumRepeatsMin, TrainingSettings.NumRepeatsMax);
    }

    /// <summary>Applies one recipe over a project's remembered settings. Only
    /// the dials the recipe names replace the baseline's; the size dials are
    /// read from the block of the baseline's own preset, and a preset without a
    /// size block keeps its size.</summary>
    public TrainingSettings ApplyTo(TrainingSettings baseline, ModelRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        // settings gives typed values, while named is the raw map, used only to test whether the
        // recipe lists a key at all, so unlisted dials keep the baseline's value.
        RecipeSettings settings = Read(recipe);
        System.Collections.Generic.IReadOnlyDictionary<string, string> named = recipe.Settings;
        // The shared dials are applied before the size-block check, so they reach every preset,
        // including one without a size block.
        TrainingSettings next = baseline with { LearningRate = named.ContainsKey(LearningRate) ? settings.Number(LearningRate) : baseline.LearningRate, DiscreteFlowShift = named.ContainsKey(DiscreteFlowShift)
            ? settings.Number(DiscreteFlowShift) : baseline.DiscreteFlowShift };

        // A preset outside SizedPresets returns here with its size dials unchanged from the
        // baseline.
        if (PrefixOf(baseline.Preset) == null)
        {
            return next;
        }

        // Example: with a Balanced baseline and a recipe listing balanced.network_dim=64 and
        // fast.network_dim=16, NetworkDim becomes 64, the fast value is ignored, and alpha, epochs
        // and repeats stay as in the baseline.
        return next with { NetworkDim = Size(NetworkDim, baseline.NetworkDim), NetworkAlpha = Size(NetworkAlpha, baseline.NetworkAlpha),
            MaxTrainEpochs = Size(MaxTrainEpochs, baseline.MaxTrainEpochs), NumRepeats = Size(NumRepeats, baseline.NumRepeats) };

        // SizeSetting cannot throw here, because the early return above already ruled out presets
        // without a prefix.
        int Size(string name, int current) => named.ContainsKey(SizeSetting(baseline.Preset, name)) ? settings.Whole(SizeSetting(baseline.Preset, name)) : current;
    }

    /// <summary>Names every model file this family needs that a recipe not
    /// shipped with the program fails to carry.</summary>
    protected override IEnumerable<string> RecipeProblems(ModelRecipe recipe)
    {
        // Shipped recipes skip the check; the shipped image recipe lists no files at all and would
        // otherwise fail every entry.
        if (!recipe.Shipped)
        {
            foreach (string required in RequiredFiles)
            {
                // Paths must match exactly and case-sensitively, so "VAE.safetensors" or a file in
                // a subfolder does not count; each missing file gets its own message.
                if (!recipe.Files.Any(f => string.Equals(f.Path, required, StringComparison.Ordinal)))
                {
                    yield return $"recipe '{recipe.Key}' carries no '{required}', "
                        + $"which family '{FamilyKey}' needs";
                }
            }
        }
    }

    /// <summary>Maps a preset onto its size block's prefix, or null when it has none.</summary>
    private static string? PrefixOf(TrainingPreset preset) => SizedPresets.Where(p => p.Preset == preset).Select(p => p.Prefix).FirstOrDefault();

    /// <summary>
    /// Builds 14 entries in a fixed order: the twelve size entries for fast, balanced and
    /// high_fidelity, then learning rate (0.00005 to 0.0002) and flow shift (1.6 to 3.2).
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<RecipeSetting> CreateSchema()
    {
        List<RecipeSetting> settings = [];

        foreach ((TrainingPreset preset, string prefix) in SizedPresets)
        {
            settings.AddRange(SizeSettings(preset, prefix));
        }

        settings.Add(RecipeSetting.Number(LearningRate, Defaults.LearningRate, 0.00005, 0.0002));
        settings.Add(RecipeSetting.Number(DiscreteFlowShift, Defaults.DiscreteFlowShift, 1.6, 3.2));

        return settings;
    }
}
