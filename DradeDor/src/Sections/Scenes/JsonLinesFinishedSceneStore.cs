/*
 * Keeps finished scenes as JSON lines in scenes/finished.jsonl under the app data root: one line
 * per picture, appended when it is remembered. Forgetting deletes the picture, then rewrites the
 * file without the path's lines, staged beside it and moved over it. A line that cannot be read is skipped.
 */
using System.IO;
using System.Text.Json;
using Calletec.Infrastructure.Journal;
using DradeDor.Serialization;

namespace DradeDor.Sections.Scenes;

/// <summary>The finished-scene store, as a JSON-lines file.</summary>
public sealed class JsonLinesFinishedSceneStore : IFinishedSceneStore
{
    public const string FileName = "finished.jsonl";

    private static readonly JsonSerializerOptions LineOptions = new(AppJson.Options) { WriteIndented = false };

    private readonly string _path;
    private readonly Lock _gate = new();

    public JsonLinesFinishedSceneStore(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _path = Path.Combine(paths.Root, "scenes", FileName);
    }

    public IReadOnlyList<FinishedScene> Recall()
    {
        lock (_gate)
        {
            if (!File.Exists(_path)) return [];
            var scenes = new List<FinishedScene>();
            foreach (var line in File.ReadLines(_path))
            {
                if (Read(line) is { } scene) scenes.Add(scene);
            }
            return scenes;
        }
    }

    public bool Remember(SceneImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, AppJson.SerializeOptions(FinishedScene.Of(image), LineOptions) + "\n");
            return true;
        }
    }

    public SceneForgetResult ForgetScene(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        lock (_gate)
        {
            try
            {
                // The picture leaves the disk first: one that cannot be deleted keeps its record.
                if (File.Exists(path)) File.Delete(path);
                if (!File.Exists(_path)) return SceneForgetResult.NotRemembered;
                var kept = new List<string>();
                var found = false;
                foreach (var line in File.ReadLines(_path))
                {
                    if (Read(line) is { } scene && string.Equals(scene.Path, path, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        continue;
                    }
                    if (line.Length > 0) kept.Add(line);
                }
                if (!found) return SceneForgetResult.NotRemembered;
                var staged = _path + ".tmp";
                File.WriteAllLines(staged, kept);
                File.Move(staged, _path, overwrite: true);
                return SceneForgetResult.Forgotten;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return SceneForgetResult.KeptWithoutConfirmedPath;
            }
        }
    }

    private static FinishedScene? Read(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try { return AppJson.DeserializeOptions<FinishedScene>(line, LineOptions); }
        catch (JsonException) { return null; }
    }
}
