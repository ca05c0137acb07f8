/*
 * Exercises the image viewer view model and the slot that owns it, using two in-memory doubles.
 * NoImages returns no bitmap, so nothing is read from disk. ReviewSet keeps each Train, Set aside
 * and Take out choice in plain arrays that the tests read back. Each test opens a view model
 * through Open, with a no-op close callback and an inline dispatcher. It then drives zoom, paging
 * or choices and checks both the view model's state and what reached the set.
 */
using Avalonia.Media;
using DradeDor.Controls;
using DradeDor.Navigation;
using DradeDor.Viewer;

namespace DradeDor.Tests;

/// <summary>The image viewer's rules: zoom steps, paging through a set, the Train / Set aside /
/// Take out choice handed back to the set, and the set's commit on close.</summary>
public sealed class ViewerTests
{
	/// <summary>
	/// Loader that always yields a null image, so the view model runs without any file behind the
	/// paths.
	/// </summary>
	private sealed class NoImages : IOriginalImageLoader
	{
		public Task<IImage?> LoadAsync(string path, CancellationToken cancellationToken) => Task.FromResult<IImage?>(null);
	}

	/// <summary>A review set whose photographs all train until told otherwise.</summary>
	private sealed class ReviewSet(int count, string? refusal = null) : IImageViewerSet
	{
		/// <summary>
		/// Indexed by photograph position; every photograph starts as training, and each Choose
		/// flips its entry.
		/// </summary>
		public readonly bool[] Training = Enumerable.Repeat(true, count).ToArray();
		public readonly bool[] Removing = new bool[count];
		public int Commits;

		public int Count => count;

		public ImageViewerPhotograph At(int index) =>
			new($"/photos/{index}.jpg", $"Photograph {index}", WillTrain: Training[index], CanChoose: true,
				CanRemove: true, IsRemoving: Removing[index]);

		public string? Choose(int index)
		{
			// Refuses only the move from set aside back to train, and only when a refusal text was
			// given; the flag stays false and the text is returned in place of null.
			if (refusal is not null && !Training[index])
			{
				return refusal;
			}
			Training[index] = !Training[index];
			return null;
		}

		public bool Remove(int index)
		{
			// Remove toggles, so a second call restores the photograph; it always reports success.
			Removing[index] = !Removing[index];
			return true;
		}

		public void Favourite(int index)
		{
		}

		public string? Correct(int index, PhotographTrait shot, PhotographTrait? facing) => null;

		/// <summary>
		/// Counted so a test can check that the set is committed exactly once.
		/// </summary>
		public void Commit() => Commits++;
	}

	private static ImageViewerViewModel Open(IImageViewerSet set, int index = 0) =>
		new(set, index, () => { }, new NoImages(), new InlineUiDispatcher());

	[Fact]
	public void Zoom_steps_from_fit_through_the_magnified_range_and_back()
	{
		using var view = Open(new ReviewSet(1));
		Assert.True(view.IsFitted);

		view.ZoomIn();
		// From fit, the first step in lands on 100% and the next on 150%.
		Assert.Equal((true, 100d, "100%"), (view.IsZoomed, view.Magnification, view.MagnificationLabel));
		view.ZoomIn();
		Assert.Equal(150d, view.Magnification);
		// 450 is past the top of the range, so the setter clamps it to 400.
		view.Magnification = 450;
		Assert.Equal(400d, view.Magnification);

		// From 130, one step out reaches fit rather than a lower magnified level, and Show fit
		// then cannot run.
		view.Magnification = 130;
		view.ZoomOut();
		Assert.True(view.IsFitted);
		Assert.Equal(ImageViewerViewModel.FitLabel, view.MagnificationLabel);
		Assert.False(view.ShowFitCommand.CanExecute(null));
	}

	[Theory]
	[InlineData(93d, true, 100d)]
	[InlineData(97d, false, 100d)]
	[InlineData(250d, false, 250d)]
	public void The_magnifier_slider_fits_below_its_midpoint(double slider, bool fitted, double magnification)
	{
		using var view = Open(new ReviewSet(1));
		// Two steps in put the view at 150% before the slider is moved.
		view.ZoomIn();
		view.ZoomIn();

		// At 93, below the midpoint, the view fits and reports 100 as its magnification; at 97 it
		// zooms at 100; at 250 it magnifies by that value.
		view.MagnifierValue = slider;

		Assert.Equal(fitted, view.IsFitted);
		Assert.Equal(magnification, view.Magnification);
	}

	[Fact]
	public void Paging_steps_through_the_set_and_stops_at_its_ends()
	{
		var set = new ReviewSet(3);
		using var view = Open(set);
		Assert.False(view.PreviousCommand.CanExecute(null));

		// Zoomed in first, so paging is shown to work from a magnified view too.
		view.ZoomIn();
		view.Next();
		Assert.Equal(("2 of 3", "/photos/1.jpg"), (view.Position, view.Path));
		view.Next();
		Assert.False(view.NextCommand.CanExecute(null));
		// Next on the last photograph leaves the position at 3 of 3.
		view.Next();
		Assert.Equal("3 of 3", view.Position);

		view.Previous();
		Assert.Equal("/photos/1.jpg", view.Path);
	}

	[Fact]
	public void Set_aside_and_take_out_are_handed_to_the_set()
	{
		var set = new ReviewSet(2);
		using var view = Open(set, 1);

		view.SetAside();
		Assert.False(set.Training[1]);
		Assert.Equal(PhotographChoice.SetAside, view.Choice);

		view.TakeOut();
		Assert.True(set.Removing[1]);
		Assert.Equal(PhotographChoice.TakeOut, view.Choice);
		Assert.True(view.ChosenOption.IsChosen);

		// Train undoes both earlier choices: the removal is toggled back and training is turned on
		// again.
		view.TrainOnThis();
		Assert.Equal((false, true), (set.Removing[1], set.Training[1]));
		Assert.Equal(PhotographChoice.Train, view.Choice);
	}

	[Fact]
	public void A_refusal_from_the_set_keeps_the_photograph_aside_and_is_shown_on_train()
	{
		var set = new ReviewSet(1, refusal: "The set already holds the most a run takes.");
		using var view = Open(set);
		view.SetAside();

		// The set refuses, so the choice stays Set aside and the refusal text is kept on the view
		// and in the tip of the first choice.
		view.TrainOnThis();

		Assert.Equal(PhotographChoice.SetAside, view.Choice);
		Assert.Equal("The set already holds the most a run takes.", view.ChoiceRefusal);
		Assert.Contains(view.Choices[0].Tip!.Lines, line => line.Text == view.ChoiceRefusal);
	}

	[Fact]
	public void The_viewer_slot_opens_a_set_and_closing_commits_it_once()
	{
		var set = new ReviewSet(2);
		var viewer = new ImageViewer(new InlineUiDispatcher(), images: new NoImages());
		var changes = 0;
		viewer.Changed += (_, _) => changes++;

		viewer.Show(set, 1);
		Assert.Equal("/photos/1.jpg", viewer.Current!.Path);
		// The view model is closed and then the slot, yet the set is committed only once, and
		// Changed fires twice in all across the show and the closes.
		viewer.Current.Close();
		viewer.Close();

		Assert.Null(viewer.Current);
		Assert.Equal(1, set.Commits);
		Assert.Equal(2, changes);
	}
}
