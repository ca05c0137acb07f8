/*
 * Turns photographs Avalonia cannot draw into JPEG copies by running the backend worker script,
 * and answers with the copy's path or null. ReadableCopyAsync moves the work off the caller's
 * thread. ReadAsync first serves a copy that is stamped and clean, then any answer remembered for
 * the source's identity. After that it joins or starts one conversion per copy path. Enqueue
 * chains every conversion so that only one runs at a time. ConvertAsync runs the worker into a
 * scratch directory and takes the single output its map names. It moves that output to the copy
 * path, stamps it with the source's write time and records the result. Four structures are shared
 * across threads: the in-flight map, the settled map, the clean-check memo and the queue tail,
 * which is guarded by a lock.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DradeDor.Serialization;
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Infrastructure.Transport;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;

namespace DradeDor.Wizard.FolderBrowsing;

/// <summary>
/// Hands the wizard readable copies of formats Avalonia cannot draw, by asking the backend worker
/// the pipeline itself runs — which sanitises every photograph it accepts, HEIC and TIFF among them,
/// and can turn one into a clean JPEG.
///
/// <para><b>The copies are never the user's.</b> They live under the projects directory, stamped
/// with the source's own write time, so a copy that survived a restart still answers for its
/// source, and a missing or older one is converted again. If the sanitiser will not make a clean
/// copy of a source, the reader answers "nothing to draw" for that source's identity until the file
/// changes.</para>
///
/// <para><b>Reading does not draw:</b> the answer is a copy's path, produced off the UI thread, or
/// <c>null</c> where the source draws nothing.</para>
/// </summary>
public sealed class BackendPhotographReader : IPhotographReader
{
    /// <summary>The backend script that performs the conversion.</summary>
    public const string ScriptName = "prep_dataset.py";

    /// <summary>How long one conversion may run before it is treated as hung; elapsed time.</summary>
    private static readonly TimeSpan ConversionDeadline = TimeSpan.FromMinutes(2);

    /// <summary>How far a copy's write time may sit from its source's and still count as stamped to
    /// it — filesystems record write times coarsely.</summary>
    private static readonly TimeSpan TimestampSlack = TimeSpan.FromSeconds(2);

    /// <summary>Whether the platform's file system folds case in paths: Windows and macOS do, other
    /// Unix systems do not.</summary>
    internal static bool PlatformFoldsCase { get; } =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    /// <summary>The folder under the projects directory that holds the copies.</summary>
    public const string CopiesFolder = "converted";

    /// <summary>
    /// Any of these delegates may return null; ResolveScript treats a null runner, runtime or
    /// options as "no backend", and the caller then gets only whatever stamped copy is still on
    /// disk.
    /// </summary>
    private readonly Func<IProcessRunner> _processRunner;
    private readonly Func<IPythonRuntime> _runtime;
    private readonly Func<PipelineOptions> _options;
    /// <summary>
    /// A null or empty root makes PredictedCopyPath null, and ReadAsync then answers null for every
    /// source.
    /// </summary>
    private readonly Func<string?> _projectsRoot;

    /// <summary>Whether paths are compared case-folded, both for copy paths and for the keys of the
    /// reader's own maps.</summary>
    internal bool FoldsCase { get; }

    /// <summary>One conversion in flight per copy path, so concurrent asks share a run rather than
    /// stacking them. Entries are removed the moment they settle.</summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<string?>>> _inFlight;

    /// <summary>One conversion at a time across all sources, in request order. Chained rather than
    /// semaphored, so a caller's cancellation only abandons its wait.</summary>
    private readonly Lock _queueGate = new();
    /// <summary>
    /// The tail of the conversion chain; it starts completed, so the first conversion runs at once.
    /// </summary>
    private Task _queue = Task.CompletedTask;

    /// <summary>Decided copy paths, keyed by source identity: an unconvertible photograph is
    /// remembered as such, so the next open does not pay a sanitisation again.</summary>
    private readonly ConcurrentDictionary<string, string?> _settled;

    /// <summary>Whether a copy, as it is on disk (path, size and write time), is already clean of
    /// location data — read from its bytes once per version of the file.</summary>
    private readonly ConcurrentDictionary<string, bool> _clean;

    public BackendPhotographReader(
        Func<IProcessRunner?> processRunner,
        Func<IPythonRuntime?> runtime,
        Func<PipelineOptions?> options,
        Func<string?> projectsRoot)
        : this(processRunner, runtime, options, projectsRoot, foldCase: PlatformFoldsCase)
    {
    }

    internal BackendPhotographReader(
        Func<IProcessRunner?> processRunner,
        Func<IPythonRuntime?> runtime,
        Func<PipelineOptions?> options,
        Func<string?> projectsRoot,
        bool foldCase)
    {
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(runtime);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(projectsRoot);
        // Delegates rather than captured instances: the runtime and runner are asked for only when
        // there is a source to convert.
        _processRunner = processRunner;
        _runtime = runtime;
        _options = options;
        _projectsRoot = projectsRoot;
        FoldsCase = foldCase;
        // One comparer serves all three maps, so their keys match paths the same way the copy-path
        // tag and MadeCopy's prefix test do.
        var keys = foldCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        _inFlight = new ConcurrentDictionary<string, Lazy<Task<string?>>>(keys);
        _settled = new ConcurrentDictionary<string, string?>(keys);
        _clean = new ConcurrentDictionary<string, bool>(keys);
    }

    /// <inheritdoc />
    public string? PredictedCopyPath(string photograph)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(photograph);
        var root = _projectsRoot();
        // No projects root means there is nowhere to put a copy, so there is no predicted path.
        return string.IsNullOrEmpty(root) ? null : CopyPathFor(root, photograph, FoldsCase);
    }

    /// <summary>The copy's path for a source: under the given projects directory, named for the
    /// source's own name and a tag of its (folded) full path — so two folders holding the same file
    /// name get different copies.</summary>
    internal static string CopyPathFor(string projectsRoot, string photograph, bool foldCase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(photograph);
        // Upper-casing before hashing gives "A.HEIC" and "a.heic" the same tag on folding
        // platforms, so they share one copy.
        var key = foldCase ? photograph.ToUpperInvariant() : photograph;
        // The tag is the first 8 hex digits of the SHA-256 of the UTF-8 key, lower-cased, so
        // "/x/IMG_1.heic" and "/y/IMG_1.heic" become two different "IMG_1-<tag>.jpg" files.
        var tag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..8].ToLowerInvariant();
        return Path.Combine(projectsRoot, CopiesFolder, Path.GetFileNameWithoutExtension(photograph) + "-" + tag + ".jpg");
    }

    /// <inheritdoc />
    public Task<string?> ReadableCopyAsync(string photograph, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(photograph);
        // Off the caller's thread: the file probes and the settle map block. The caller's
        // cancellation abandons only its own wait.
        return Task.Run(() => ReadAsync(photograph), CancellationToken.None).WaitAsync(cancellationToken);
    }

    private async Task<string?> ReadAsync(string photograph)
    {
        FileInfo source;
        string copy;
        string identity;
        try
        {
            source = new FileInfo(photograph);
            var predicted = PredictedCopyPath(photograph);
            // A missing source or no projects root means there is nothing to draw.
            if (predicted is null || !source.Exists)
            {
                return null;
            }

            copy = predicted;
            // A stamped, clean copy is served before the settled map is consulted, so a copy that
            // survived a restart costs no conversion.
            if (IsFresh(copy, source))
            {
                return copy;
            }

            // The identity is taken from the same FileInfo that passed the existence check.
            identity = Identity(source);
        }
        // The source may be gone or unreadable by now; an access problem reads as "nothing to draw".
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }

        // Keyed by path, size and write time, so an edited source is asked again; a remembered copy
        // that has since been deleted is asked again too.
        if (_settled.TryGetValue(identity, out var settled))
        {
            // A null answer is a remembered failure and is returned without retrying until the
            // source's size or write time changes its identity.
            if (settled is null || File.Exists(settled))
            {
                return settled;
            }

            // The key-value removal only succeeds while the entry still holds this stale path, so
            // an answer settled concurrently is kept.
            _settled.TryRemove(new(identity, settled));
        }

        // One conversion per copy path, shared by every racer.
        Lazy<Task<string?>>? mine = null;
        // ExecutionAndPublication makes the factory run once, so Enqueue is called at most once
        // however many racers read Value.
        mine = new Lazy<Task<string?>>(
            () => Enqueue(() => ConvertAsync(photograph, copy, identity)),
            LazyThreadSafetyMode.ExecutionAndPublication);
        // When another caller published first, `mine` is discarded unrun and this caller awaits
        // the shared conversion.
        var shared = _inFlight.GetOrAdd(copy, mine);
        try
        {
            return await shared.Value.ConfigureAwait(false);
        }
        finally
        {
            // Only the caller whose Lazy was published removes it, and only by key and value.
            // Later asks for the path then go through the freshness check and the settled map, not
            // a finished task.
            if (ReferenceEquals(shared, mine))
            {
                _inFlight.TryRemove(new KeyValuePair<string, Lazy<Task<string?>>>(copy, mine));
            }
        }
    }

    /// <summary>Chains <paramref name="conversion"/> <i>after</i> every conversion already queued or
    /// running, and makes it the tail: one run at a time, in request order. The chained task's result
    /// is itself a task, so it is unwrapped.</summary>
    private Task<string?> Enqueue(Func<Task<string?>> conversion)
    {
        lock (_queueGate)
        {
            // The continuation runs whatever the previous run's outcome, so a faulted conversion
            // never stalls the queue. The static lambda takes the conversion as state, so nothing
            // is captured.
            var run = _queue.ContinueWith(
                static (_, state) => ((Func<Task<string?>>)state!)(),
                conversion,
                CancellationToken.None,
                TaskContinuationOptions.DenyChildAttach,
                TaskScheduler.Default).Unwrap();
            _queue = run;
            return run;
        }
    }

    /// <summary>Feeds a source through the backend's own worker and waits for the copy it
    /// writes.</summary>
    private async Task<string?> ConvertAsync(string photograph, string copy, string identity)
    {
        // Both stay null until reached, so the catch and finally know how far the run got.
        string? scratch = null;
        FileInfo? source = null;
        try
        {
            // A run that waited its turn may find a copy another run already made.
            source = new FileInfo(photograph);
            // A fresh copy here means an earlier run in the queue produced it while this one
            // waited.
            if (IsFresh(copy, source))
            {
                return copy;
            }

            // Resolving the script also fetches the runner and runtime; any of the three missing
            // skips the conversion.
            var script = ResolveScript(out var processRunner, out var runtime);
            if (script is null || processRunner is null || runtime is null)
            {
                // No backend to convert with: answer with whatever copy is still there.
                return StillDrawable(copy, source);
            }

            // A scratch directory beside the copies, removed after the run.
            scratch = Path.Combine(Path.GetDirectoryName(copy)!, $".staging-{Guid.NewGuid():N}");
            // The GUID-named directory keeps each run's outputs and map apart and can be deleted
            // as a whole afterwards.
            Directory.CreateDirectory(scratch);
            var mapPath = Path.Combine(scratch, "map.json");
            var environment = runtime.Resolve(RuntimeComponent.Backend);

            // The worker converts the one source into the scratch directory and writes a map of the
            // outputs it created to --map-out.
            var result = await processRunner.RunAsync(
                new ProcessSpec
                {
                    FileName = environment.InterpreterPath,
                    Arguments = new[]
                    {
                        script,
                        "--paths", photograph,
                        "--out-dir", scratch,
                        "--fixes", "convert",
                        "--map-out", mapPath,
                    },
                    Environment = environment.EnvironmentVariables,
                    Deadline = ConversionDeadline,
                },
                cancellationToken: CancellationToken.None).ConfigureAwait(false);

            // A cancelled run settles nothing.
            if (result.Cancelled)
            {
                // Nothing is written to the settled map, so the next ask tries the conversion
                // again.
                return StillDrawable(copy, source);
            }

            // Success is judged by the map naming a created copy, not by the exit status alone.
            if (result.TimedOut || result.ExitCode != 0 || MadeCopy(mapPath, scratch) is not { } temp)
            {
                // The failure is remembered for this identity: as the still-stamped old copy if
                // there is one, otherwise as null, so the same source is not re-sanitised on every
                // open.
                var none = StillDrawable(copy, source);
                _settled[identity] = none;
                return none;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            // The worker's output replaces any stale copy at the predicted path.
            File.Move(temp, copy, overwrite: true);

            // Stamped with the source's write time, which is what freshness is checked against.
            TryStamp(copy, source.LastWriteTimeUtc);
            // Settling under the identity lets later asks skip both the freshness read and the
            // queue.
            _settled[identity] = copy;
            return copy;
        }
        // A failed conversion reads as nothing worth drawing, unless a stamped copy is still there.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or InvalidOperationException or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        {
            // The source is null only when the FileInfo constructor itself threw; then there is no
            // write time to check a copy against.
            return source is null ? null : StillDrawable(copy, source);
        }
        finally
        {
            if (scratch is not null)
            {
                // The scratch directory goes on every path out, success or failure, taking the map
                // and any stray outputs with it.
                TryDeleteDirectory(scratch);
            }
        }
    }

    /// <summary>The created copy the run's map names — only where the map names <i>exactly one</i>
    /// output, and only where that output lies inside the scratch directory and exists.</summary>
    private string? MadeCopy(string mapPath, string scratch)
    {
        if (!File.Exists(mapPath))
        {
            return null;
        }

        // The map is parsed as a JSON object of strings; malformed JSON throws JsonException,
        // which ConvertAsync turns into "nothing to draw".
        var map = AppJson.DeserializeOptions<Dictionary<string, string>>(File.ReadAllText(mapPath), AppJson.Options);

        // Zero outputs or several outputs are both treated as no copy, so an ambiguous run is
        // never moved into place.
        if (map is null || map.Count != 1)
        {
            return null;
        }

        // Resolving to a full path folds away ".." segments, so an entry like "<scratch>/../x.jpg"
        // fails the prefix test below.
        var output = Path.GetFullPath(map.Values.Single());

        // Created into our scratch only; the comparison follows the file system's case folding.
        var scratchPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(scratch)) + Path.DirectorySeparatorChar;
        var comparison = FoldsCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return output.StartsWith(scratchPath, comparison) && File.Exists(output) ? output : null;
    }

    /// <summary>The copy, where one stamped for the source is still on disk; otherwise
    /// <c>null</c>.</summary>
    private static string? StillDrawable(string copy, FileInfo source)
    {
        try
        {
            // A copy that cannot be probed is treated as absent.
            return IsStampFresh(copy, source) ? copy : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool IsStampFresh(string copy, FileInfo source)
    {
        // A non-empty copy whose write time agrees with the source's within the slack.
        var made = new FileInfo(copy);
        // The difference is taken as an absolute value, so a copy 1.5 s older or newer than its
        // source counts as stamped, and one 3 s apart does not. A zero-length file never counts.
        return made.Exists && made.Length > 0 && (made.LastWriteTimeUtc - source.LastWriteTimeUtc).Duration() <= TimestampSlack;
    }

    /// <summary>A copy is served only if it is stamped for its source and its bytes are
    /// clean.</summary>
    private bool IsFresh(string copy, FileInfo source) =>
        IsStampFresh(copy, source) && IsClean(new FileInfo(copy));

    /// <summary>Whether the copy's bytes are already clean, memoised per path, size and write time,
    /// so an unchanged file is read only once.</summary>
    private bool IsClean(FileInfo made)
    {
        // The token changes whenever the copy's path, size or write time does, so a rewritten copy
        // is read again.
        var token = string.Create(CultureInfo.InvariantCulture, $"{made.FullName}|{made.Length}|{made.LastWriteTimeUtc.Ticks}");
        if (_clean.TryGetValue(token, out var cached))
        {
            return cached;
        }

        bool clean;
        try
        {
            // Reading the whole file is the cost this memo avoids paying twice for one version.
            clean = PhotographLocationStripper.CheckForMetadata(File.ReadAllBytes(made.FullName)) == PhotographMetadataCheck.Clean;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A copy that cannot be read cannot be served either.
            return false;
        }

        // A negative verdict is memoised as well, so a copy that is not clean stays unserved by
        // the freshness check until the file changes.
        _clean[token] = clean;
        return clean;
    }

    private static void TryStamp(string copy, DateTime lastWriteUtc)
    {
        try
        {
            // The copy's write time is set equal to the source's, and IsStampFresh measures
            // freshness against exactly that.
            File.SetLastWriteTimeUtc(copy, lastWriteUtc);
        }
        catch (IOException)
        {
            // A missing stamp only means the copy is converted again next open.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>A source's identity: its full path plus its size and write time. Editing the source
    /// changes the identity, so a remembered answer cannot go stale.</summary>
    private static string Identity(FileInfo source) =>
        string.Create(CultureInfo.InvariantCulture, $"{source.FullName}|{source.Length}|{source.LastWriteTimeUtc.Ticks}");

    /// <summary>Finds the backend's conversion script: in the configured backend directory, or —
    /// after the backend scripts are ensured — in the runtime's scripts directory.</summary>
    private string? ResolveScript(out IProcessRunner? processRunner, out IPythonRuntime? runtime)
    {
        processRunner = null;
        runtime = null;
        try
        {
            // All three delegates are invoked in one place, so a throwing provider falls into the
            // catch below.
            var options = _options();
            processRunner = _processRunner();
            runtime = _runtime();
            if (options is null || processRunner is null || runtime is null)
            {
                return null;
            }

            // A script in the configured backend directory takes precedence and avoids ensuring
            // the runtime's scripts.
            var path = Path.Combine(options.BackendDirectory, ScriptName);
            if (File.Exists(path))
            {
                return path;
            }

            // The scripts must be ensured before the runtime's scripts directory is searched.
            runtime.EnsureBackendScripts();

            // No scripts directory reported means no script; a path that is given but lacks the
            // file also yields null.
            var data = runtime.Resolve(RuntimeComponent.Backend).ScriptsDirectory;
            if (!string.IsNullOrEmpty(data))
            {
                path = Path.Combine(data, ScriptName);
                return File.Exists(path) ? path : null;
            }

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        {
            // A bad backend layout is, to this reader, a source it cannot draw.
            return null;
        }
    }

    /// <summary>Removes the scratch directory; a failure to clean up leaves litter, not a
    /// fault.</summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // The recursive delete removes the map and any output that was not moved.
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
