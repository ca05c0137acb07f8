namespace Calletec.Infrastructure.Install;

/// <summary>
/// The one place the plan's path and file names are written.
/// Read by both programs — the setup writer, and the main process reporting an
/// interrupted repair or naming an older folder — so they can never drift apart.
/// </summary>
public static class SetupMarkerNames
{
    /// <summary>
    /// The fixed folder the current setup lives in, under the roaming folder.
    /// The writer's destination contract is built around this name.
    /// </summary>
    public const string Folder = "setup";

    /// <summary>
    /// The name of the marker file the setup writer leaves while an
    /// installation is being prepared.
    /// </summary>
    public const string Preparing = ".preparing-ready";
}
