using System.Collections.Generic;
using Avalonia;

namespace DradeDor.Controls;

/// <summary>
/// One photograph offered to the image viewer — its file and the caption its
/// thumbnail is labelled with, together with the details shown about it and
/// the actions offered for it.
/// </summary>
/// <param name="Path">The photograph's file.</param>
/// <param name="Caption">The caption shown for the photograph.</param>
/// <param name="Verdict">The validator's account of the photograph, or null
/// when none is known.</param>
/// <param name="WillTrain">True when training uses the photograph.</param>
/// <param name="CanChoose">True when the viewer may keep the photograph.</param>
/// <param name="CanRemove">True when the viewer may remove the photograph.</param>
/// <param name="Correction">The correction of the photograph's reading, or
/// null where none applies.</param>
/// <param name="IsRemoving">True while the photograph is being removed.</param>
/// <param name="IsFavourite">True when the photograph is shown as a
/// favourite.</param>
/// <param name="CanFavourite">True when the viewer may set the photograph
/// favourite.</param>
/// <param name="FaceCentre">Where the photograph's face was found, or null when
/// none is known.</param>
/// <param name="Framings">The framings measured for the photograph, or null
/// when none were measured.</param>
/// <param name="Faces">Where every face in the photograph was found, or null
/// when none are known.</param>
/// <param name="PixelSize">The photograph's decoded width and height, in
/// pixels, or null when not known.</param>
/// <param name="IsMissing">True when the photograph's file could not be
/// read.</param>
public sealed record ImageViewerPhotograph(
    string Path,
    string Caption,
    PhotographVerdict? Verdict = null,
    bool WillTrain = false,
    bool CanChoose = false,
    bool CanRemove = false,
    PhotographCorrection? Correction = null,
    bool IsRemoving = false,
    bool IsFavourite = false,
    bool CanFavourite = false,
    Point? FaceCentre = null,
    IReadOnlyList<PhotographFramingExample>? Framings = null,
    IReadOnlyList<Rect>? Faces = null,
    Size? PixelSize = null,
    bool IsMissing = false);
