/*
 * Each value is a kind string of the kind IJobRunnerRegistry.Register and TryGet take, and only
 * these have handlers.
 */
namespace Calletec.Infrastructure.Pipeline;

/// <summary>
/// Fixed job kinds this machine can start. The review screen may inspect
/// the wider catalogue but cannot name a handler that does not exist.
/// </summary>
public static class PipelineJobKinds
{
    /// <summary>
    /// Analyze and Prep carry no stated meaning here; these strings are the kind names a runner
    /// must register under.
    /// </summary>
    public const string Analyze = "analyze";
    public const string Prep = "prep";

    /// <summary>
    /// Reads a training set's brightness and crop characteristics and files it under one of
    /// Core's section names. The surface it shows
    /// is Curation.
    /// </summary>
    public const string Curate = "curate";

    /// <summary>Reads a training set's captions from the folder preparing wrote them into; no network.</summary>
    public const string Caption = "caption";

    public const string Frames = "frames";
}
