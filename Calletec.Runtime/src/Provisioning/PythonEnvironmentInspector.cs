/*
 * Inspects a provisioned environment by asking its own interpreter: the interpreter prints its
 * version and every installed distribution as one JSON line. The stamp is read from the file the
 * recorder writes in the environment directory. An environment whose interpreter is missing, will not
 * start or fails to answer counts as not provisioned (null).
 */
using System.Diagnostics;
using System.Text.Json;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Resolution;

namespace Calletec.Runtime.Provisioning;

/// <summary>
/// Runs the environment's interpreter with an inline script, parses the last line of its output as
/// JSON into the version and package map, and adds the recorded stamp. A missing interpreter, one
/// that cannot start, a nonzero exit, empty output or JSON of the wrong shape each return null
/// through the non-nullable signature.
/// </summary>
public sealed class PythonEnvironmentInspector : IEnvironmentInspector
{
    /// <summary>
    /// Prints one object: "python" as major.minor.micro and "packages" mapping each named
    /// distribution to its version; a distribution with no Name is skipped, and of two with the
    /// same name the later one wins.
    /// </summary>
    private const string InspectScript =
        "import json, sys, importlib.metadata as m; " +
        "print(json.dumps({'python': '%d.%d.%d' % sys.version_info[:3], " +
        "'packages': {d.metadata['Name']: d.version for d in m.distributions() if d.metadata['Name']}}))";

    public async Task<InstalledEnvironment> InspectAsync(
        RuntimeComponent component,
        ResolvedEnvironment resolved,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        if (!File.Exists(resolved.InterpreterPath))
        {
            return null!;
        }

        var start = new ProcessStartInfo(resolved.InterpreterPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add(InspectScript);
        // Keys from the resolved environment replace the inherited values of the same name.
        foreach (var (key, value) in resolved.EnvironmentVariables)
        {
            start.Environment[key] = value;
        }

        string output;
        try
        {
            using var process = Process.Start(start)!;
            // Both streams are drained while the child runs so a full pipe cannot block it;
            // standard error is read and discarded.
            var reading = process.StandardOutput.ReadToEndAsync(cancellationToken);
            _ = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            output = await reading.ConfigureAwait(false);
            if (process.ExitCode != 0)
            {
                return null!;
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The interpreter file exists but the process could not be started.
            return null!;
        }

        // Only the last non-empty line is parsed, so earlier printed lines do not break it;
        // TrimEntries also drops a trailing carriage return.
        var line = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        if (line is null)
        {
            return null!;
        }

        try
        {
            using var document = JsonDocument.Parse(line);
            var packages = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var package in document.RootElement.GetProperty("packages").EnumerateObject())
            {
                packages[package.Name] = package.Value.GetString() ?? string.Empty;
            }

            return new InstalledEnvironment(
                document.RootElement.GetProperty("python").GetString() ?? string.Empty,
                packages,
                EnvironmentDigestRecorder.ReadRecorded(resolved));
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // GetProperty throws KeyNotFoundException for a missing key, and GetString or
            // EnumerateObject throw InvalidOperationException for the wrong value kind.
            return null!;
        }
    }
}
