/*
 * The app's one image viewer slot as its callers see it: the view model on show, the change
 * signal the window follows, and the two ways to open it (a lone picture, or a set at an index).
 */
using DradeDor.Controls;

namespace DradeDor.Viewer;

public interface IImageViewer
{
	/// <summary>The viewer on show, or null when it is closed.</summary>
	ImageViewerViewModel? Current { get; }

	/// <summary>Raised on the UI dispatcher whenever Current changes.</summary>
	event EventHandler? Changed;

	/// <summary>Opens one picture alone, with its caption.</summary>
	void Show(string path, string caption);

	/// <summary>Opens a set at <paramref name="index"/>, to page through.</summary>
	void Show(IImageViewerSet walk, int index);

	/// <summary>Closes the viewer.</summary>
	void Close();
}
