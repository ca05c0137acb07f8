/*
 * Partial view model for the scene screen. It turns library, renderer and story-guide changes into
 * property-change notifications and command re-checks, moves between steps and posts warning
 * toasts. It also carries rented-card shipping progress onto the dispatcher thread. Each step
 * change recomputes every step's mark from the current step and then refreshes the step bar's
 * visibility flags and command states. Progress reports are dropped once the render generation has
 * moved on or a job id has been assigned.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Navigation;
using DradeDor.Sections.CloudGpu;
using Calletec.Core.Cloud;
using Calletec.Core.Rendering;
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Sections.Scenes;

public sealed partial class ScenesViewModel : ObservableObject, IDisposable, ICalletecCloudQualitySpeedHost,
    IScreenWithSteps
{
    /// <summary>
    /// A set that is always empty and compares case-insensitively, shared rather than allocated for
    /// each use.
    /// </summary>
    private static readonly IReadOnlySet<string> NoRestoredPaths =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rented-card progress stage labels, in the order they are shown.
    /// </summary>
    private static readonly string[] RentedRenderStages =
    [
        "Setting up storage on RunPod",
        "Sending your likeness",
        "Asking RunPod for a card",
        "Card found",
        "Loading Calletec onto the card",
        "Starting Calletec on the card",
        "Making the scene",
        "Bringing your frames back",
        "Removing the storage"
    ];

    /// <summary>
    /// The range [..8] keeps the first eight stages, so only "Removing the storage" is dropped.
    /// </summary>
    private static readonly string[] RentedSessionRenderStages = RentedRenderStages[..8];

    private static readonly string[] LocalRenderStages = ["Making the scene"];

    /// <summary>
    /// Parameter names withheld for cloud renders; they are matched exactly and case-sensitively.
    /// </summary>
    private static readonly HashSet<string> CloudWithheldParameters = new(StringComparer.Ordinal)
    {
        "checkpoint",
        "outDir",
        "mergedCheckpoints",
        "otel.traceparent"
    };

    private static readonly TimeSpan RentedWaitTick = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Every library change refreshes notes, gallery filters, visible images, faces and the step
    /// bar before the Add check below.
    /// </summary>
    private void OnLibraryChanged(object _, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(NoTrainedRunNote));
        OnPropertyChanged(nameof(NoLikenessTitle));
        RefreshGalleryFilterOptions();
        RebuildVisibleImages();
        RefreshLikenessFaces();
        RaiseStepBar();
        // Removals, resets and moves never re-queue the look, and neither does an Add while no
        // look is chosen.
        if (e.Action != NotifyCollectionChangedAction.Add || _look.IsNone)
        {
            return;
        }

        QueueLook(_look);
    }

    private void OnComputeIntentChanged(object _, EventArgs __)
    {
        OnComputeIntentChangedForCalletecCloud();
    }

    /// <summary>
    /// Renderer properties are matched by string name. A busy change refreshes both the state line
    /// and the frame, while a badge change only updates the badge.
    /// </summary>
    private void OnRendererPropertyChanged(object _, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsBusy")
        {
            OnPropertyChanged(nameof(LocalRenderStateLine));
        }

        if (e.PropertyName == "Badge")
        {
            OnPropertyChanged(nameof(MarkBadge));
        }

        if (e.PropertyName is "HasError" or "Error" or "IsBusy")
        {
            RaiseFrame();
        }
    }

    /// <summary>
    /// Choosing the step that is already current returns early, so nothing is re-marked or raised.
    /// </summary>
    internal void GoTo(ScenesStep step)
    {
        if (_step == step)
        {
            return;
        }

        _step = step;
        RaiseStep();
    }

    /// <summary>
    /// Priority order: any gallery image opens Pictures, otherwise a missing likeness opens Frame,
    /// otherwise Scene. With zero images and no likeness chosen, the result is Frame.
    /// </summary>
    private ScenesStep OpeningStep()
    {
        if (_gallery.Images.Count > 0)
        {
            return ScenesStep.Pictures;
        }

        if (!HasLikenessChosen)
        {
            return ScenesStep.Frame;
        }

        return ScenesStep.Scene;
    }

    private void RaiseStep()
    {
        foreach (ScenesStepItem item in Steps)
        {
            item.Mark = item.Step == _step
                ? ScenesStepMark.Current
                : item.Step < _step
                    ? ScenesStepMark.Done
                    : ScenesStepMark.Todo;
        }

        OnPropertyChanged(nameof(Step));
        OnPropertyChanged(nameof(IsFrameStep));
        OnPropertyChanged(nameof(IsSceneStep));
        OnPropertyChanged(nameof(IsPicturesStep));
        OnPropertyChanged(nameof(IsMoreBelowVisible));

        RaiseStepBar();
    }

    /// <summary>
    /// Raises notifications only. The four commands then re-query their CanExecute against the new
    /// state.
    /// </summary>
    private void RaiseStepBar()
    {
        OnPropertyChanged(nameof(HasLikenessChosen));
        OnPropertyChanged(nameof(ShowsNoLikeness));
        OnPropertyChanged(nameof(ShowsFrameChoices));
        OnPropertyChanged(nameof(ShowsNoLikenessState));
        OnPropertyChanged(nameof(HasPicturesToShow));
        OnPropertyChanged(nameof(ShowsNewLikenessButton));
        OnPropertyChanged(nameof(ShowsNextToScene));
        OnPropertyChanged(nameof(NewSceneIsPrimary));
        OnPropertyChanged(nameof(ShowsNewScene));
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        NewSceneCommand.NotifyCanExecuteChanged();
        GoToStepCommand.NotifyCanExecuteChanged();
    }

    private Task CommandRentedWaitAsync(CancellationToken cancellationToken)
    {
        // A kept cloud render that can be taken is watched instead. Otherwise a new render starts
        // through PressRenderAsync with null as its second argument.
        return TakeKeptCalletecCloudRenderWatch()
            ? WatchKeptCalletecCloudRenderAsync(cancellationToken)
            : PressRenderAsync(token => RenderAsync(token, null), cancellationToken);
    }

    private bool CanRunRender() => CanRender;

    private Task CommandCreditResumeAsync()
    {
        return PressRenderAsync(_ => CreditResumeAsync(), CancellationToken.None);
    }

    /// <summary>
    /// Resuming needs a paused credit state and availability that allows rendering, read here with
    /// false.
    /// </summary>
    private bool CanCreditResume() => IsCreditPaused && CanRenderWith(ReadRenderAvailability(false));

    private bool HasCloudGpu() => _cloudGpu != null;

    private void CloseOpenScene()
    {
        // Clearing the open scene also drops any pending delete or export started for it.
        OpenScene = null;

        CancelDeleteScene();
        CancelExportScene();
    }

    private bool CanExportScene(SceneImage scene) =>
        scene is not null && !string.IsNullOrWhiteSpace(scene.Path) && !_isExporting;

    private bool IsNotExporting() => !_isExporting;

    private bool HasPendingDelete() => PendingDeletePath != null;

    private bool CanCancelRenderNow() => CanCancelRender;

    /// <summary>
    /// Deleting is blocked while rendering and exporting is blocked while exporting; both need a
    /// non-blank path.
    /// </summary>
    private bool CanDeleteScene(SceneImage scene) =>
        scene is not null && !string.IsNullOrWhiteSpace(scene.Path) && !_isRendering;

    private bool CanApplyStoryScene() => !string.IsNullOrWhiteSpace(StoryGuide.ComposedScene);

    private void OnStoryGuidePropertyChanged(object _, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GuidedStoryViewModel.ComposedScene))
        {
            ApplyStorySceneCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanRetireNow() => CanRetire;

    private void OnLibraryEntriesCollectionChanged(object _, NotifyCollectionChangedEventArgs __)
    {
        OnLibraryEntriesChanged();
    }

    private void PostCouldNotReachRenderer()
    {
        Status.Post(CouldNotReachRendererCopy, ToastSeverity.Warn);
    }

    private void PostNoImage()
    {
        Status.Post(NoImageCopy, ToastSeverity.Warn);
    }

    private void PostDuplicateFace()
    {
        Status.Post(DuplicateFaceCopy, ToastSeverity.Warn);
    }

    private void PostRendererLost()
    {
        Status.Post(RendererLostCopy, ToastSeverity.Warn);
    }

    private sealed class ShippingProgress : IProgress<JobProgress>
    {
        private readonly ScenesViewModel _host;
        private readonly int _generation;

        public ShippingProgress(ScenesViewModel host, int generation)
        {
            _host = host;
            _generation = generation;
        }

        /// <summary>
        /// A null report throws at once on the caller's thread. Everything else runs later on the
        /// dispatcher.
        /// </summary>
        public void Report(JobProgress value)
        {
            ArgumentNullException.ThrowIfNull(value);
            _host._dispatcher.Post(() =>
            {
                // A report from an older render generation is discarded, and so is any report that
                // arrives after a job id is set.
                if (_generation != _host._renderGeneration || _host._activeJobId != default(JobId))
                {
                    return;
                }

                _host.Activity.Apply(value);
                _host.ApplyRentedFacts(value);
            });
        }
    }

    /// <summary>
    /// Filed defaults to null. ModelRecipeKey is not a constructor parameter, so it stays null
    /// unless an object initializer sets it.
    /// </summary>
    private sealed record RenderSubmission(
        string Prompt,
        TrainedRunOption Run,
        string Checkpoint,
        string OutputDirectory,
        string BaseModelKey,
        SceneFrame Frame,
        SceneAdapterOption SceneAdapter,
        double SceneAdapterStrength,
        string Subject,
        string Scene,
        string Shape,
        string Size,
        string SceneNote,
        CalletecCloudRenderFiling Filed = null)
    {
        /// <summary>
        /// True whenever an adapter other than the none option is chosen, whatever the strength.
        /// </summary>
        public bool HasSceneAdapter => !SceneAdapter.IsNone;

        public string ModelRecipeKey { get; init; }
    }
}
