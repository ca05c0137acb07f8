/*
 * Ties recipes to the families that can run them. A ModelFamily declares its feature and its
 * ordered settings schema, and Validate gathers every mismatch between a recipe and that
 * declaration. Read turns a recipe that passes into a RecipeSettings, whose typed getters return
 * the recipe's own value or else the schema default. ModelFamilies holds the known families by
 * key, so a recipe's Family string can be resolved to one of them.
 */
using System.Globalization;

namespace Calletec.Core.ModelChoice;

/// <summary>
/// A configured view over a recipe's settings, used when a family is run.
///
/// The typed accessors take the schema's own names, so a family cannot ask for a setting it
/// does not declare and cannot reinterpret one it does: every value has to match a declared
/// setting of the expected kind.
/// </summary>
public sealed class RecipeSettings
{
    private readonly IReadOnlyDictionary<string, RecipeSetting> _schema;
    private readonly IReadOnlyDictionary<string, string> _values;

    /// <summary>
    /// Only ModelFamily.Read creates instances, and it first validates every override, so the
    /// parses below only see text that Problem accepted or a schema default.
    /// </summary>
    internal RecipeSettings(IReadOnlyDictionary<string, RecipeSetting> schema, IReadOnlyDictionary<string, string> values)
    {
        _schema = schema;
        _values = values;
    }

    /// <summary>
    /// NumberStyles.Integer also allows surrounding spaces, which is more than Problem accepted, so
    /// any validated value parses.
    /// </summary>
    public int Whole(string name) =>
        int.Parse(Raw(name, RecipeSettingKind.Whole), NumberStyles.Integer, CultureInfo.InvariantCulture);

    public double Number(string name) =>
        double.Parse(Raw(name, RecipeSettingKind.Number), CultureInfo.InvariantCulture);

    public string Choice(string name) => Raw(name, RecipeSettingKind.Choice);

    private string Raw(string name, RecipeSettingKind kind)
    {
        // Asking for an undeclared name, or reading a Choice setting through Whole, throws
        // ArgumentException; this is a caller mistake, not a bad recipe.
        if (!_schema.TryGetValue(name, out var declared) || declared.Kind != kind)
            throw new ArgumentException($"The family declares no {kind} setting named '{name}'.", nameof(name));

        return _values.TryGetValue(name, out var chosen) ? chosen : declared.Default;
    }
}

/// <summary>
/// A family of models that serve the same feature and accept the same pipeline parameters.
///
/// One entry in this type describes that shape once: its user-facing settings and what has to
/// hold of any recipe that uses it.
///
/// The runtime refuses a recipe whose family it does not know. New behaviour is added by writing
/// another family, not by teaching a selection path about a model.
/// </summary>
public abstract class ModelFamily
{
    public abstract string Key { get; }

    /// <summary>The feature whose recipes this family serves.</summary>
    public abstract string Feature { get; }

    /// <summary>The settings a human or a guesser may set, in a fixed order.</summary>
    public abstract IReadOnlyList<RecipeSetting> Schema { get; }

    /// <summary>
    /// Built from Schema on first use and reused afterwards. Two settings with the same name make
    /// ToDictionary throw at that first use.
    /// </summary>
    private IReadOnlyDictionary<string, RecipeSetting>? _byName;

    private IReadOnlyDictionary<string, RecipeSetting> ByName =>
        _byName ??= Schema.ToDictionary(s => s.Name, StringComparer.Ordinal);

    /// <summary>Why the recipe cannot be run by this family, or an empty list when it can.</summary>
    public IReadOnlyList<string> Validate(ModelRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        var problems = new List<string>();

        // Every check adds to the list instead of returning early, so one call reports all of a
        // recipe's problems together.
        if (!string.Equals(recipe.Family, Key, StringComparison.Ordinal))
            problems.Add($"recipe '{recipe.Key}' names family '{recipe.Family}', not '{Key}'");
        if (!string.Equals(recipe.Feature, Feature, StringComparison.Ordinal))
            problems.Add($"recipe '{recipe.Key}' is for feature '{recipe.Feature}', but family '{Key}' serves '{Feature}'");

        // Only the recipe's overrides are checked here; settings it leaves out take their schema
        // defaults unchecked.
        foreach (var (name, value) in recipe.Settings)
        {
            // An unknown name is reported and skipped, because there is no setting to check its
            // value against.
            if (!ByName.TryGetValue(name, out var setting))
            {
                problems.Add($"family '{Key}' has no setting '{name}'");
                continue;
            }
            if (setting.Problem(value) is { } reason)
                problems.Add(reason);
        }

        // The family's own hook runs even when earlier checks failed, so its findings are listed
        // alongside them.
        problems.AddRange(RecipeProblems(recipe));

        return problems;
    }

    /// <summary>Anything a settings value alone cannot check, such as which parameter pairs are usable together.</summary>
    protected virtual IEnumerable<string> RecipeProblems(ModelRecipe recipe) => [];

    /// <summary>
    /// The settings of a recipe this family can run, with every declared setting present.
    ///
    /// A setting the recipe does not set takes the value its schema declares, so the pipeline
    /// never has to know how a family words an absence.
    /// </summary>
    public RecipeSettings Read(ModelRecipe recipe)
    {
        var problems = Validate(recipe);
        // Problems are joined with "; ", for example "Recipe 'x' cannot run in family 'y': family
        // 'y' has no setting 'z'; setting 'n' must be a number, not 'abc'."
        if (problems.Count > 0)
            throw new ArgumentException(
                $"Recipe '{recipe.Key}' cannot run in family '{Key}': {string.Join("; ", problems)}.",
                nameof(recipe));

        // The recipe's own override dictionary is passed as it is; RecipeSettings.Raw supplies
        // defaults at read time.
        return new RecipeSettings(ByName, recipe.Settings);
    }
}

/// <summary>
/// The families a runtime knows, indexed by key and refusing two with the same one.
///
/// A duplicate key would make every recipe that names it ambiguous, so the catalogue is built once,
/// from a fixed list, when the application composes.
/// </summary>
public sealed class ModelFamilies
{
    private readonly Dictionary<string, ModelFamily> _byKey;

    public ModelFamilies(IEnumerable<ModelFamily> families)
    {
        ArgumentNullException.ThrowIfNull(families);

        _byKey = new Dictionary<string, ModelFamily>(StringComparer.Ordinal);
        // Keys compare ordinally, so "sharpen" and "Sharpen" are different families. The first
        // repeated key aborts construction.
        foreach (var family in families)
            if (!_byKey.TryAdd(family.Key, family))
                throw new ArgumentException("Two model families share the key '" + family.Key + "'.", nameof(families));
    }

    public IReadOnlyCollection<ModelFamily> All => _byKey.Values;

    /// <summary>
    /// Lookup is ordinal and case-sensitive; a null key makes the dictionary throw
    /// ArgumentNullException.
    /// </summary>
    public bool TryGet(string key, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ModelFamily? family) =>
        _byKey.TryGetValue(key, out family);
}
