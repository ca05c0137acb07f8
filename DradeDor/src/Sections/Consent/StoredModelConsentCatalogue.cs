/*
 * Builds the consent rows the Outcomes page shows from a pictured-consent store, leaving out
 * retired records and those still awaiting a start, and gives each row a display name from the
 * optional identity store before falling back to the record's own model name. Faces are found per
 * batch by a short-lived Faces helper. It prefers the latest finished scene with one face in it,
 * and otherwise uses a close-up from the training dataset found beside a run's checkpoint. The
 * Changed event hooks the store and identity store when the first handler arrives and unhooks them
 * when the last one leaves, all under one lock. Voice checks and deletion go to LikenessVoice with
 * the app data paths.
 */
namespace DradeDor.Sections.Consent;

using DradeDor.Likeness;
using DradeDor.Sections.Scenes;
using DradeDor.Sections.Retirement;
using Calletec.Core.Captions;
using Calletec.Core.Common;
using Calletec.Core.Consent;
using Calletec.Core.Project;
using Calletec.Core.Training;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Journal;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>The Outcomes page's catalogue: every training run this computer knows of, from its own
/// records, with whether its likeness may be voiced.</summary>
public sealed class StoredModelConsentCatalogue(
    IPicturedConsentStore store,
    TimeProvider? clock = null,
    ILikenessIdentityStore? identities = null,
    IAppDataPaths? paths = null,
    IFinishedSceneStore? scenes = null,
    ITrainedRuns? runs = null) : IModelConsentCatalogue
{
    /// <summary>
    /// Guards _changed and the hooking of upstream events together, so two threads adding the first
    /// handler at once cannot subscribe to the store twice.
    /// </summary>
    private readonly object _gate = new();

    private EventHandler? _changed;

    public IReadOnlyList<ModelConsentRow> List()
    {
        ArgumentNullException.ThrowIfNull(store);
        // A record shows only while it has no retirement time and is not awaiting a start; each
        // survivor becomes a row through Row.
        return [.. store.List().Where(static record => record.RetiredAtUtc is null && !record.AwaitsStart).Select(Row)];
    }

    /// <inheritdoc/>
    public IReadOnlyDictionary<string, string> FacesOf(IReadOnlyCollection<string> likenessIds)
    {
        ArgumentNullException.ThrowIfNull(likenessIds);
        // A new Faces is made for each call, so its scene list and close-up cache last only for
        // this batch, and a later call reads the scenes again.
        var faces = new Faces(scenes, runs);
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var id in likenessIds)
        {
            // A repeated id is looked up once, and an id with no face is left out of the result
            // rather than mapped to null.
            if (!found.ContainsKey(id) && faces.For(id) is { } face)
            {
                found.Add(id, face);
            }
        }
        return found;
    }

    /// <inheritdoc/>
    public event EventHandler? Changed
    {
        add
        {
            lock (_gate)
            {
                // The upstream events are hooked only when going from no handlers to one, which
                // keeps a single subscription however many handlers are added.
                if (_changed is null)
                {
                    store.Changed += OnStoreChanged;
                    if (identities is not null)
                    {
                        identities.Renamed += OnRenamed;
                    }
                }
                _changed += value;
            }
        }
        remove
        {
            lock (_gate)
            {
                _changed -= value;
                // Once the last handler is gone, the upstream events are unhooked, so the store
                // and identity store hold no reference back to this catalogue while nobody
                // listens.
                if (_changed is null)
                {
                    store.Changed -= OnStoreChanged;
                    if (identities is not null)
                    {
                        identities.Renamed -= OnRenamed;
                    }
                }
            }
        }
    }

    /// <inheritdoc/>
    public ModelConsentRow? Withdraw(string likenessId)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(likenessId);
        // The withdrawal time comes from the injected clock, or the system clock when none was
        // given; a null from the store is passed back as null.
        var updated = store.Withdraw(likenessId, (clock ?? TimeProvider.System).GetUtcNow());
        return updated is null ? null : Row(updated);
    }

    /// <inheritdoc/>
    public bool DeleteVoice(string likenessId)
    {
        return LikenessVoice.Delete(paths, likenessId);
    }

    public bool HasVoice(string likenessId)
    {
        return LikenessVoice.Exists(paths, likenessId);
    }

    private void OnStoreChanged(object? sender, EventArgs e) => Raise();
    private void OnRenamed(object? sender, LikenessRenamedEventArgs e) => Raise();

    private void Raise()
    {
        // The handler is copied under the lock but invoked outside it, so a handler that adds or
        // removes handlers cannot block on _gate.
        EventHandler? handler;
        lock (_gate)
        {
            handler = _changed;
        }

        handler?.Invoke(this, EventArgs.Empty);
    }

    private ModelConsentRow Row(PicturedConsentRecord record)
    {
        // The name is chosen in this order: the identity store's name, then the record's
        // ModelName, then "Unnamed likeness". For example, a record with no likeness id and the
        // ModelName "Ana" shows "Ana".
        var named = string.IsNullOrWhiteSpace(record.LikenessId) ? null : identities?.NameOf(record.LikenessId);
        return new ModelConsentRow(
            ModelName: !string.IsNullOrWhiteSpace(named)
                ? named
                : string.IsNullOrWhiteSpace(record.ModelName) ? "Unnamed likeness" : record.ModelName,
            PersonPictured: record.PersonPictured,
            Consent: record.WithdrawnAtUtc is null ? PicturedConsentStatus.Given : PicturedConsentStatus.Withdrawn,
            TrainedAt: record.TrainedAt,
            LikenessId: record.LikenessId,
            GivenAtUtc: record.RecordedAtUtc,
            WithdrawnAtUtc: record.WithdrawnAtUtc,
            CoversVoice: PicturedConsentPolicy.PermitsVoice(record));
    }

    /// <summary>Finds one likeness's face wherever either place kept it, for this computer's Outcomes page
    /// and nothing else: a picture someone looked at, or, when there is none, the dataset the model learnt
    /// from, which already holds the close-up framing the composer writes beside every face.</summary>
    private sealed class Faces(IFinishedSceneStore? scenes, ITrainedRuns? runs)
    {
        private const string DatasetFolder = "dataset";

        /// <summary>A checkpoint is a file; the project and its dataset sit beside it, up to three folders up.</summary>
        private const int LikenessFolderDepth = 3;

        /// <summary>
        /// Keyed by dataset path, ignoring case. A null result is stored too, so several runs
        /// sharing a dataset with no close-up scan it only once.
        /// </summary>
        private readonly Dictionary<string, string?> _closeUps = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Filled on first use by Pictures and kept for the life of this Faces.
        /// </summary>
        private IReadOnlyList<FinishedScene>? _pictures;

        public string? For(string likenessId)
        {
            // A blank id gives no face; otherwise a scene picture wins, and the training close-up
            // is tried only when there is none.
            return string.IsNullOrWhiteSpace(likenessId)
                ? null : SceneFace(likenessId) ?? TrainingCloseUp(likenessId);
        }

        private static string? DatasetOf(string checkpoint, string likenessId)
        {
            // Starts at the checkpoint's own folder and climbs at most three levels: for
            // root/a/b/c/model, it tries c, then b, then a.
            var folder = Path.GetDirectoryName(checkpoint);
            for (var depth = 0; depth < LikenessFolderDepth && !string.IsNullOrEmpty(folder);
                folder = Path.GetDirectoryName(folder), depth++)
            {
                var document = ProjectDocumentIn(folder);
                if (document is null)
                {
                    continue;
                }
                // The first folder holding a project document decides the result. A shared legacy
                // folder, or a project naming a different likeness, ends the search with null
                // instead of climbing further.
                if (LikenessKeys.IsSharedLegacyFolder(folder) || !NamesLikeness(document, likenessId))
                {
                    return null;
                }

                // The dataset's own name shifts with the app's, so ask rather than guess; the first
                // to exist is the one the run wrote.
                foreach (var name in new[] { "_calletec", "_lorastudio" })
                {
                    var dataset = Path.Combine(folder, name, DatasetFolder);
                    if (Directory.Exists(dataset))
                    {
                        return dataset;
                    }
                }
                return null;
            }
            return null;
        }

        private static string? ProjectDocumentIn(string folder)
        {
            // The first file name that exists, in this order, is taken as the project document.
            foreach (var name in new[] { "project.calletec.json", "project.lorastudio.json" })
            {
                var candidate = Path.Combine(folder, name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        private static bool NamesLikeness(string document, string likenessId)
        {
            try
            {
                // A missing or empty id never matches, and the match ignores case. A document that
                // fails to parse counts as not naming the likeness, while read errors go up to
                // TrainingCloseUp's catch.
                var id = LikenessProject.FromJson(File.ReadAllText(document))?.Id;
                return id is { Length: > 0 } && string.Equals(id, likenessId, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>The picture beside a caption, in whichever format the trainer read it as.</summary>
        private static string? PictureBeside(string stem)
        {
            // When several formats exist for one stem, the order of
            // TrainerPhotographFormats.Collected decides which file is returned.
            foreach (var format in TrainerPhotographFormats.Collected)
            {
                if (File.Exists(stem + format))
                {
                    return stem + format;
                }
            }
            return null;
        }

        /// <summary>The first picture in a dataset the composer captioned close-up, read from its caption.</summary>
        private static string? CloseUpIn(string dataset)
        {
            // Captions are read in ordinal file-name order, so the same dataset always yields the
            // same picture. The framing marker is matched ignoring case, and a caption whose
            // picture file is missing is passed over.
            var marker = CaptionComposer.FramingText(Framing.Closeup);
            foreach (var caption in Directory.EnumerateFiles(dataset, "*.txt")
                .Order(StringComparer.Ordinal))
            {
                if (File.ReadAllText(caption).Contains(marker, StringComparison.OrdinalIgnoreCase)
                    && PictureBeside(Path.Combine(dataset, Path.GetFileNameWithoutExtension(caption))) is { } image)
                {
                    return image;
                }
            }
            return null;
        }

        /// <summary>The latest finished picture of the likeness with exactly one face in frame.</summary>
        private string? SceneFace(string likenessId)
        {
            FinishedScene? chosen = null;
            foreach (var scene in Pictures())
            {
                // The >= lets a later scene in the list win a tie. A missing RenderedAt counts as
                // MinValue, so any dated scene beats an undated one.
                if (string.Equals(scene.LikenessId, likenessId, StringComparison.OrdinalIgnoreCase)
                    && scene.FaceCount == 1 && !string.IsNullOrWhiteSpace(scene.Path)
                    && (chosen is null || (scene.RenderedAt ?? DateTimeOffset.MinValue)
                        >= (chosen.RenderedAt ?? DateTimeOffset.MinValue)))
                {
                    chosen = scene;
                }
            }
            return chosen?.Path;
        }

        private IReadOnlyList<FinishedScene> Pictures()
        {
            if (_pictures is null)
            {
                try
                {
                    // A read failure is cached as an empty list, so it is not retried within this
                    // Faces.
                    _pictures = scenes?.Recall() ?? [];
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                    _pictures = [];
                }
            }
            return _pictures;
        }

        private string? TrainingCloseUp(string likenessId)
        {
            if (runs is null)
            {
                return null;
            }

            // Runs of this likeness are tried newest first by MadeUtc; the first one that yields a
            // close-up wins.
            foreach (var run in runs.Runs.Where(run => string.Equals(run.LikenessId, likenessId,
                    StringComparison.OrdinalIgnoreCase)).OrderByDescending(static run => run.MadeUtc))
            {
                // A file error on one run skips only that run, and the next older run is tried.
                try
                {
                    var dataset = DatasetOf(run.CheckpointPath, likenessId);
                    if (dataset is null)
                    {
                        continue;
                    }
                    if (!_closeUps.TryGetValue(dataset, out var image))
                    {
                        image = CloseUpIn(dataset);
                        _closeUps[dataset] = image;
                    }
                    if (image is not null)
                    {
                        return image;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or ArgumentException or NotSupportedException)
                {
                }
            }
            return null;
        }
    }
}
