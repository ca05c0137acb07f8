/*
 * Fills a finished-scene store with one portrait picture before the Scenes view model exists, then
 * builds the view model and opens that picture at full size. The two tests then drive Regenerate
 * and Delete on the open scene.
 */
using Calletec.Infrastructure.Journal;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.Scenes;

namespace DradeDor.Tests.Scenes;

/// <summary>The full-size details' Regenerate and Delete, on a picture the screen restored from its store (and holds in hand).</summary>
public sealed class SceneFullSizeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("scenes-fullsize-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private (ScenesViewModel Scenes, JsonLinesFinishedSceneStore Store, string Picture) AScreenWithAPortraitAtFullSize()
    {
        // The checkpoint path is never read here, so the test creates no file at it.
        var run = new TrainedRun("ohwx", Path.Combine(_root, "ana.safetensors"), "Ana", DateTimeOffset.UnixEpoch)
        {
            Descriptor = "woman", LikenessKey = "7f3c", LikenessId = "7f3c",
        };
        var picture = Path.Combine(_root, "scene-1.png");
        File.WriteAllBytes(picture, [0x89, 0x50, 0x4E, 0x47]);
        var paths = new AppDataPaths(_root);
        var store = new JsonLinesFinishedSceneStore(paths);
        // The remembered scene keeps the scene text and the shape name "Portrait" in their own
        // fields, apart from the full prompt. Those fields are what Regenerate is expected to put
        // back into the form.
        store.Remember(new SceneImage(picture, "ohwx woman, on a beach at dusk", false, "Ana", "woman", new TrainedRunOption(run).MadeOn,
            "on a beach at dusk", "Portrait", "Standard", DateTimeOffset.UnixEpoch, LikenessId: "7f3c"));
        var scenes = new ScenesViewModel(new InlineUiDispatcher(), new SceneGallery(), finishedScenes: store,
            trainedRuns: new OneRun(run), appDataPaths: paths);
        // The picture is in hand straight after construction, which shows the view model recalls
        // its store when it is built. Assert.Single proves that only this picture is visible and
        // also hands it to the open command.
        Assert.Equal(picture, scenes.PictureInHand?.Path);
        scenes.OpenSceneAtFullSizeCommand.Execute(Assert.Single(scenes.VisibleImages));
        return (scenes, store, picture);
    }

    [Fact]
    public void Regenerate_puts_the_open_pictures_scene_and_frame_back_in_the_form()
    {
        var (scenes, _, _) = AScreenWithAPortraitAtFullSize();
        // The form is changed first to another scene and the Square shape, so the test can tell
        // that the values after Regenerate came from the open picture.
        scenes.Scene = "in a dim library";
        scenes.Shape = SceneShapeOption.All.First(shape => shape.Name == "Square");

        // Regenerate must also return the screen to the scene step, close the full-size view and
        // post RegenerateFilledCopy as the latest status.
        scenes.RegenerateCommand.Execute(scenes.OpenScene);

        Assert.Equal("on a beach at dusk", scenes.Scene);
        Assert.Equal("Portrait", scenes.Shape.Name);
        Assert.True(scenes.IsSceneStep);
        Assert.Null(scenes.OpenScene);
        Assert.Equal(ScenesViewModel.RegenerateFilledCopy, scenes.Status.Latest?.Message);
    }

    [Fact]
    public void Delete_asked_and_answered_removes_the_picture_from_the_disk_the_store_and_the_shelf()
    {
        var (scenes, store, picture) = AScreenWithAPortraitAtFullSize();

        // Deleting takes two steps: asking names the open scene, and the confirmation takes no
        // argument, so it acts on the scene that was asked about. Afterwards the file, the store
        // entry and the visible image must all be gone.
        scenes.AskDeleteSceneCommand.Execute(scenes.OpenScene);
        scenes.ConfirmDeleteSceneCommand.Execute(null);

        Assert.False(File.Exists(picture));
        Assert.Empty(store.Recall());
        Assert.Empty(scenes.VisibleImages);
        Assert.Null(scenes.OpenScene);
    }
}
