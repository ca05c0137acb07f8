/*
 * Finds a backend script by name, first in the configured backend directory and then in the
 * runtime's bundled scripts for the CUDA training component, and deletes files without letting a
 * failure escape.
 */
using System.IO;
using Calletec.Infrastructure.Pipeline;
using Calletec.Runtime;
using Calletec.Runtime.Manifest;

namespace Calletec.Worker;

/// <summary>
/// Resolving and deleting a backend script — the worker's "find this step's Python file and put it back
/// afterwards" mechanism. Kept apart from <see cref="CudaDeviceGate"/>.
/// </summary>
internal static class WorkerBackendScript
{
    public static string? ResolveScript(string scriptName, PipelineOptions options, IPythonRuntime runtime)
    {
        // Any exception from the lookups, including from the runtime, turns into null, so a caller
        // sees the same result as for a script that is not found.
        try
        {
            // A checkout wins, so the script beside the backend is still what gets run during
            // development and every test keeps seeing exactly what it always saw.
            var beside = Path.Combine(options.BackendDirectory, scriptName);
            if (File.Exists(beside))
                return beside;

            // Ensure the runtime's bundled scripts first, then resolve them.
            runtime.EnsureBackendScripts();
            // This is reached only when the checkout has no copy, so the runtime is asked to
            // ensure its scripts only then.
            var directory = runtime.Resolve(RuntimeComponent.Backend).ScriptsDirectory;
            if (!string.IsNullOrEmpty(directory))
            {
                beside = Path.Combine(directory, scriptName);
                if (File.Exists(beside))
                    return beside;
            }

            // Null when neither location holds the file.
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void TryDelete(string path)
    {
        try
        {
            // Deleting a path that does not exist does not throw, so only failures such as a file
            // still held open reach the catch.
            File.Delete(path);
        }
        catch (Exception)
        {
            // The file can still be held open briefly, or is already gone; leaving it behind is not a
            // reason to fail the job.
        }
    }
}
