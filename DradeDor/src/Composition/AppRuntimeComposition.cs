/*
 * Where the runtime (Python environments, uv) lives: under the chosen data root, or under the
 * default data root until one is chosen. The host's RuntimeOptions and the settings' tools
 * maintenance read it from here, so both look in the same folder.
 */
using DradeDor.Diagnostics;
using DradeDor.Onboarding.Acquisition;

namespace DradeDor.Composition;

/// <summary>The runtime root of the current data root.</summary>
public static class AppRuntimeComposition
{
    /// <summary>The current data root's runtime folder; the default data root's when none is chosen yet.</summary>
    public static string RuntimeRootFor(IDataRootStore? dataRoot) =>
        dataRoot?.Current?.RuntimeRoot ?? Path.Combine(FileCrashSink.DefaultDataRoot(), "runtime");
}
