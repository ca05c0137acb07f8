/*
 * Lets a set of plain pictures stand in where the viewer expects a reviewable set: the viewer
 * pages through IImageViewerSet, and the explicit members below turn each picture from Picture
 * into a photograph record and answer every reviewing action by doing nothing.
 */
using Avalonia.Controls.Templates;

namespace DradeDor.Controls;

/// <summary>A set for an <see cref="ImageViewer"/> to page through that holds plain pictures
/// rather than photographs under review. It hands back a picture to show and learns which one is on
/// screen; the reviewing actions of <see cref="IImageViewerSet"/> do nothing here.</summary>
public interface IImageViewerGallery : IImageViewerSet
{
	/// <summary>Whatever the gallery shows in the viewer's details area.</summary>
	object Details { get; }

	/// <summary>The template the viewer draws a pane with.</summary>
	IDataTemplate PaneTemplate { get; }

	/// <summary>The template the viewer draws its bar with.</summary>
	IDataTemplate BarTemplate { get; }

	/// <summary>The picture at <paramref name="index"/>.</summary>
	/// <param name="index">Zero-based position in the gallery.</param>
	ImageViewerPicture Picture(int index);

	/// <summary>The viewer has put the picture at <paramref name="index"/> on screen.</summary>
	void Shown(int index);

	/// <summary>Whether the picture at <paramref name="index"/> sits where it belongs.</summary>
	bool StandsInItsPlace(int index);

	/// <summary>
	/// An implementer supplies only Picture; this wraps its result so that the viewer gets the same
	/// kind of record it gets from a reviewable set.
	/// </summary>
	ImageViewerPhotograph IImageViewerSet.At(int index)
	{
		var picture = Picture(index);
		// A gallery picture carries no verdict, correction, marks or framing; only its path,
		// caption and size come across.
		return new(
			picture.Path,
			picture.Caption,
			null,
			false,
			false,
			false,
			null,
			false,
			false,
			false,
			null,
			null,
			null,
			picture.PixelSize,
			false
		);
	}

	/// <summary>
	/// Choosing gives no value and removing reports false, so the viewer learns that nothing was
	/// chosen or removed.
	/// </summary>
	string? IImageViewerSet.Choose(int index) => null;

	bool IImageViewerSet.Remove(int index) => false;

	void IImageViewerSet.Favourite(int index)
	{
	}

	/// <summary>
	/// Correcting returns an empty string and changes nothing.
	/// </summary>
	string IImageViewerSet.Correct(int index, PhotographTrait shot, PhotographTrait facing) => string.Empty;
}
