namespace DradeDor.Controls;

/// <summary>A picture as a gallery names it: the file to read, the caption under it, an optional
/// second line, and its pixel size when the source knows it.</summary>
public sealed record ImageViewerPicture(
	string Path,
	string Caption,
	string? Subcaption = null,
	Avalonia.Size? PixelSize = null
);
