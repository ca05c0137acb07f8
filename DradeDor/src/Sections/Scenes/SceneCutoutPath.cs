/*
 * Where the transparent copy of a picture is written: beside the other exports, named after the
 * picture with a ".cutout.png" ending (what cutout_frame.py writes), so the cutout script and the export agree on one path.
 */
namespace DradeDor.Sections.Scenes;

/// <summary>The path of a picture's transparent copy.</summary>
public static class SceneCutoutPath
{
    /// <summary>The transparent copy of <paramref name="sourcePath"/> in <paramref name="destinationDirectory"/>.</summary>
    public static string For(string sourcePath, string destinationDirectory) =>
        Path.Combine(destinationDirectory, Path.GetFileNameWithoutExtension(sourcePath) + ".cutout.png");
}
