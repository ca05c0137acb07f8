/*
 * When a close-up copy is worth cropping and when one is already made: the copy has to tighten
 * the frame on the face, must not be in the set already, and must not have been declined before
 * (a declined copy is remembered by its stem in the draft's taken-out set).
 */
using Calletec.Core.Evaluation;
using DradeDor.Wizard.FolderBrowsing;

namespace DradeDor.Wizard;

/// <summary>The rules for close-up copies.</summary>
public static class CropCopyRule
{
    private static StringComparer PathComparer =>
        BackendPhotographReader.PlatformFoldsCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>A present photograph whose advised crop tightens the frame on the face.</summary>
    public static bool IsWorthTaking(DraftImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return !image.IsMissing && IdealCropCalculator.Advise(image.Analysis) is { Tightens: true };
    }

    /// <summary>Whether the set already holds the copy at <paramref name="predicted"/>.</summary>
    public static bool AlreadyInSet(IEnumerable<string> paths, string predicted)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return paths.Contains(predicted, PathComparer);
    }

    /// <summary>Whether the copy at <paramref name="predicted"/> was declined before.</summary>
    public static bool WasTakenOut(IReadOnlySet<string> takenOut, string predicted)
    {
        ArgumentNullException.ThrowIfNull(takenOut);
        return Path.GetFileNameWithoutExtension(predicted) is { Length: > 0 } stem && takenOut.Contains(stem);
    }

    /// <summary>The paths in the set that are close-up copies of other photographs in it.</summary>
    public static IReadOnlySet<string> CloseUpCopyPaths(IEnumerable<DraftImage> images, ICropCopyService cropper)
    {
        ArgumentNullException.ThrowIfNull(images);
        ArgumentNullException.ThrowIfNull(cropper);
        var list = images.ToList();
        var inSet = new HashSet<string>(list.Select(i => i.Path), PathComparer);
        var copies = new HashSet<string>(PathComparer);
        foreach (var image in list)
        {
            if (cropper.PredictedCropPath(image) is { } predicted && inSet.Contains(predicted))
            {
                copies.Add(predicted);
            }
        }
        return copies;
    }
}

/// <summary>The record of a repaired photograph.</summary>
public static class RepairedRecord
{
    /// <summary>
    /// The photograph's record with the repaired copy as its prepared copy. Its reading and the
    /// person's choices stay, so the scores still describe the photograph.
    /// </summary>
    public static DraftImage Replacing(DraftImage current, FixedImage result)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(result);
        return new DraftImage(current.Analysis, current.Evaluation)
        {
            PreparedPath = result.Analysis.Path,
            FrameSource = current.FrameSource,
            FramingOverride = current.FramingOverride,
            FacingOverride = current.FacingOverride,
            Choice = current.Choice,
            Include = current.Include,
            IsFavourite = current.IsFavourite,
            Caption = current.Caption,
            IsMissing = current.IsMissing,
        };
    }
}
