/*
 * A set the image viewer pages through: the photograph at each index and the reviewing actions the
 * viewer hands back to the set (choose, take out, favourite, correct), with Commit when it closes.
 */
namespace DradeDor.Controls;

public interface IImageViewerSet
{
	/// <summary>How many photographs the set holds.</summary>
	int Count { get; }

	/// <summary>The photograph at <paramref name="index"/>, as the set stands now.</summary>
	ImageViewerPhotograph At(int index);

	/// <summary>Toggles training on the photograph; a refusal's words, or null.</summary>
	string? Choose(int index);

	/// <summary>Toggles the removal mark; false when nothing changed.</summary>
	bool Remove(int index);

	/// <summary>Toggles the favourite mark.</summary>
	void Favourite(int index);

	/// <summary>Corrects the photograph's shot and facing; the report to show, or null.</summary>
	string? Correct(int index, PhotographTrait shot, PhotographTrait? facing);

	/// <summary>The viewer closes: the set lands what was chosen.</summary>
	void Commit();
}

/// <summary>A set whose photographs the viewer can offer to sharpen.</summary>
public interface IImageViewerSharpening
{
	/// <summary>The sharpening state of the photograph at <paramref name="path"/>, or null when none is offered.</summary>
	PhotographSharpen? SharpenOf(string path);

	/// <summary>Makes the sharpened copy and answers the new state.</summary>
	Task<PhotographSharpen?> MakeSharpenedAsync(string path);

	/// <summary>Waits for a sharpened copy already being made.</summary>
	Task<PhotographSharpen?> WhenMadeAsync(string path);

	/// <summary>Whether training takes the sharpened copy in place of the original.</summary>
	void ChooseSharpened(string path, bool sharpened);
}
