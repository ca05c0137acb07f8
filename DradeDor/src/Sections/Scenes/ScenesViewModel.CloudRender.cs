/*
 * Decides whether a render goes to the cloud and starts it: it returns early without starting a
 * job when the cloud path is off, no tier is chosen, the chosen tier is missing from the fetched
 * list, or hashing the likeness fails. Otherwise it builds the render request and its cloud input,
 * asks the cost question and only then starts the job. A separate class gives the image viewer a
 * fixed list of pictures and resolves each one to the screen's live record before it is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Templates;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Controls;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Scenes.Views;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Sections.Scenes;

public sealed partial class ScenesViewModel : ObservableObject, IDisposable, ICalletecCloudQualitySpeedHost, IScreenWithSteps
{
    /// <summary>
    /// When written as JSON, the optional members are left out if they are null rather than written
    /// as null.
    /// </summary>
    internal sealed record CalletecCloudRenderInput(
        int SelectedPhotoCount,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SignUpCountry = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Dictionary<string, string>? Parameters = null);

    private enum LedgerEnd
    {
        Complete,
        Stop,
        Fail,
        Clear,
    }

    private enum TiersRead
    {
        NotYet,
        Served,
        NoneServed,
        CouldNotRead,
    }

    /// <summary>
    /// Start the render on the chosen cloud tier once the cost is confirmed. A null result means the cloud
    /// did not take the job.
    /// </summary>
    private async Task<(CalletecCloudJobStartResult? Started, CalletecCloudCostAsk.Answer Answer)> TryStartCalletecCloudRenderAsync(
        RenderSubmission submission,
        CancellationToken cancellationToken)
    {
        // Every early exit pairs a null start with Confirmed, so the caller reads it as no cloud
        // job rather than as the user declining.
        if (_calletecJobStarter is null || !OffersCalletecCloudOnScenes || !IsCalletecCloudOnHere || _calletecTierCatalog is null)
        {
            return (null, CalletecCloudCostAsk.Answer.Confirmed);
        }

        string? tierId = _calletecTierSelection?.SelectedTierId;
        if (string.IsNullOrEmpty(tierId))
        {
            return (null, CalletecCloudCostAsk.Answer.Confirmed);
        }

        IReadOnlyList<CalletecCloudTier> tiers = await _calletecTierCatalog.GetTiersAsync(cancellationToken).ConfigureAwait(true);
        // Tier ids are compared ignoring case, against the list fetched just now rather than the
        // one in use when the tier was picked.
        if (!tiers.Any(t => string.Equals(t.TierId, tierId, StringComparison.OrdinalIgnoreCase)))
        {
            // An empty list is taken as the tiers being unreadable, so the selection is kept; a
            // non-empty list without the tier means it is gone, so the selection falls back to
            // local and the screen refreshes.
            LastCloudRefusal = tiers.Count > 0 ? CloudTierGoneCopy(tierId) : CloudTiersUnavailableCopy;
            if (tiers.Count > 0)
            {
                _calletecTierSelection!.SetLocal();
                await RefreshCalletecCloudScenesAsync(cancellationToken).ConfigureAwait(true);
            }

            return (null, CalletecCloudCostAsk.Answer.Confirmed);
        }

        (string, long)? likeness = await HashLikenessAsync(submission.Checkpoint, cancellationToken).ConfigureAwait(true);
        if (likeness is null)
        {
            return (null, CalletecCloudCostAsk.Answer.Confirmed);
        }

        JobRequest request = BuildRenderRequest(submission, null, null);
        JsonElement input = CalletecCloudRenderInputFor(request, likeness.Value);
        CalletecCloudJobStartRequest start = new()
        {
            Kind = "render",
            TierId = tierId,
            Input = input,
            ArtifactsFor = request,
        };

        CalletecCloudCostAsk.Answer answer = await CalletecCloudCostAsk.AskAsync(
            _calletecJobStarter, _notice, start, "Render", RenderCostWhat, false, cancellationToken).ConfigureAwait(true);
        // Any answer other than Confirmed is handed back with no start, which lets the caller tell
        // a declined cost apart from the early exits.
        if (answer != CalletecCloudCostAsk.Answer.Confirmed)
        {
            return (null, answer);
        }

        // The flag is set before the start is awaited, so it stays true even when the start throws
        // or the cloud refuses the job.
        _calletecCloudStartSent = true;
        CalletecCloudJobStartResult started = await _calletecJobStarter.TryStartAsync(start, cancellationToken).ConfigureAwait(true);
        return (started, answer);
    }
}

/// <summary>
/// The full-size walk over the chosen set.
/// </summary>
internal sealed class ScenesFullSizeWalk(ScenesViewModel screen, IReadOnlyList<SceneImage> pictures) : IImageViewerGallery, IImageViewerSet
{
    public IReadOnlyList<SceneImage> Pictures { get; } = pictures;

    public int Count => Pictures.Count;

    public object Details => screen;

    public IDataTemplate PaneTemplate => ScenesFullSizeDetails.PaneTemplate;

    public IDataTemplate BarTemplate => ScenesFullSizeDetails.BarTemplate;

    public ImageViewerPicture Picture(int index)
    {
        // Indexes go through the screen's live record, so path, lines and size reflect the current
        // state rather than the list captured when the walk was created.
        SceneImage record = screen.LiveRecordOf(Pictures[index]);
        string faces = record.LikenessLine + record.SubjectSuffix;
        string whose = record.SceneLine;
        // A blank scene line is passed on as null rather than as empty text.
        return new ImageViewerPicture(record.DisplayPath, faces, string.IsNullOrWhiteSpace(whose) ? null : whose, record.PixelSize);
    }

    public void Shown(int index) => screen.ShownAtFullSize(this, screen.LiveRecordOf(Pictures[index]));

    public bool StandsInItsPlace(int index) => screen.WellShows(Pictures[index]);

    /// <summary>
    /// Tells the screen that this walk's viewer has closed.
    /// </summary>
    public void Commit() => screen.ClosedAtFullSize(this);
}
