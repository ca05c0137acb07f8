/*
 * Reports scene run outcomes through an activity source and a meter that share one name.
 * RecordOutcome maps a SceneResult to a fixed snake_case label. It writes that label as the
 * scene.result tag on the span, if there is one, and adds one to the outcome counter under the
 * same tag.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace DradeDor.Sections.Scenes;

/// <summary>
/// Scene observability — traces execution and counts outcomes.
/// </summary>
public static class ScenesTelemetry
{
    public static readonly ActivitySource Source = new("Calletec.Scenes");

    private static readonly Meter Meter = new("Calletec.Scenes");

    public static readonly Counter<long> SceneOutcome =
        Meter.CreateCounter<long>("calletec.scene.outcome");

    /// <summary>
    /// Tags the span and the outcome counter with the <c>scene.result</c> name of the result.
    /// </summary>
    public static void RecordOutcome(Activity? span, SceneResult result)
    {
        // Any SceneResult value without its own arm is labelled "faulted", so the tag never comes
        // out empty.
        var label = result switch
        {
            SceneResult.Success     => "success",
            SceneResult.NoPath      => "no_path",
            SceneResult.NoWorker    => "no_worker",
            SceneResult.Failed      => "failed",
            SceneResult.Withheld    => "withheld",
            SceneResult.Blocked     => "blocked",
            SceneResult.Unavailable => "unavailable",
            SceneResult.Refused     => "refused",
            SceneResult.Cancelled   => "cancelled",
            _                       => "faulted",
        };
        // When the span is null the tag is skipped, but the counter below is still incremented.
        span?.SetTag("scene.result", label);
        SceneOutcome.Add(1, new KeyValuePair<string, object?>("scene.result", label));
    }
}
