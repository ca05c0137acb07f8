using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using Calletec.Runtime.Manifest;

namespace Calletec.Runtime.Resolution;

/// <summary>
/// The Python entry points the backend runs inside a managed interpreter: the app ships their
/// source as embedded resources, and a component's environment must carry exactly the scripts it
/// runs &#8212; they have no dependency of their own to force uv to copy them in.
/// </summary>
public static class BackendScripts
{
    /// <summary>The voice component's preparation script.</summary>
    public const string VoicePrepareScriptFileName = "voice_prepare.py";

    /// <summary>The voice component's speech script.</summary>
    public const string VoiceSpeakScriptFileName = "voice_speak.py";

    /// <summary>The voice component's recording script.</summary>
    public const string VoiceRecordingScriptFileName = "voice_recording.py";
    public const string RenderScriptFileName = "render.py";

    /// <summary>Where the resources live: the assembly's namespace, the folder path, then the file.</summary>
    private const string ResourcePrefix = "Calletec.Runtime.BackendScripts.";

    /// <summary>The first launch writes missing copies; an edit-and-relaunch replaces outdated ones.</summary>
    public static readonly string[] BackendFileNames =
    [
        "analyze_image.py",
        "prep_dataset.py",
        "curate.py",
        "check_duplicate_face.py",
        "score_sface.py",
        "grade_frames.py",
        "cutout_frame.py",
        "mark_output.py",
        "estimate_age.py",
        "extract_frames.py",
        "remove_overlay_text.py"
    ];

    /// <summary>The inference component's scripts.</summary>
    public static readonly string[] InferenceFileNames = ["render.py", "encode_once.py"];

    /// <summary>The voice component's scripts.</summary>
    public static readonly string[] VoiceFileNames = [VoicePrepareScriptFileName, VoiceSpeakScriptFileName, "voice_text.py", VoiceRecordingScriptFileName, "voice_parts.py"];

    /// <summary>The face detector's weights travel with the app.</summary>
    public static readonly string[] VendoredModelFileNames = ["face_detection_yunet_2023mar.onnx"];

    /// <summary>The colour lookup tables the backend grades its output with.</summary>
    public static readonly string[] LookFileNames = ["golden.cube", "muted.cube", "cold.cube"];

    /// <summary>
    /// The size and digest of every copy the app carries, read once per name: every check
    /// compares against them instead of rereading the embedded stream.
    /// </summary>
    private static readonly ConcurrentDictionary<string, EmbeddedCopy> Embedded = new(StringComparer.Ordinal);

    /// <summary>The components whose scripts the app places: the training environment runs no entry point of its own yet.</summary>
    public static IReadOnlyList<string> FileNamesFor(RuntimeComponent component)
        => component switch
        {
            RuntimeComponent.Backend => BackendFileNames,
            RuntimeComponent.Inference => InferenceFileNames,
            RuntimeComponent.Voice => VoiceFileNames,
            _ => []
        };

    /// <summary>
    /// The directory the component's scripts live in beside the rest of its files; null for a
    /// component without any &#8212; the answer to "should the app check for placed scripts, and
    /// where".
    /// </summary>
    public static string? DirectoryFor(RuntimeComponent component, string? runtimeRoot)
        => FileNamesFor(component).Count > 0 && !string.IsNullOrWhiteSpace(runtimeRoot)
            ? Path.Combine(runtimeRoot, component.WireName())
            : null;

    /// <summary>Whether the directory holds an intact copy of every file the component places plus its vendored models &#8212; the placement check's verdict.</summary>
    public static bool ArePresent(RuntimeComponent component, string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        foreach (var name in FileNamesFor(component))
        {
            if (!IsIntact(Path.Combine(directory, name), name))
            {
                return false;
            }
        }

        var vendored = VendoredModelsDirectoryFor(component, directory);
        if (vendored is not null)
        {
            foreach (var name in VendoredModelFileNames)
            {
                if (!IsIntact(Path.Combine(vendored, name), name))
                {
                    return false;
                }
            }
        }

        var looks = LooksDirectoryFor(component, directory);
        if (looks is not null)
        {
            foreach (var name in LookFileNames)
            {
                if (!IsIntact(Path.Combine(looks, name), name))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>Places every copy the component carries under the given directory, which must not be empty.</summary>
    public static void WritePlaceholders(RuntimeComponent component, string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        PlaceAll(component, directory);
    }

    /// <summary>Whether the directory is one the scripts can be placed under: given and rooted.</summary>
    public static bool IsRequired(string? directory)
        => !string.IsNullOrWhiteSpace(directory) && Path.IsPathRooted(directory);

    /// <summary>
    /// Places the embedded scripts under the directory before any chain runs one &#8212; whichever
    /// launch order put it first &#8212; and re-places an outdated copy immediately, so an
    /// edit-and-relaunch runs the edited script rather than a previous launch's stale one. A
    /// failed placement moves on: an unwritable setup directory fails the dependency's own step,
    /// loudly.
    /// </summary>
    public static void Ensure(RuntimeComponent component, string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory))
        {
            // An empty or relative directory is not where the app puts its scripts.
            return;
        }

        PlaceAll(component, directory);
    }

    /// <summary>Places the component's scripts, vendored models and looks under the directory already decided.</summary>
    private static void PlaceAll(RuntimeComponent component, string destinationRoot)
    {
        try
        {
            PlaceByDigest(destinationRoot, FileNamesFor(component));

            var vendored = VendoredModelsDirectoryFor(component, destinationRoot);
            if (vendored is not null)
            {
                PlaceByDigest(vendored, VendoredModelFileNames);
            }

            // The comparison is by digest, not by size: a look is graded with whatever its
            // edited-and-relaunched file holds.
            var looks = LooksDirectoryFor(component, destinationRoot);
            if (looks is not null)
            {
                PlaceByDigest(looks, LookFileNames);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unwritable directory fails the dependency's own open loudly; this is cache
            // hygiene, not the boundary that proves it.
        }
    }

    /// <summary>Writes each embedded copy under its own name when the file there differs byte for byte &#8212; the one comparison behind every placement.</summary>
    private static void PlaceByDigest(string directory, IReadOnlyList<string> names)
    {
        if (names.Count == 0)
        {
            return;
        }

        Directory.CreateDirectory(directory);
        var assembly = typeof(BackendScripts).Assembly;
        foreach (var name in names)
        {
            var destination = Path.Combine(directory, name);
            if (IsIntact(destination, name))
            {
                continue;
            }

            // A resource is named by the prefix and the file name.
            using var source = assembly.GetManifestResourceStream(ResourcePrefix + name);
            if (source is null)
            {
                continue; // a build that shipped without this one still places the rest
            }

            PlaceOne(destination, source, name);
        }
    }

    /// <summary>
    /// The directory holding the component's output colour tables: its own <c>looks</c>
    /// subdirectory beside the scripts. Null for a component that paints none, so no other one's
    /// check ever looks here.
    /// </summary>
    public static string? LooksDirectoryFor(RuntimeComponent component, string scriptsDirectory)
        => component == RuntimeComponent.Backend && !string.IsNullOrEmpty(scriptsDirectory)
            ? Path.Combine(scriptsDirectory, "looks")
            : null;

    /// <summary>The directory holding the vendored face detector's weights, a <c>models</c> sibling of the scripts directory; null for any component but the backend.</summary>
    public static string? VendoredModelsDirectoryFor(RuntimeComponent component, string scriptsDirectory)
        => component == RuntimeComponent.Backend && !string.IsNullOrEmpty(scriptsDirectory)
            ? Path.GetFullPath(Path.Combine(scriptsDirectory, "..", "models"))
            : null;

    /// <summary>Copies through a part file so an interrupting close leaves no truncated script; a failure removes the part file and rethrows.</summary>
    private static void PlaceOne(string destination, Stream source, string resourceName)
    {
        var part = destination + ".part";
        try
        {
            source.Position = 0;
            using (var output = File.Create(part))
            {
                source.CopyTo(output);
                output.Flush(flushToDisk: true);
            }

            // Two launches can race here: verification catches a torn copy another process wrote
            // behind our part file's back, rather than moving a half-written script into place.
            if (!IsIntact(part, resourceName))
            {
                TryDelete(part);
                return;
            }

            File.Move(part, destination, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            TryDelete(part);
            throw;
        }
    }

    /// <summary>
    /// Removes a leftover file, ignoring a failure to do so.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>A resource's byte length and SHA-256, computed once per name for the life of the process.</summary>
    private static EmbeddedCopy? EmbeddedCopyOf(string resourceName)
        => Embedded.GetOrAdd(resourceName, static name =>
        {
            using var source = typeof(BackendScripts).Assembly.GetManifestResourceStream(ResourcePrefix + name);
            return source is null ? null : new EmbeddedCopy(source.Length, SHA256.HashData(source));
        });

    /// <summary>Settles whether a placed file carries the exact bytes the running assembly shipped &#8212; the only comparison that catches an edit-and-relaunch of a placed asset.</summary>
    private static bool IsIntact(string path, string resourceName)
    {
        try
        {
            var embedded = EmbeddedCopyOf(resourceName);
            if (embedded is null || embedded.Length == 0)
            {
                return false;
            }

            var info = new FileInfo(path);
            if (!info.Exists || info.Length != embedded.Length)
            {
                return false;
            }

            using var stream = info.OpenRead();
            return SHA256.HashData(stream).AsSpan().SequenceEqual(embedded.Sha256);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The embedded copy's length and SHA-256, computed once when the place or the intactness check first asks for the name.</summary>
    private sealed record EmbeddedCopy(long Length, byte[] Sha256);
}
