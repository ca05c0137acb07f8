/*
 * What the tools' download has put on disk outside the environment being built (the package cache
 * uv fills before unpacking): the growth since the component began, never less than nothing. A
 * measure made For a component reads the runtime root around its environment folder.
 */
using Calletec.Runtime;
using Calletec.Runtime.Manifest;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>Measures the tools' download by what it leaves on disk.</summary>
internal sealed class ToolsDownloadMeasure
{
    private readonly string? _root;
    private readonly string? _environment;
    private long _outsideAtStart;

    private ToolsDownloadMeasure(string? root, string? environment)
    {
        _root = root;
        _environment = environment;
    }

    /// <summary>How much the bytes outside the environment grew since the component began.</summary>
    public static long Growth(long outsideNow, long outsideAtStart) => Math.Max(0L, outsideNow - outsideAtStart);

    /// <summary>A measure of the component's install: its environment folder and the runtime root above it.</summary>
    public static ToolsDownloadMeasure For(IPythonRuntime runtime, RuntimeComponent component)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        try
        {
            string environment = runtime.Resolve(component).EnvironmentDirectory;
            // The environments stand at <runtime root>/envs/<component>.
            string? root = Path.GetDirectoryName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(environment)));
            return new ToolsDownloadMeasure(root, environment);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException or NotSupportedException)
        {
            return new ToolsDownloadMeasure(null, null);
        }
    }

    /// <summary>Whether the install's folders are known, so there is something to read.</summary>
    public bool CanMeasure => !string.IsNullOrWhiteSpace(_root) && !string.IsNullOrWhiteSpace(_environment);

    /// <summary>Takes the baseline: what lies outside the environment now.</summary>
    public void Begin()
    {
        var (root, environment) = Sizes();
        _outsideAtStart = root - environment;
    }

    /// <summary>The bytes the install has brought so far: the environment, or the growth beside it when larger.</summary>
    public long Read()
    {
        var (root, environment) = Sizes();
        return Math.Max(environment, Growth(root - environment, _outsideAtStart));
    }

    private (long Root, long Environment) Sizes()
    {
        if (!CanMeasure)
            return (0, 0);
        long environment = Bytes(_environment!);
        long root = Bytes(_root!);
        return (Math.Max(root, environment), environment);
    }

    private static long Bytes(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
                return 0;
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            return new DirectoryInfo(folder).EnumerateFiles("*", options).Sum(file => file.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
