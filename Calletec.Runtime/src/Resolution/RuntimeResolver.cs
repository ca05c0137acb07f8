using System.Runtime.InteropServices;
using Calletec.Runtime.Manifest;

namespace Calletec.Runtime.Resolution;

public sealed class RuntimeResolver : IRuntimeResolver
{
    private readonly RuntimeOptions _options;

    public RuntimeResolver(RuntimeOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    public ResolvedEnvironment Resolve(RuntimeComponent component)
    {
        var environment = SelfContainedEnvironment(_options.RuntimeRoot);
        var scriptsDirectory = BackendScripts.DirectoryFor(component, _options.RuntimeRoot);

        if (_options.DevInterpreters.TryGetValue(component, out var devInterpreter)
            && !string.IsNullOrWhiteSpace(devInterpreter))
        {
            var devDirectory = Path.GetDirectoryName(devInterpreter) ?? devInterpreter;
            return new ResolvedEnvironment(component, devInterpreter, devDirectory, environment, IsDevMode: true, scriptsDirectory);
        }

        var directory = Path.Combine(_options.RuntimeRoot, "envs", component.WireName());
        var interpreter = Path.Combine(directory, InterpreterSubPath());
        return new ResolvedEnvironment(component, interpreter, directory, environment, IsDevMode: false, scriptsDirectory);
    }

    /// <summary>
    /// The process environment every managed child runs under: the toolchain keeps its whole
    /// visible state under the app's own root &#8212; its cache and its standing Python root, then
    /// nothing on the machine but a managed build, so a project's own pin or an interpreter left
    /// on PATH can never drive an environment's sync &#8212; and UTF-8 IO so non-ASCII
    /// prompts and paths survive a console codepage.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SelfContainedEnvironment(string runtimeRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeRoot);

        return new Dictionary<string, string>(StandardEnvironment(), StringComparer.Ordinal)
        {
            ["UV_CACHE_DIR"] = Path.Combine(runtimeRoot, "uv-cache"),
            ["UV_PYTHON_INSTALL_DIR"] = Path.Combine(runtimeRoot, "uv-python"),
            ["UV_PYTHON_PREFERENCE"] = "only-managed"
        };
    }

    /// <summary>
    /// The environment every Python child runs under &#8212; with or without the toolchain's
    /// cache and Python roots above it &#8212; because a console codepage decides how the runtime
    /// prints its JSON, and copying files rather than hardlinking them works on every filesystem.
    /// </summary>
    public static IReadOnlyDictionary<string, string> StandardEnvironment()
        => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["PYTHONUTF8"] = "1",
            ["PYTHONIOENCODING"] = "utf-8",
            ["UV_LINK_MODE"] = "copy"
        };

    private static string InterpreterSubPath()
        => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? Path.Combine("Scripts", "python.exe")
            : Path.Combine("bin", "python");
}
