/*
 * Converts a catalogue of downloadable model recipes between UTF-8 JSON and ModelCatalogue
 * records, and holds the public keys a catalogue is checked against. ParseCatalogue, ParseRecipe
 * and ReadRecipe each run their reader inside Readable, so malformed input reaches the caller as a
 * ModelCatalogueFormatException. Parsing stops at the first bad field rather than repairing it.
 * ParseCatalogueCore reads the header, then every recipe through ReadRecipeCore and ReadFile, then
 * the recommended map, which may only name recipes already read. WriteCatalogue and WriteRecipe
 * emit the same property names and shapes the readers accept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Calletec.Core.Licensing.Ed25519;
namespace Calletec.Core.ModelChoice;
/// <summary>
/// Recipes keep catalogue order, and Recommended maps a feature to a recipe key. When
/// ParseCatalogueCore builds the record, keys are unique and every recommended key names a recipe
/// for that same feature, but the record itself checks neither.
/// </summary>
public sealed record ModelCatalogue(int Schema,
                                    long Sequence,
                                    DateTimeOffset Issued,
                                    IReadOnlyList<ModelRecipe> Recipes,
                                    IReadOnlyDictionary<string, string> Recommended)
{
    /// <summary>
    /// A linear ordinal scan, so lookup is case-sensitive: 'HM43.large' does not find 'hm43.large'.
    /// It returns the first match, which is the only one in a parsed catalogue.
    /// </summary>
    public ModelRecipe? Find(string key)
        => Recipes.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// Returns null both when the feature has no recommendation and when the named key has no
    /// recipe; the second case cannot happen for a parsed catalogue.
    /// </summary>
    public ModelRecipe? RecommendedFor(string feature)
        => Recommended.TryGetValue(feature, out string? key) ? Find(key) : null;
}
/// <summary>
/// Derives from FormatException, so code that catches FormatException also sees every rejection
/// raised by ModelCatalogueJson.
/// </summary>
public sealed class ModelCatalogueFormatException(string message) : FormatException(message);
public static partial class ModelCatalogueJson
{
    /// <summary>
    /// ParseCatalogueCore refuses any other schema value, older or newer, instead of reading it
    /// partially.
    /// </summary>
    public const int SchemaVersion = 1;
    /// <summary>
    /// Compared with the array length before any recipe is read, so an oversized list fails before
    /// any work is done on its entries.
    /// </summary>
    public const int MaxRecipes = 256;
    /// <summary>
    /// Checked per recipe in the same way, so one catalogue holds at most 256 × 64 = 16,384 files.
    /// </summary>
    public const int MaxFilesPerRecipe = 64;
    /// <summary>
    /// Counts the UTF-16 characters of the whole relative path, separators included; SegmentPattern
    /// also caps each segment at 100.
    /// </summary>
    private const int MaxPathLength = 200;
    /// <summary>
    /// Tried in order: whole seconds, or up to seven fractional digits, with K taking an offset
    /// such as Z or +02:00. WriteCatalogue's "O" output has seven fractional digits and a +00:00
    /// offset, which fits the second format.
    /// </summary>
    private static readonly string[] IssuedFormats = ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"];
    /// <summary>
    /// The whole input is parsed and checked before anything is returned, so a caller never
    /// receives a partly read catalogue.
    /// </summary>
    public static ModelCatalogue ParseCatalogue(ReadOnlyMemory<byte> utf8)
        => Readable(() => ParseCatalogueCore(utf8));
    /// <summary>
    /// The document is disposed when the lambda returns. This works because ReadRecipeCore first
    /// copies every value out into strings, numbers, Versions and Uris.
    /// </summary>
    public static ModelRecipe ParseRecipe(ReadOnlyMemory<byte> utf8)
        => Readable(() =>
        {
            using JsonDocument document = Open(utf8);
            return ReadRecipeCore(document.RootElement);
        });
    /// <summary>
    /// Reads an element from a document the caller owns, so that document must not be disposed
    /// until this call returns.
    /// </summary>
    public static ModelRecipe ReadRecipe(JsonElement element)
        => Readable(() => ReadRecipeCore(element));
    /// <summary>
    /// Only InvalidOperationException is translated here. Open already converts JSON syntax errors,
    /// and the helpers throw the format exception themselves.
    /// </summary>
    private static T Readable<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch (InvalidOperationException ex)
        {
            throw new ModelCatalogueFormatException("the document holds text that is not valid UTF-16: " + ex.Message);
        }
    }
    private static ModelCatalogue ParseCatalogueCore(ReadOnlyMemory<byte> utf8)
    {
        using JsonDocument document = Open(utf8);
        // The root must be an object, so a top-level array or bare value stops here.
        JsonElement root = Object(document.RootElement, "catalogue");
        int schema = Int(root, "schema");
        if (schema != SchemaVersion)
        {
            throw new ModelCatalogueFormatException($"catalogue schema {schema} is not {SchemaVersion}, the one this build reads");
        }
        // Zero and negative values are refused. The upper end is Int64.MaxValue, because Long
        // rejects any larger number.
        long sequence = Long(root, "sequence");
        if (sequence < 1)
        {
            throw new ModelCatalogueFormatException("catalogue sequence must be at least 1");
        }
        // AssumeUniversal only applies when no offset is parsed; an offset that is present is kept
        // as it is.
        string issuedText = Text(root, "issued");
        if (!DateTimeOffset.TryParseExact(
            issuedText,
            IssuedFormats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out DateTimeOffset issued))
        {
            throw new ModelCatalogueFormatException($"catalogue issued '{issuedText}' is not an ISO 8601 time such as 2026-11-22T00:00:00Z");
        }
        // A missing or non-array 'recipes' property fails inside Array. An empty array is accepted
        // and yields a catalogue with no recipes.
        JsonElement recipeArray = Array(root, "recipes");
        if (recipeArray.GetArrayLength() > MaxRecipes)
        {
            throw new ModelCatalogueFormatException($"catalogue describes more than {MaxRecipes} recipes");
        }
        List<ModelRecipe> recipes = [];
        // The set is ordinal, but IdPattern already restricts keys to lowercase, so case never
        // distinguishes two keys.
        HashSet<string> keys = new(StringComparer.Ordinal);
        foreach (JsonElement element in recipeArray.EnumerateArray())
        {
            ModelRecipe recipe = ReadRecipeCore(element);
            if (!keys.Add(recipe.Key))
            {
                throw new ModelCatalogueFormatException($"recipe key '{recipe.Key}' appears twice");
            }
            recipes.Add(recipe);
        }
        Dictionary<string, string> recommended = new(StringComparer.Ordinal);
        // 'recommended' is required and must be an object, though it may be empty. It is read
        // after all recipes so that each entry can be checked against them.
        foreach (JsonProperty entry in Object(Property(root, "recommended"), "recommended").EnumerateObject())
        {
            // A feature name must pass the same id rule as recipe keys, for example 'llm' or
            // 'hyperdrive'.
            string feature = Id(entry.Name, "recommended feature");
            if (entry.Value.ValueKind != JsonValueKind.String)
            {
                throw new ModelCatalogueFormatException($"recommended '{feature}' must be a recipe key");
            }
            string key = entry.Value.GetString()!;
            // Searches the list just built rather than calling ModelCatalogue.Find, because the
            // record does not exist yet.
            ModelRecipe target = recipes.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.Ordinal))
                ?? throw new ModelCatalogueFormatException($"recommended '{feature}' names recipe '{key}', which the catalogue does not describe");
            // For example, 'llm' pointing at a recipe whose Feature is 'hyperdrive' is refused, so
            // RecommendedFor never gives one feature a model meant for another.
            if (!string.Equals(target.Feature, feature, StringComparison.Ordinal))
            {
                throw new ModelCatalogueFormatException($"recommended '{feature}' names recipe '{key}', which is for '{target.Feature}'");
            }
            // Uses indexer assignment, so a feature repeated in the JSON keeps its last entry
            // instead of throwing.
            recommended[feature] = key;
        }
        return new ModelCatalogue(schema, sequence, issued, recipes, recommended);
    }
    /// <summary>
    /// Writes schema, sequence, issued, recipes and recommended in that order. Values are written
    /// as held, so ParseCatalogueCore reads the output back only if the record already meets its
    /// rules.
    /// </summary>
    public static byte[] WriteCatalogue(ModelCatalogue catalogue)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        // ArrayBufferWriter grows as needed. The writer is disposed, which flushes it, before
        // WrittenSpan is copied out.
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("schema", catalogue.Schema);
            writer.WriteNumber("sequence", catalogue.Sequence);
            // Converted to UTC so the text always carries a +00:00 offset, whatever offset the
            // value held.
            writer.WriteString("issued", catalogue.Issued.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            writer.WriteStartArray("recipes");
            foreach (ModelRecipe recipe in catalogue.Recipes)
            {
                WriteRecipe(writer, recipe);
            }
            writer.WriteEndArray();
            writer.WriteStartObject("recommended");
            // Written in the dictionary's enumeration order, unlike settings, which WriteRecipe
            // sorts.
            foreach ((string feature, string key) in catalogue.Recommended)
            {
                writer.WriteString(feature, key);
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }
    /// <summary>
    /// Public so a caller can embed one recipe in a larger document. It writes exactly one object
    /// and leaves the writer open and unflushed.
    /// </summary>
    public static void WriteRecipe(Utf8JsonWriter writer, ModelRecipe recipe)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(recipe);
        writer.WriteStartObject();
        writer.WriteString("key", recipe.Key);
        writer.WriteString("feature", recipe.Feature);
        writer.WriteString("family", recipe.Family);
        writer.WriteString("displayName", recipe.DisplayName);
        writer.WriteNumber("gpuNeedMb", recipe.GpuNeedMb);
        // Writes major.minor.build. ToString(3) throws when Build is undefined, but a version read
        // by ReadRecipeCore always has a Build.
        writer.WriteString("minAppVersion", recipe.MinAppVersion.ToString(3));
        writer.WriteStartArray("files");
        foreach (RecipeFile file in recipe.Files)
        {
            writer.WriteStartObject();
            writer.WriteString("path", file.Path);
            writer.WriteNumber("length", file.Length);
            writer.WriteString("sha256", file.Sha256);
            writer.WriteString("licence", file.Licence);
            writer.WriteStartArray("sources");
            foreach (Uri source in file.Sources)
            {
                // AbsoluteUri is the normalised form, so the text may differ from what was read
                // while still naming the same address.
                writer.WriteStringValue(source.AbsoluteUri);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteStartObject("settings");
        // Sorted ordinally so that the same settings always produce the same bytes. A setting read
        // from a JSON number was kept as raw text, so it is written back as a JSON string, which
        // ReadRecipeCore also accepts.
        foreach ((string key, string value) in recipe.Settings.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            writer.WriteString(key, value);
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
    }
    /// <summary>One relative path made of safe segments: no empty segment, no dot segment, no absolute
    /// path, no '\', no drive letter, no reserved Windows name, no whitespace at either end, short
    /// enough for every filesystem. This split is the only thing keeping a catalogue from writing
    /// outside the models folder.</summary>
    public static bool IsSafePath(string? path)
    {
        // Null, empty, and anything over 200 characters fail before the path is split.
        if (string.IsNullOrEmpty(path) || path.Length > MaxPathLength)
        {
            return false;
        }
        // Splitting on '/' turns a leading, trailing or doubled slash into an empty segment, which
        // SegmentPattern rejects. For example, 'weights/model.onnx' passes, while '../x', 'C:/x',
        // 'a\b' and 'nul.txt' all fail, the last through ReservedWindowsName.
        return path.Split('/').All(segment => SegmentPattern().IsMatch(segment) && !ReservedWindowsName().IsMatch(segment));
    }
    /// <summary>A plain id: lowercase letters, digits, '.', '_', '-'. Keys and features match it.</summary>
    public static bool IsId(string? value) => value is not null && IdPattern().IsMatch(value);
    /// <summary>
    /// The key is read first so that every later error message can name the recipe it belongs to.
    /// </summary>
    private static ModelRecipe ReadRecipeCore(JsonElement element)
    {
        element = Object(element, "recipe");
        string key = Id(Text(element, "key"), "recipe key");
        string where = $"recipe '{key}'";
        string feature = Id(Text(element, "feature"), where + " feature");
        string family = Id(Text(element, "family"), where + " family");
        string displayName = Text(element, "displayName");
        // The limit of 120 counts UTF-16 characters, and a name made only of whitespace is
        // refused.
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Length > 120)
        {
            throw new ModelCatalogueFormatException($"{where} needs a display name of 1 to 120 characters");
        }
        // Zero is allowed, for a model that needs no graphics memory.
        int gpuNeedMb = Int(element, "gpuNeedMb");
        if (gpuNeedMb < 0)
        {
            throw new ModelCatalogueFormatException($"{where} has a negative GPU need");
        }
        // Version.TryParse needs at least major.minor, so '1.2' parses with Build -1 and is
        // refused here, while '1.2.3' passes.
        if (!Version.TryParse(Text(element, "minAppVersion"), out Version? minAppVersion) || minAppVersion.Build < 0)
        {
            throw new ModelCatalogueFormatException($"{where} needs a minAppVersion of the form 1.2.3");
        }
        // The 'files' array is required, but it may be empty.
        JsonElement fileArray = Array(element, "files");
        if (fileArray.GetArrayLength() > MaxFilesPerRecipe)
        {
            throw new ModelCatalogueFormatException($"{where} names more than {MaxFilesPerRecipe} files");
        }
        List<RecipeFile> files = [];
        // Compared ignoring case, so 'Model.onnx' and 'model.onnx' count as the same path.
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement fileElement in fileArray.EnumerateArray())
        {
            RecipeFile file = ReadFile(Object(fileElement, $"{where} file"), where);
            if (!paths.Add(file.Path))
            {
                throw new ModelCatalogueFormatException($"{where} names '{file.Path}' twice");
            }
            files.Add(file);
        }
        // Each path is tested against every other, which is at most 64 × 64 checks. For example,
        // 'a' together with 'a/b.bin' is refused.
        foreach (string path in paths)
        {
            // A file and a folder cannot share a name: Windows would read one where the other is.
            if (paths.Any(other => other.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)))
            {
                throw new ModelCatalogueFormatException($"{where} names '{path}' as a file and as a folder");
            }
        }
        Dictionary<string, string> settings = new(StringComparer.Ordinal);
        // 'settings' is optional; when it is absent the recipe gets an empty dictionary.
        if (element.TryGetProperty("settings", out JsonElement settingArray))
        {
            foreach (JsonProperty entry in Object(settingArray, $"{where} settings").EnumerateObject())
            {
                // Setting names must be plain ids, so 'onnx.model' is allowed. A number keeps its
                // raw JSON text, so 1e3 stays '1e3' rather than becoming '1000'. A repeated name
                // keeps its last value.
                settings[Id(entry.Name, $"{where} setting")] = entry.Value.ValueKind switch
                {
                    JsonValueKind.String => entry.Value.GetString()!,
                    JsonValueKind.Number => entry.Value.GetRawText(),
                    _ => throw new ModelCatalogueFormatException($"{where} setting '{entry.Name}' must be a string or a number"),
                };
            }
        }
        return new ModelRecipe
        {
            Key = key,
            Feature = feature,
            Family = family,
            DisplayName = displayName,
            GpuNeedMb = gpuNeedMb,
            MinAppVersion = minAppVersion,
            Files = files,
            Settings = settings,
        };
    }
    private static RecipeFile ReadFile(JsonElement element, string where)
    {
        // The path is checked before anything else so that every later message can quote it.
        string path = Text(element, "path");
        if (!IsSafePath(path))
        {
            throw new ModelCatalogueFormatException($"{where} names an unsafe path '{path}'");
        }
        long length = Long(element, "length");
        if (length <= 0)
        {
            throw new ModelCatalogueFormatException($"{where} file '{path}' needs a length above zero");
        }
        // Read directly rather than through Text, so a missing or non-string hash gets the same
        // message as a malformed one.
        string? sha = element.TryGetProperty("sha256", out JsonElement shaElement) && shaElement.ValueKind == JsonValueKind.String
            ? shaElement.GetString()
            : null;
        // Must be exactly 64 lowercase hex digits; uppercase hex is refused rather than folded to
        // lowercase.
        if (sha is null || !Sha256Pattern().IsMatch(sha))
        {
            throw new ModelCatalogueFormatException($"{where} file '{path}' needs a lowercase hex SHA-256");
        }
        string licence = Text(element, "licence");
        if (string.IsNullOrWhiteSpace(licence))
        {
            throw new ModelCatalogueFormatException($"{where} file '{path}' needs a licence");
        }
        List<Uri> sources = [];
        // Every entry must pass, and one bad address rejects the whole file instead of being
        // skipped.
        foreach (JsonElement source in Array(element, "sources").EnumerateArray())
        {
            if (source.ValueKind != JsonValueKind.String
                || !Uri.TryCreate(source.GetString(), UriKind.Absolute, out Uri? uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(uri.UserInfo))
            {
                throw new ModelCatalogueFormatException($"{where} file '{path}' has a source that is not a plain HTTPS address");
            }
            sources.Add(uri);
        }
        if (sources.Count == 0)
        {
            throw new ModelCatalogueFormatException($"{where} file '{path}' names no source");
        }
        return new RecipeFile(path, length, sha, licence, sources);
    }
    private static JsonDocument Open(ReadOnlyMemory<byte> utf8)
    {
        try
        {
            // A depth limit of 16 is well above what the catalogue's shape needs. Deeper input
            // raises a JsonException, which becomes a format exception below.
            return JsonDocument.Parse(utf8, new JsonDocumentOptions { MaxDepth = 16 });
        }
        catch (JsonException ex)
        {
            throw new ModelCatalogueFormatException("not a JSON document: " + ex.Message);
        }
    }
    private static string Id(string? value, string what)
        => IsId(value) ? value! : throw new ModelCatalogueFormatException($"{what} '{value}' is not a plain id (lowercase letters, digits, '.', '_' and '-')");
    /// <summary>
    /// A property whose value is null still counts as present, so it passes here and then fails the
    /// caller's kind check.
    /// </summary>
    private static JsonElement Property(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) ? value : throw new ModelCatalogueFormatException($"'{name}' is missing");
    private static JsonElement Object(JsonElement element, string what)
        => element.ValueKind == JsonValueKind.Object ? element : throw new ModelCatalogueFormatException($"{what} must be an object");
    private static JsonElement Array(JsonElement element, string name)
    {
        JsonElement value = Property(element, name);
        return value.ValueKind == JsonValueKind.Array ? value : throw new ModelCatalogueFormatException($"'{name}' must be an array");
    }
    /// <summary>
    /// Error messages name only the property, not where it sits; callers add the recipe context in
    /// their own checks.
    /// </summary>
    private static string Text(JsonElement element, string name)
    {
        JsonElement value = Property(element, name);
        return value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : throw new ModelCatalogueFormatException($"'{name}' must be a string");
    }
    /// <summary>
    /// Also fails for numbers outside the Int32 range, such as 3000000000.
    /// </summary>
    private static int Int(JsonElement element, string name)
    {
        JsonElement value = Property(element, name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int result)
            ? result
            : throw new ModelCatalogueFormatException($"'{name}' must be a whole number");
    }
    private static long Long(JsonElement element, string name)
    {
        JsonElement value = Property(element, name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long result)
            ? result
            : throw new ModelCatalogueFormatException($"'{name}' must be a whole number");
    }
    /// <summary>
    /// Matches 1 to 64 characters: one lowercase letter or digit, then up to 63 lowercase letters,
    /// digits, '.', '_' or '-'. \z anchors at the true end, so a trailing newline cannot slip
    /// through as it could with $.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{0,63}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex IdPattern();
    /// <summary>
    /// Matches 1 to 100 characters: the first is a letter, digit or '_', the last is not '.', and
    /// spaces are not allowed anywhere. So '.', '..', 'a.' and ' a' all fail.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9_](?:[A-Za-z0-9._-]{0,98}[A-Za-z0-9_-])?\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex SegmentPattern();
    /// <summary>
    /// Matches the reserved device names, with or without an extension and ignoring case. 'Nul',
    /// 'com1.bin' and 'LPT9.txt' match, while 'console' does not.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\..*)?\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ReservedWindowsName();
    /// <summary>
    /// Used by ReadFile to require a hash in lowercase only.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[0-9a-f]{64}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex Sha256Pattern();
}
/// <summary>
/// Holds the catalogue-signing public keys as hex and turns them into the byte list that catalogue
/// checks use.
/// </summary>
public static class EmbeddedModelCatalogueKey
{
    /// <summary>The current catalogue-signing key, used to check both a <c>mode=models</c> bulletin
    /// and every catalogue it announces.</summary>
    public const string CurrentPublicKeyHex = "1604168fd143fc82ac486152a2454020c675cc2edbe89c2bb65ab4c1f67bd206";

    /// <summary>Pre-positioned successor key for the first catalogue key roll. Fill it in BEFORE any
    /// catalogue signed under the next key goes live; the immutable app already in the field then
    /// checks against both keys and needs no repair. Load nothing else (there is deliberately no
    /// "revoked key" list here): a key being non-empty is what makes models mode available, and the
    /// owner releases this Core only once both keys are real. Roll it like a release key.</summary>
    public const string NextPublicKeyHex = "68acf4a7364b1370744cb1a9b98cabdf45f49ef3e5795165f3cd8be7b97fba51";

    /// <summary>
    /// True when at least one embedded key survives the filtering in Keys.
    /// </summary>
    public static bool IsConfigured => TrustedPublicKeys.Count > 0;

    /// <summary>
    /// Decodes each hex string and keeps, in order, only those that decode and that
    /// BouncyCastleEd25519SignatureAlgorithm.IsPublicKey accepts. An empty, malformed or rejected
    /// entry is skipped silently rather than thrown.
    /// </summary>
    public static IReadOnlyList<byte[]> Keys(params string[] hexKeys)
    {
        ArgumentNullException.ThrowIfNull(hexKeys);
        List<byte[]> keys = [];
        foreach (string hex in hexKeys)
        {
            if (string.IsNullOrEmpty(hex))
            {
                continue;
            }
            byte[] decoded;
            try
            {
                // FromHexString throws FormatException on an odd length or a non-hex character,
                // and the catch turns that into a skip.
                decoded = Convert.FromHexString(hex);
            }
            catch (FormatException)
            {
                continue;
            }
            if (BouncyCastleEd25519SignatureAlgorithm.IsPublicKey(decoded))
            {
                keys.Add(decoded);
            }
        }
        return keys;
    }

    /// <summary>Every public key a catalogue is checked against right now: the valid configured ones,
    /// each Core release's effective embedded keys. There is deliberately no revocation list: a bad
    /// catalogue is not refused by its key, it is demoted to "model list unavailable", because blocking
    /// it would disable self-repair for everyone on the version that shipped the key.</summary>
    public static IReadOnlyList<byte[]> TrustedPublicKeys { get; } = Keys(CurrentPublicKeyHex, NextPublicKeyHex);
}
