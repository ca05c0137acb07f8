/*
 * Turns the profile's output-mark choices into environment variables for a rendering subprocess,
 * layered over a baseline environment. For copies the baseline and always overwrites the country
 * and mark variables; it sets the signer and weights directories only when paths are given. The
 * directory helpers resolve under the profile root, and the weights directory comes from the
 * profile's data record when one is readable.
 */
using Calletec.Infrastructure.Journal;

namespace Calletec.Infrastructure.OutputMark;

/// <summary>How the output posture is carried into a rendering subprocess: the names of the
/// environment variables the policy reads, and the value each one takes.</summary>
/// <remarks>
/// <para>These are the names the loader reads; the rendering side reads them by these same names,
/// and the two must not drift. The country and mark names are always present in what this returns,
/// blank when there is nothing to say; the directory names are set when the profile paths are known.</para>
/// </remarks>
public static class OutputMarkEnvironment
{
    /// <summary>The chosen country, by which both the mark and its notice are applied.</summary>
    public const string CountryVariable = "CALLETEC_SIGN_UP_COUNTRY";

    /// <summary>Add the watermark without being asked to.</summary>
    public const string MarkVariable = "CALLETEC_MARK_OUTPUT";

    /// <summary>Where the credential the C2PA certificate tier signs with is found.</summary>
    public const string SignerDirectoryVariable = "CALLETEC_C2PA_DIR";

    /// <summary>Where the TrustMark weights are found.</summary>
    public const string WeightsVariable = "CALLETEC_TRUSTMARK_WEIGHTS";

    /// <summary>Where this installation's own signing credential lives: the shown profile's
    /// <c>settings/c2pa</c> directory.</summary>
    public static string SignerDirectory(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // For example, a root of /p gives /p/settings/c2pa; nothing is created or checked on disk.
        return Path.Combine(paths.Root, "settings", "c2pa");
    }

    /// <summary>Where this installation keeps its opt-in downloads: the models directory the
    /// profile's data record places, otherwise the shown profile's <c>models</c> directory.</summary>
    public static string WeightsDirectory(IAppDataPaths paths)
    {
        // Unlike For, this requires paths and throws on null.
        ArgumentNullException.ThrowIfNull(paths);

        // A data record can put the models downloads anywhere, and the loader takes the record
        // over this direct child, so the trustmark weights count where it says they are.
        return RecordedModelsDirectory(paths.Root)
            ?? Path.Combine(paths.Root, "models");
    }

    /// <summary>The models directory the data record at <paramref name="profile"/> places, or
    /// <see langword="null"/> when there is no readable record there.</summary>
    /// <remarks>I/O, access and path errors give <see langword="null"/> rather than an exception,
    /// which matters because this runs while assembling a subprocess environment.</remarks>
    public static string? RecordedModelsDirectory(string? profile)
    {
        // Blank is treated as absent, as the loader reads it: not relative to a working directory.
        if (string.IsNullOrWhiteSpace(profile))
        {
            // Returns before any file access, so a null or blank profile never reaches
            // DataRootRecord.
            return null;
        }

        try
        {
            // A null record means there is none to follow, and the caller falls back to the root's
            // models directory.
            var record = DataRootRecord.Read(profile);
            // The record's Models wins; otherwise the record's Root gets models appended, and
            // GetFullPath makes a relative result absolute against the current directory.
            return record is null ? null : Path.GetFullPath(record.Models ?? Path.Combine(record.Root, "models"));
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or ArgumentException
            or NotSupportedException)
        {
            // Only these four exception kinds are absorbed; any other propagates out of For.
            return null;
        }
    }

    /// <summary>The given baseline with the output-mark variables set from the profile. Callers pass
    /// the machine baseline <c>ProcessEnvironment</c> captured at startup, so the chosen posture
    /// reaches the subprocess and takes precedence over whatever value the baseline already
    /// held for these variables.</summary>
    public static IReadOnlyDictionary<string, string> For(
        IReadOnlyDictionary<string, string> baseline,
        IOutputMarkProfile profile,
        IAppDataPaths paths)
    {
        // Only the baseline is required: a null profile yields a blank country and mark, and null
        // paths skip the directories.
        ArgumentNullException.ThrowIfNull(baseline);

        // The baseline is copied into a new ordinal dictionary, and the initializer's indexer
        // writes then overwrite any baseline entries with these names; the caller's baseline is
        // not modified.
        var result = new Dictionary<string, string>(baseline, StringComparer.Ordinal)
        {
            // The rendering loader does not read per-variable defaults, so every name the
            // environment sets has to be present even when there is nothing to say about it.
            [CountryVariable] = profile?.SignUpCountry ?? "",
            [MarkVariable] = profile is { VoluntaryMark: true } ? "1" : "",
        };

        // The directories need the shown profile to resolve them; without one, the baseline's
        // values, or the loader's own defaults, stand.
        if (paths is not null)
        {
            // These overwrite any baseline value, so the subprocess always sees the directories
            // for this profile.
            result[SignerDirectoryVariable] = SignerDirectory(paths);
            result[WeightsVariable] = WeightsDirectory(paths);
        }

        // A fresh dictionary on every call, so callers can alter it without affecting the baseline
        // or later calls.
        return result;
    }
}
