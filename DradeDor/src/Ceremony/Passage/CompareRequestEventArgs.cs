using System.Collections.Generic;

namespace DradeDor.Ceremony.Passage;

/// <summary>The compare view's request for this ceremony's sample images.</summary>
public readonly record struct CompareSample(int PromptIndex, CompareEpoch Epoch);

/// <summary>
/// Carries the Passage napkin's compare requests to the <c>WorkspaceShell</c> — the
/// host that knows this ceremony's own checkpoint (<c>CompareView.axaml.cs</c>).
/// The napkin never holds the checkpoint path itself; the request names the prompt
/// and epoch to show, and the shell adds its own <c>checkpointPath</c> to the
/// <c>pick-compare-samples</c> call.
/// </summary>
public sealed class CompareRequestEventArgs(
    IReadOnlyList<CompareSample> Samples) : System.EventArgs
{
    /// <summary>Which prompts and epochs to show.</summary>
    public IReadOnlyList<CompareSample> Samples { get; } = Samples;
}
