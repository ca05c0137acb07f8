/*
 * Marks the own-key RunPod route as retired, with one sentence shown to the owner, a check of the
 * selected provider id, and an exception carrying that sentence. IsTheRoad answers false for a
 * null store or when the selected id equals the Hostinger id exactly, by ordinal comparison. Any
 * other id answers true.
 */
using System;
using Calletec.Infrastructure.RunPod;

namespace Calletec.Infrastructure.Cloud;

/// <summary>
/// Sending work to a RunPod account with the owner's own keys has been retired.
/// </summary>
public static class OwnKeyRunPodRoad
{
    /// <summary>
    /// The sentence the owner sees wherever that retired road would have been taken.
    /// </summary>
    public const string RetiredSentence = "Calletec no longer sends work to a RunPod account with your own keys. Train and render on this computer, or turn on Calletec Cloud in Cloud GPU.";

    /// <summary>Whether the chosen cloud provider is one other than Hostinger.</summary>
    public static bool IsTheRoad(ICloudGpuProviderChoiceStore providers)
        => providers is not null && !string.Equals(providers.SelectedProviderId, CloudProviderIds.Hostinger, StringComparison.Ordinal);
}

/// <summary>
/// Marker for the retired own-key RunPod road.
/// </summary>
public sealed class OwnKeyRunPodRoadRetired;

/// <summary>
/// Thrown when work would be sent to a RunPod account with the owner's own keys.
/// </summary>
public sealed class OwnKeyRunPodRoadRetiredException : InvalidOperationException
{
    /// <summary>
    /// The parameterless form uses RetiredSentence as its message, so callers need not repeat it.
    /// </summary>
    public OwnKeyRunPodRoadRetiredException()
        : base(OwnKeyRunPodRoad.RetiredSentence)
    {
    }

    public OwnKeyRunPodRoadRetiredException(string message)
        : base(message)
    {
    }

    public OwnKeyRunPodRoadRetiredException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
