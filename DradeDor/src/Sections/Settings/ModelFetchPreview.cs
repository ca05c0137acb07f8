/*
 * Works out what fetching all models would transfer, by reading the registry and the data root
 * without changing anything. An empty plan comes back when there is no registry or the models root
 * is blank. Preview first drops artifacts that cannot be downloaded or that the operator's stored
 * choice does not stage. It then asks ReadArtifact to judge each remaining file on the drive,
 * using length, digest and receipt. Absent and drifted files add to the count and the bytes,
 * staged files are skipped, and unchecked files are counted separately so the plan can say why
 * nothing was fetched.
 */
using System;
using System.IO;
using Calletec.Infrastructure.Models;

namespace DradeDor.Sections.Settings;

/// <summary>
/// What one all models press is about to transfer and leave behind: the bytes on the wire, the models it brings,
/// and whether it stands over a reading that was not true.
/// </summary>
/// <param name="Bytes">The sum of the artifacts' declared lengths — the download, not the net over the disk once replacements and
/// unreadable readings are taken out.</param>
/// <param name="Count">The models that would arrive.</param>
/// <param name="Replaces">Whether a file of the same path is already there and the press would replace it.</param>
/// <param name="Unchecked">Models that are on the drive but whose reading cannot be audited — no receipt that describes the file to
/// judge its digest against. These are left alone rather than re-downloaded blind, and the number is said so the silence does not
/// claim the models were checked.</param>
public sealed record ModelFetchPlan(long Bytes, int Count, bool Replaces, int Unchecked = 0)
{
    /// <summary>The download measured the way an operator would say it.</summary>
    public string SpokenSize => Onboarding.Acquisition.ByteSize.About(Bytes);

    /// <summary>What the plan states it intends to bring: the download.</summary>
    public string WillBringFigure => SpokenSize;

    /// <summary>What the button's tooltip promises of a press: the download it stages.</summary>
    public string DownloadNowFigure => SpokenSize;

    /// <summary>True when there is nothing for all models to fetch.</summary>
    public bool IsEmpty => Count == 0;

    /// <summary>
    /// True when there is nothing at all to answer about: no model that would arrive and no reading that could not be audited.
    /// A plan with only unchecked models still stands — an operator who asked and got silence deserves to know why.
    /// </summary>
    public bool NothingToDo => Count == 0 && Unchecked == 0;
}

/// <summary>What the all models press will do, answered so the press can be refused rather than quietly obeyed.</summary>
public interface IModelFetchPreview
{
    /// <summary>
    /// The download the press is about to ask for: every artifact the catalogue offers that the storage root does not hold whole.
    /// </summary>
    ModelFetchPlan Preview();
}

/// <summary>
/// Reads the data root and the registry to say what all models would transfer. Reads only — this is the decision laid out
/// before the download happens, not the fetch itself.
/// </summary>
public sealed class ModelFetchPreview : IModelFetchPreview
{
    /// <summary>
    /// May be null, in which case Preview always returns an empty plan.
    /// </summary>
    private readonly IModelRegistry? _models;
    private readonly Onboarding.Acquisition.IDataRootStore _dataRoot;
    private readonly Onboarding.Acquisition.IComputeIntentStore? _intent;

    /// <param name="intent">
    /// What the operator asked for. What the stored choice brings is read from the same interpretation the wizard's own preview
    /// and completion use, so the number a modal speaks of and then fetches are the same number.
    /// </param>
    public ModelFetchPreview(IModelRegistry? models, Onboarding.Acquisition.IDataRootStore dataRoot, Onboarding.Acquisition.IComputeIntentStore? intent = null)
    {
        // Only the data root is required; the registry and the intent store may both be absent.
        ArgumentNullException.ThrowIfNull(dataRoot);
        _models = models;
        _dataRoot = dataRoot;
        _intent = intent;
    }

    /// <summary>
    /// A model is "already there" only when what stands where it will go can be shown to be the intended object; a stage of the
    /// wrong length or digest is replaced, never counted.
    /// </summary>
    public ModelFetchPlan Preview()
    {
        // The root is read on every call, so a data root changed after construction is picked up
        // by the next Preview.
        string? modelsRoot = _dataRoot.Current?.ModelsRoot;
        if (_models is null || string.IsNullOrWhiteSpace(modelsRoot))
        {
            // With no registry or no usable root this plan has Count 0 and Unchecked 0, so
            // NothingToDo is true.
            return new ModelFetchPlan(0, 0, false);
        }

        long bytes = 0;
        int count = 0;
        bool replaces = false;
        int unchecked_ = 0;
        // Each artifact ends in exactly one outcome: skipped, already staged, unchecked, or
        // counted toward the download.
        foreach (ModelArtifactDescriptor artifact in _models.Artifacts)
        {
            // Without an intent store every downloadable artifact is a candidate; with one, only
            // those the stored choice stages are considered.
            if (!artifact.IsDownloadable)
            {
                continue;
            }

            // what fetching would bring is only what the operator chose, read through the same interpretation the wizard uses.
            if (_intent is not null && _models is not null
                && !Onboarding.Acquisition.WhatThisChoiceBrings.For(_models, _intent.Current, machineCanHostCuda: true).Stages(artifact))
            {
                continue;
            }

            // A reading the drive refuses is absent rather than a throw out of the press.
            string destination = Path.Combine(modelsRoot, artifact.FileName);
            // ReadArtifact answers Absent when the drive throws an IO or access error, so an
            // unreadable file counts toward the download.
            ArtifactReading reading = ReadArtifact(modelsRoot, artifact, destination);
            if (reading == ArtifactReading.Staged)
            {
                continue;
            }

            if (reading == ArtifactReading.Unchecked)
            {
                // it is on the drive, but whether it stands whole is a question the data cannot answer. Counted apart from the
                // download so the gate opens on genuine work, and so the operator is told what the button saw.
                unchecked_++;
                continue;
            }

            // Absent and Drifted both reach here. For example, a missing 100-byte artifact and a
            // 250-byte artifact of the wrong length on disk give Count 2, Bytes 350 and Replaces
            // true.
            count++;
            // An artifact with no declared length adds nothing, so Bytes can be lower than what
            // the transfer actually carries.
            bytes += artifact.ExpectedLength;
            // True when a wrong-length or drifted file already sits at the destination.
            replaces |= File.Exists(destination);
        }

        return new ModelFetchPlan(bytes, count, replaces, unchecked_);
    }

    /// <summary>
    /// Preview handles Absent and Drifted the same way; only Staged and Unchecked are kept out of
    /// the download.
    /// </summary>
    private enum ArtifactReading { Absent, Staged, Drifted, Unchecked }

    /// <summary>
    /// Answers a receipt whose digest disagrees with the catalogue as <see cref="ArtifactReading.Drifted"/>, and a file with no
    /// receipt that describes it as <see cref="ArtifactReading.Unchecked"/>.
    /// </summary>
    private static ArtifactReading ReadArtifact(string modelsRoot, ModelArtifactDescriptor artifact, string destination)
    {
        long actual;
        try
        {
            // Both the existence check and the length read sit inside the try, so a file that
            // vanishes or is locked between them still answers Absent.
            if (!File.Exists(destination))
            {
                return ArtifactReading.Absent;
            }

            actual = new FileInfo(destination).Length;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return ArtifactReading.Absent;
        }

        // a stage whose length is not the declared one has never existed as a whole model, so it is not "already there".
        if (artifact.ExpectedLength is { } whole && actual != whole)
        {
            // For example, a declared length of 4,000,000,000 against 1,200,000,000 on disk gives
            // Absent, and the file is counted for download.
            return ArtifactReading.Absent;
        }

        // without a digest the length is all there is to judge by.
        if (string.IsNullOrEmpty(artifact.ExpectedSha256))
        {
            // This is also reached when no length is declared, so then mere presence counts as
            // staged.
            return ArtifactReading.Staged;
        }

        // the receipt, not a re-hash, is how the digest is spoken: a receipt that describes the file speaks for the hash it
        // carries; one that does not leaves the reading unchecked.
        StagedModelReceipt? receipt = StagedModelReceipt.TryRead(modelsRoot, artifact.FileName);
        // The receipt is asked about the measured length with no digest. The digests are
        // compared case-insensitively, so upper- and lower-case hex agree.
        return receipt is not null && receipt.Describes(actual, actualSha256: null)
            ? (string.Equals(receipt.Sha256, artifact.ExpectedSha256, StringComparison.OrdinalIgnoreCase)
                ? ArtifactReading.Staged
                : ArtifactReading.Drifted)
            : ArtifactReading.Unchecked;
    }
}
