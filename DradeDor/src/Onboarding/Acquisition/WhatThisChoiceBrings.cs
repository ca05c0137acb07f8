/*
 * What one answer to "where does the training run" brings onto this machine: the model files it
 * stages (every downloadable artifact, less the base weights where ComputeIntentModelPresence says
 * they stay off this machine), the runtime components it installs (RuntimeComponentsHere), their
 * bytes, and the free-space lines a drive is measured against for it. One reckoning that the
 * download page, the machine check and the settings all read.
 */
using System.Globalization;
using Calletec.Core.Training;
using Calletec.Infrastructure.Models;
using Calletec.Runtime.Manifest;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>What a choice of where training runs brings onto this machine.</summary>
public sealed class WhatThisChoiceBrings
{
    private WhatThisChoiceBrings(IReadOnlyList<ModelArtifactDescriptor> artifacts, IReadOnlyList<RuntimeComponent> components, bool keepsNoBaseWeights)
    {
        Artifacts = artifacts;
        RuntimeComponents = components;
        KeepsNoBaseWeights = keepsNoBaseWeights;
        ArtifactBytes = artifacts.Sum(artifact => Math.Max(0, artifact.ExpectedLength));
        RuntimeBytes = RuntimeComponentsHere.BytesFor(components);
    }

    /// <summary>What <paramref name="intent"/> brings from <paramref name="registry"/> onto a machine that can (or cannot) host CUDA.</summary>
    public static WhatThisChoiceBrings For(IModelRegistry registry, ComputeIntent intent, bool machineCanHostCuda)
    {
        ArgumentNullException.ThrowIfNull(registry);
        bool keepsNoBaseWeights = ComputeIntentModelPresence.SkipsBaseWeightsHere(intent, machineCanHostCuda);
        var artifacts = registry.Artifacts
            .Where(artifact => artifact.IsDownloadable && (!keepsNoBaseWeights || !BaseWeights.Is(artifact)))
            .ToList();
        return new WhatThisChoiceBrings(artifacts, RuntimeComponentsHere.For(intent, machineCanHostCuda), keepsNoBaseWeights);
    }

    /// <summary>The model files this choice downloads here.</summary>
    public IReadOnlyList<ModelArtifactDescriptor> Artifacts { get; }

    /// <summary>The runtime components this choice installs here.</summary>
    public IReadOnlyList<RuntimeComponent> RuntimeComponents { get; }

    /// <summary>Whether the base weights stay off this machine.</summary>
    public bool KeepsNoBaseWeights { get; }

    /// <summary>The bytes of the model files this choice downloads.</summary>
    public long ArtifactBytes { get; }

    /// <summary>What the runtime components take on disk.</summary>
    public long RuntimeBytes { get; }

    /// <summary>Everything this choice brings: the runtime and the model files.</summary>
    public long BytesComing => ArtifactBytes + RuntimeBytes;

    /// <summary>The working room kept free beside what comes: less where nothing large is unpacked here.</summary>
    public long MarginBytes => KeepsNoBaseWeights ? AcquisitionFootprint.CloudOnlyMarginBytes : AcquisitionFootprint.WorkingMarginBytes;

    /// <summary>Whether this choice stages <paramref name="artifact"/> on this machine.</summary>
    public bool Stages(ModelArtifactDescriptor artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        return !KeepsNoBaseWeights || !BaseWeights.Is(artifact);
    }

    /// <summary>The free bytes a drive needs before <paramref name="remainingBytes"/> more model bytes come: the runtime too unless it is in, and the margin.</summary>
    public long PreflightBytes(long remainingBytes, bool toolsAreIn) =>
        Math.Max(0, remainingBytes) + (toolsAreIn ? 0 : RuntimeBytes) + MarginBytes;

    /// <summary>The minimum and comfortable free space a drive is measured against for this choice; models already here count as in.</summary>
    public DriveSpaceLines SpaceLines(bool toolsAreIn, bool modelsAreIn = false)
    {
        long minimum = PreflightBytes(modelsAreIn ? 0 : ArtifactBytes, toolsAreIn);
        return new DriveSpaceLines(minimum, minimum + MarginBytes);
    }

    /// <summary>The size this choice brings, as said to the person ("about 40 GB"), without the runtime when it is already taken in.</summary>
    public string SpokenInstallSize(bool taking) => ByteSize.About(taking ? ArtifactBytes : BytesComing);

    /// <summary>The size still to install, the runtime left out when it is already in.</summary>
    public string SpokenInstall(bool runtimeIsIn) => SpokenInstallSize(runtimeIsIn);

    /// <summary>
    /// A note when the download plan moves fewer bytes than this choice brings (part of it is already
    /// here); null when there is no plan or nothing differs.
    /// </summary>
    public string? DownloadDifferenceNote(bool runtimeIsIn, long? planBytes)
    {
        long bringing = runtimeIsIn ? ArtifactBytes : BytesComing;
        if (planBytes is not { } plan || plan >= bringing)
        {
            return null;
        }

        return string.Create(
            CultureInfo.InvariantCulture,
            $"{ByteSize.About(bringing - plan)} of it is already on this computer, so {ByteSize.About(plan)} comes over the connection.");
    }
}
