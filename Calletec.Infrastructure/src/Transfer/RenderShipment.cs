/*
 * Fixes the staging locations and wording for handing a likeness to rented render machines, and
 * prepares a likeness for that hand over. MeasureAsync streams the file once to produce the
 * digest, length and path recorded for it. FileNameFor turns any path into a name restricted to
 * ASCII letters, digits, '-', '.' and '_', and IsSafeFileName applies that same character rule to
 * check a name from elsewhere. BaseModelKeyBeside and ModelRecipeKeyBeside both go through
 * FindProjectDocument and then read and parse the project document again on every call, so nothing
 * is cached between them.
 */
using System.Text;
using Calletec.Core.Plans;
using Calletec.Core.Project;

namespace Calletec.Infrastructure.Transfer;

/// <summary>
/// The fixed words of a hand over, so the delivery step of a render plan and the transfer service
/// mean the same destination. The likeness goes to a staging area of its own, apart from the
/// sources and the picture sets.
/// </summary>
public static class RenderShipment
{
    /// <summary>
    /// The root folder for likenesses. PrefixFor appends a render token to it, so every render's
    /// files sit under one folder of their own.
    /// </summary>
    public const string StoreFolder = "calletec/render/likeness";

    /// <summary>
    /// The destination folder for reference frames handed over for a render, staged apart from the
    /// likeness itself.
    /// </summary>
    public const string FramesFolder = "calletec/render/frames";

    /// <summary>The publishing line, named so the surface's copy and the code name the same place.</summary>
    public const string StoreLifetimeClause =
        "one that stands only while you are rendering and is deleted after your last frame, at the " +
        "end you set on the Cloud GPU screen; nothing stays behind unless you ask it to";

    /// <summary>
    /// How many folders, starting with the likeness's own, may hold the document. The likeness
    /// normally sits beside its project; the second level allows for the date folder a frames
    /// folder adds; and the third allows for the name folder that adds with it. Kept deliberately
    /// narrow: a family's parent directory also holds the family's other projects, and a recipe is
    /// one project's own choice, so a search that climbed any higher would be reading across
    /// projects.
    /// </summary>
    public const int DocumentLevelsSearched = 3;

    // The size of each read when a file is measured.
    private const int HashBuffer = 1048576;

    /// <summary>
    /// The store prefix for a render: the store folder, then the render's token, checked to be a
    /// single clean segment.
    /// </summary>
    public static string PrefixFor(string token)
    {
        return StoreFolder + "/" + RemoteAssetKey.RequireSegment(token);
    }

    /// <summary>
    /// MEASURES a likeness: its SHA-256 digest, its length and its path, the reference recorded for
    /// it.
    /// </summary>
    public static async Task<AssetReference> MeasureAsync(
        string likenessPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(likenessPath);
        // FileShare.Read lets other readers open the file but refuses writers while it is open, so
        // the bytes cannot change during hashing.
        await using var file = new FileStream(
            likenessPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            HashBuffer,
            useAsync: true);
        // The hash is computed on this one stream, so the digest and the length below come from
        // the same open handle.
        var digest = await System.Security.Cryptography.SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false);
        // The digest becomes 64 lowercase hex characters, and the length is the stream's byte
        // count.
        return new AssetReference(Convert.ToHexStringLower(digest), file.Length, likenessPath);
    }

    /// <summary>
    /// The name a likeness takes in the staging area: the last piece of its path, cleaned of
    /// anything a remote key or a username could read as, with a name kept if something of it
    /// survives, and a safetensors name otherwise.
    /// </summary>
    public static string FileNameFor(string likenessPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(likenessPath);
        var raw = Path.GetFileName(likenessPath);
        var clean = new StringBuilder(raw.Length);
        foreach (var c in raw)
        {
            // Only ASCII counts as a letter or digit here, so an accented letter such as 'é'
            // becomes '_' as well. For example, "my model (v2).safetensors" becomes
            // "my_model__v2_.safetensors".
            clean.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_');
        }

        // Trimming the dots stops a leading or trailing dot from surviving, so "..hidden." becomes
        // "hidden".
        var name = clean.ToString().Trim('.');
        // A name made only of dots trims to nothing and takes the fallback. A name of only
        // replaced characters is kept, because underscores survive.
        return name.Length == 0 ? "likeness.safetensors" : name;
    }

    /// <summary>
    /// Whether a file name is one RenderShipment can write into the likeness folder safely, so a
    /// caller holding an untrusted name can check one before it acts. A null, empty or blank name
    /// does not qualify, nor do "." and "..".
    /// </summary>
    public static bool IsSafeFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Surrounding whitespace is ignored, so " report.bin " qualifies. Whitespace inside the
        // name fails the character test.
        var trimmed = name.Trim();
        return trimmed != "." &&
               trimmed != ".." &&
               trimmed.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_');
    }

    /// <summary>
    /// The project document near a likeness, where its recipe is decided: the likeness normally
    /// sits beside project.calletec.json. Null when no document is found there.
    /// </summary>
    public static string? FindProjectDocument(string likenessPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(likenessPath);
        string? folder;
        try
        {
            // The full path is resolved first, so a relative path still has parent folders to
            // climb. A malformed path yields null rather than an exception.
            folder = Path.GetDirectoryName(Path.GetFullPath(likenessPath));
        }
        catch (Exception e) when (
            e is ArgumentException or NotSupportedException or PathTooLongException or IOException or
            UnauthorizedAccessException)
        {
            return null;
        }
        // Checks at most three folders, starting with the likeness's own. For
        // /p/shots/anna/model.safetensors it looks in /p/shots/anna, then /p/shots, then /p. The
        // loop stops early at the filesystem root, where the folder becomes null.
        for (var level = 0; level < DocumentLevelsSearched && !string.IsNullOrEmpty(folder); level++)
        {
            var candidate = Path.Combine(folder, "project.calletec.json");
            if (File.Exists(candidate))
            {
                return candidate;
            }

            // The first match found wins, so a document in a nearer folder hides one higher up.
            folder = Path.GetDirectoryName(folder);
        }

        return null;
    }

    /// <summary>
    /// The base model a project near this likeness says it was made in, or null when there is no
    /// project document there or it says nothing. A document that cannot be read says nothing.
    /// </summary>
    public static string? BaseModelKeyBeside(string likenessPath)
    {
        var document = FindProjectDocument(likenessPath);
        if (document is null)
        {
            return null;
        }

        try
        {
            // A missing file, unreadable JSON or a parse failure all fall to the catch below and
            // are treated as saying nothing.
            var recipe = LikenessProject.FromJson(File.ReadAllText(document)).BaseModelKey;
            // A blank key counts as absent, and a present key is returned without surrounding
            // whitespace.
            return string.IsNullOrWhiteSpace(recipe) ? null : recipe.Trim();
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or
            ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The sampling recipe a project near this likeness declares, or null when there is no project
    /// document there, it declares none, or it cannot be read.
    /// </summary>
    public static string? ModelRecipeKeyBeside(string likenessPath)
    {
        var document = FindProjectDocument(likenessPath);
        if (document is null)
        {
            return null;
        }

        try
        {
            // Reads the document independently of BaseModelKeyBeside, and treats a blank value the
            // same way.
            var key = LikenessProject.FromJson(File.ReadAllText(document)).ModelRecipeKey;
            return string.IsNullOrWhiteSpace(key) ? null : key.Trim();
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or
            ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
