/*
 * Persists render-duration samples as one JSON line each and folds them back into per-class
 * averages. Append drops non-render durations and hands the serialized line to
 * CrossProcessJsonLines. Read streams every line, parses it, and uses Bucket to route it to the
 * first-frame or marginal dictionary. It skips classes outside RenderCostClasses.All and feeds one
 * Accumulator per class. The two dictionaries are then merged by class into a RenderCostReading,
 * and nothing is cached: each Read recomputes from the whole file.
 */
using System.Text.Json;
using Calletec.Core.Rendering;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Serialization;
using Calletec.Infrastructure.Storage;

namespace Calletec.Infrastructure.Measurement;

/// <summary>
/// The measured render seconds of each render class, as an append-only JSON-lines file under
/// <see cref="IAppDataPaths.Root"/>.
///
/// File: <c>&lt;root&gt;\measurements\render-cost.jsonl</c>. One record per line, each carrying
/// its own <see cref="RenderCostKind"/> tag, so first-frame and marginal measurements are read
/// independently.
///
/// Appending and reading go through <see cref="CrossProcessJsonLines"/>; a line that cannot be
/// read is counted rather than failing the reading.
/// </summary>
public sealed class JsonLinesRenderCostStore
{
    /// <summary>The subfolder of <see cref="IAppDataPaths.Root"/> the file lives under.</summary>
    public const string FolderName = "measurements";

    /// <summary>The file name.</summary>
    public const string FileName = "render-cost.jsonl";

    // The canonical classes; a sample of any other class never accumulates.
    private static readonly HashSet<RenderCostClass> Canonical = [.. RenderCostClasses.All];

    private readonly string _path;

    /// <summary>Initializes a new instance.</summary>
    /// <param name="paths">The application data layout whose root holds the file.</param>
    public JsonLinesRenderCostStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The path is fixed at construction and every Append and Read uses it, so a changed Root
        // needs a new store.
        _path = Path.Combine(paths.Root, FolderName, FileName);

        // Only the FOLDER is created here, never the file. Best-effort: an unwritable folder
        // disables persistence rather than failing construction.
        var directory = Path.GetDirectoryName(_path);
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        try
        {
            // A failure here is swallowed, so whether later appends succeed depends on the folder
            // existing by the time they run.
            Directory.CreateDirectory(directory);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The file the store reads and appends (for tests and diagnostics).</summary>
    public string FilePath => _path;

    /// <summary>Appends a measured render as one line.</summary>
    /// <remarks>
    /// A non-finite or non-positive duration appends NOTHING: a zero-second return never ran a
    /// render and would otherwise become a measured cost.
    /// </remarks>
    /// <param name="sample">The measurement.</param>
    /// <returns><c>true</c> when the line was written; <c>false</c> for a non-render duration
    /// or a failed write.</returns>
    public bool Append(RenderCostSample sample)
    {
        ArgumentNullException.ThrowIfNull(sample);

        // For example, 0, -1.5, NaN and infinity all return false without touching the file, while
        // 2.5 is serialized and written.
        if (!IsARender(sample.Seconds))
        {
            return false;
        }

        // The whole sample is serialized, including the Kind, Source and ObservedUtc that Read
        // relies on to route and date the line.
        var line = JsonSerializer.Serialize(sample, InfrastructureJsonContext.Default.RenderCostSample);
        return CrossProcessJsonLines.TryAppendLine(_path, line);
    }

    /// <summary>
    /// The current mean, per render class and per measurement kind, with the unreadable-line
    /// count. A missing store is the empty reading — nothing measured.
    /// </summary>
    /// <remarks>
    /// A kind a class has no measurement for is simply absent from it, per class. The reading
    /// is one ordered pass over the lines <see cref="CrossProcessJsonLines.EnumerateLines"/>
    /// yields; only measured samples of a canonical class accumulate.
    /// </remarks>
    public RenderCostReading Read()
    {
        var firstFrame = new Dictionary<RenderCostClass, Accumulator>();
        var marginal = new Dictionary<RenderCostClass, Accumulator>();
        var unreadable = 0;

        foreach (var line in CrossProcessJsonLines.EnumerateLines(_path))
        {
            RenderCostSample? sample;
            try
            {
                sample = JsonSerializer.Deserialize(line, InfrastructureJsonContext.Default.RenderCostSample);
            }
            catch (JsonException)
            {
                // A corrupt line is counted, not passed off as measured — and never sinks the
                // lines around it.
                unreadable++;
                continue;
            }

            // A line that parses to the JSON literal null yields no sample and is counted as
            // unreadable, the same as a corrupt line.
            if (sample is null)
            {
                unreadable++;
                continue;
            }

            // Readable lines that are filtered out here or below, such as a non-measured source or
            // a foreign class, do not raise unreadable. Only parse failures and null lines do.
            var bucket = Bucket(sample, firstFrame, marginal);
            if (bucket is null)
            {
                continue; // not this instrument's measurement — it does not meter this reading.
            }

            // The class is rebuilt from the sample's size and shape names, so it matches only when
            // that pair equals a class in RenderCostClasses.All.
            var costClass = new RenderCostClass(sample.SizeName, sample.ShapeName);
            if (!Canonical.Contains(costClass))
            {
                continue; // a foreign class prices nothing.
            }

            if (!bucket.TryGetValue(costClass, out var accumulator))
            {
                accumulator = new Accumulator();
                bucket[costClass] = accumulator;
            }

            // Lines are folded in file order, but the newest timestamp is kept as a maximum, so an
            // out-of-order line still updates NewestUtc.
            accumulator.Add(sample.Seconds, sample.ObservedUtc);
        }

        var measured = new Dictionary<RenderCostClass, RenderCostForClass>();
        // The union makes a class appear when either kind has samples. For example, three
        // first-frame lines and no marginal line for a class give FirstFrame with Samples 3 and
        // Marginal null.
        foreach (var renderClass in firstFrame.Keys.Union(marginal.Keys))
        {
            measured[renderClass] = new RenderCostForClass(
                firstFrame.TryGetValue(renderClass, out var ff) ? ff.ToSummary() : null,
                marginal.TryGetValue(renderClass, out var mg) ? mg.ToSummary() : null);
        }

        return new RenderCostReading(measured, unreadable);
    }

    /// <summary>
    /// The bucket a sample meters, or none: a foreign source or non-render duration meters
    /// nothing, and a measured sample meters ONLY the instrument its own
    /// <see cref="RenderCostSample.Kind"/> names — an unknown tag meters nothing rather than
    /// first-frame.
    /// </summary>
    private static Dictionary<RenderCostClass, Accumulator>? Bucket(
        RenderCostSample sample,
        Dictionary<RenderCostClass, Accumulator> firstFrame,
        Dictionary<RenderCostClass, Accumulator> marginal)
    {
        if (!string.Equals(sample.Source, "measured", StringComparison.Ordinal))
        {
            return null;
        }

        // Append already refuses these durations, but a line in the file need not have come
        // through Append, so the duration is checked again on reading.
        if (!IsARender(sample.Seconds))
        {
            return null;
        }

        return sample.Kind switch
        {
            RenderCostKind.FirstFrame => firstFrame,
            RenderCostKind.Marginal => marginal,
            _ => null
        };
    }

    // Zero and below are no render; non-finite is no render too.
    private static bool IsARender(double seconds) =>
        double.IsFinite(seconds) && seconds > 0d;

    /// <summary>
    /// Holds running totals for one class and kind. ToSummary is only called on accumulators that
    /// received at least one Add, so the division by _samples never sees zero.
    /// </summary>
    private sealed class Accumulator
    {
        private int _samples;
        private double _sum;
        /// <summary>
        /// The infinite seeds make the first sample both the minimum and the maximum.
        /// </summary>
        private double _min = double.PositiveInfinity;
        private double _max = double.NegativeInfinity;
        private DateTimeOffset _newest = DateTimeOffset.MinValue;

        public void Add(double seconds, DateTimeOffset observedUtc)
        {
            _samples++;
            _sum += seconds;
            _min = Math.Min(_min, seconds);
            _max = Math.Max(_max, seconds);
            if (observedUtc > _newest)
            {
                _newest = observedUtc;
            }
        }

        /// <summary>
        /// For samples 2.0, 4.0 and 6.0 the summary is 3 samples, mean 12 / 3 = 4.0, minimum 2.0
        /// and maximum 6.0.
        /// </summary>
        public RenderCostSummary ToSummary() => new(_samples, _sum / _samples, _min, _max, _newest);
    }
}
