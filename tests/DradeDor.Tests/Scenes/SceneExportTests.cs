/*
 * Checks that FileSceneExport copies a scene into a folder the user picks, and that it reports a
 * refusal instead of a path when the copy is not made. The first test builds the exporter over a
 * cutout whose runtime, process, options and model-locator factories all return null, so the
 * transparent format has nothing to cut with. The second test checks that an existing file with
 * the same name is left as it was.
 */
using Calletec.Infrastructure.Pipeline;
using Calletec.Infrastructure.Processes;
using Calletec.Runtime;
using DradeDor.Sections.Scenes;
using DradeDor.Wizard;

namespace DradeDor.Tests.Scenes;

public sealed class SceneExportTests : IDisposable
{
    /// <summary>
    /// A temporary folder per test holds the source picture and the "out" folder the exports go to.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("scene-export-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task A_png_copy_lands_in_the_chosen_folder_and_a_transparent_one_is_refused_without_the_cutout()
    {
        var picture = Path.Combine(_folder, "scene.png");
        // These bytes only need to be compared: the plain export is checked byte for byte against
        // them and is never decoded.
        await File.WriteAllBytesAsync(picture, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        var image = new SceneImage(picture, "ana at the sea", IsFirstScene: false);
        // The screen exports through the program's cutout, which here finds no runtime or script.
        var cutout = new BackendSceneCutout(() => (IProcessRunner?)null, () => (IPythonRuntime?)null, () => (PipelineOptions?)null, () => (IStagedModelLocator?)null);
        var export = new FileSceneExport(cutout);
        var elsewhere = Path.Combine(_folder, "out");

        // A plain export to another folder must keep the source's file name and reproduce its
        // bytes exactly.
        var png = await export.ExportAsync(image, elsewhere, SceneExportFormat.Png);
        Assert.False(png.Refused);
        Assert.Equal(Path.Combine(elsewhere, "scene.png"), png.ExportedPath);
        Assert.Equal(await File.ReadAllBytesAsync(picture), await File.ReadAllBytesAsync(png.ExportedPath!));

        // Here the target path equals the source path itself, and the export must refuse it with
        // SameFolderRefusal.
        var same = await export.ExportAsync(image, _folder, SceneExportFormat.Png);
        Assert.Equal(FileSceneExport.SameFolderRefusal, same.Refusal);

        // With no cutout available, the transparent export must be refused and report no
        // transparent background, leaving the out folder holding only the earlier plain copy.
        var clear = await export.ExportAsync(image, elsewhere, SceneExportFormat.TransparentPng);
        Assert.Equal(FileSceneExport.CutoutUnavailableRefusal, clear.Refusal);
        Assert.False(clear.TransparentBackground);
        Assert.Single(Directory.GetFiles(elsewhere));
    }

    [Fact]
    public async Task A_different_file_of_the_same_name_in_the_chosen_folder_is_left_as_it_was()
    {
        var picture = Path.Combine(_folder, "scene.png");
        await File.WriteAllBytesAsync(picture, [0x89, 0x50, 0x4E, 0x47, 1, 2, 3]);
        // The out folder already holds a different scene.png. The export, built without a cutout
        // and called with the default format, must refuse and leave those three bytes untouched.
        var elsewhere = Directory.CreateDirectory(Path.Combine(_folder, "out")).FullName;
        var theirs = Path.Combine(elsewhere, "scene.png");
        await File.WriteAllBytesAsync(theirs, [9, 9, 9]);

        var result = await new FileSceneExport().ExportAsync(new SceneImage(picture, "ana at the sea", IsFirstScene: false), elsewhere);

        Assert.True(result.Refused);
        Assert.Equal([9, 9, 9], await File.ReadAllBytesAsync(theirs));
    }
}
