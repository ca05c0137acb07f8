/*
 * Holds the Scenes screen's state, its fixed wording and the quote of a render's time and cost for
 * the chosen cloud tier. A refresh tags each read with a generation number and keeps only the
 * newest result. It then raises change notices for the four derived properties the view binds to
 * the time and advice lines. While a cloud render runs, a pressed-at time, a running-window start
 * and a held flag turn each polled state into a live Held or Running line, which replaces the
 * quote until the clock is ended. The calls must come in order: begin the clock when Render is
 * pressed, report each polled state, then end the clock when the render stops. A change of home
 * region sends a new quote request, because the region changes where the render is placed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Ceremony.Passage;
using Calletec.Worker.Client;
using DradeDor.Controls;
using DradeDor.Likeness;
using DradeDor.Licensing;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Viewer;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.CloudRegion;
using DradeDor.Sections.Library;
using DradeDor.Sections.Retirement;
using DradeDor.Sections.Settings;
using Calletec.Core.Cloud;
using Calletec.Core.Rendering;
using Calletec.Infrastructure.Cloud;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.OutputMark;
using Calletec.Infrastructure.RunPod;
using Calletec.Worker.Render;

namespace DradeDor.Sections.Scenes
{
    /// <summary>
    /// Scenes, walked as a passage: THIS LIKENESS, FRAME, SCENE, PICTURES.
    /// <para>
    /// The workbench opened with the whole machine falling out of it the way the
    /// old designs did: a column of size buttons, a column of style buttons, a box
    /// to describe the scene, a box for the colour scene, a strip of finished
    /// pictures. The rich Likeness sections language the owner approved says a
    /// thing is visible when it is wanted and put away when it is not, and says a
    /// screen is a walk when its decisions belong in order. So this one is both:
    /// four steps in the ceremony's own chrome, each one opening the room that
    /// decision wears.
    /// </para>
    /// <para>
    /// Scene colouring was removed. An earlier build had added a second step for it,
    /// inside this passage; this build takes it right back out rather than leaving
    /// a step the owner does not want anywhere in Calletec.
    /// </para>
    /// <para>
    /// The safety details did not move. The view model still does the safe things
    /// in safe order: stage the scene inputs, render on the worker, gate the padded
    /// image through the adult classifier, persist it with a unique name, and only
    /// then tell the gallery about the current run. A refused or withheld image
    /// never shows as a picture, and the strip only ever holds images that are
    /// there. Every control is disabled while a render runs.
    /// </para>
    /// </summary>
    public sealed partial class ScenesViewModel : ObservableObject, IDisposable, ICalletecCloudQualitySpeedHost, IScreenWithSteps
    {
        // The cost and the time taken, for the one thing the Scenes screen spends: a
        // scene's render. PICK and EXPLAIN, over catalogue rows and a reader the app
        // already had for Settings' Made with this, each of which reads the cloud and
        // prices WHERE the work will run, that placement read exactly then, rather than
        // always the paid cloud's price.
        //
        // Every value is pinned exactly DURING the screen's own run seam (the
        // OnlyDuring yield), so no catalogue row mutates under a test that has already
        // sampled it, and the rent and run is never anywhere near the real network.
        private readonly ICalletecCloudJobEstimator _calletecEstimator;

        // Which machine's time is quoted is decided by WHICH machine is asking. Null
        // reads as a home outside North America.
        private readonly CloudHomeRegionSource _calletecHomeRegion;
        /// <summary>
        /// The last quote that a newest-generation read returned. While it is null the time line
        /// falls back to null and the advice line stays hidden. The same value feeds the Held and
        /// Running lines during a render, so a render started before any quote arrived still gets
        /// those lines, built from a null estimate.
        /// </summary>
        private CalletecCloudEstimate _calletecCloudEstimate;

        // The note WHY that time was quoted, a line with its heading of its own. It
        // NAMES THE PLACE, when the render asked this computer rather than the cloud,
        // without which "Estimated: 6 minutes" is not the same claim owned in two
        // renders, and the line a test greps.
        private string _calletecCloudAdviceLine;

        // The standing line for a run that is going NOW, the same line whichever pane
        // wears it: one line for an owner running this on the cloud and one
        // watching Calletec run its own render, or none when there is no time to quote.
        private string _calletecCloudLiveLine;

        // The newest price read and nothing older, the way Cloud GPU says it. The
        // render already spends a page for its estimate, and the colour scene finding
        // its light adds a second, so two reads are in flight at once; a read still
        // asking the cloud when the other arrives would otherwise land afterwards and
        // put back the answer nobody asked for.
        private int _calletecCloudEstimateGeneration;

        // The windows the honest two-line rule is judged against: how long this render
        // has been asking, and how long it has been held. A force tunnel can hold a
        // render for far too many hours, and a window that RESTARTED on every pass
        // under it asked at a ceiling the clock never reached. Each is said when the
        // CLOCK DOES THE TELLING; an authority that CHANGES the state is the other.
        private DateTimeOffset _calletecCloudPressedAt;
        /// <summary>
        /// Start of the current running window. It equals the press time until a held state has
        /// been seen. After that, the first non-held state moves it to that moment, so the Running
        /// line counts from the end of the hold and not from the press.
        /// </summary>
        private DateTimeOffset _calletecCloudSince;
        /// <summary>
        /// Set by every held state and cleared by the first non-held state after it. Only that one
        /// state moves the running window; later running states leave the window where it is.
        /// </summary>
        private bool _calletecCloudSeenHeld;
        /// <summary>
        /// Internal and const, so other classes in the same assembly can use this exact wording.
        /// The compiler copies the text into each place that uses it.
        /// </summary>
        internal const string CloudRenderHeldPastCeilingCopy = "No machine came free on Calletec Cloud in time, so this scene was not made. No credits were spent, and you can press Render again.";
        /// <summary>
        /// These service references are readonly, so each is set once while the object is built,
        /// and the same instance then serves the view model for its whole life.
        /// </summary>
        private readonly IWorkerLaunchOrAttach _worker;
        private readonly IJobService _jobs;
        private readonly IUiDispatcher _dispatcher;

        /// <summary>
        /// The one notice renderer for this section, or null. Relayed to the gallery and
        /// the retirement view model, the painters that raise the notices this section
        /// wears. The window's own host is what paints them when the window assigns it
        /// one; this keeps the test friend's promise that a notice got COMPOSED.
        /// </summary>
        private readonly INoticeBox _notice;
        /// <summary>
        /// Like the services above, these readonly references cannot be swapped after construction.
        /// A different filter, classifier or store means building a new view model.
        /// </summary>
        private readonly IOutputMarkProfile _outputMark;
        private readonly IContentFilter _contentFilter;
        private readonly IOutputNsfwClassifier _nsfw;
        private readonly ISceneGallery _gallery;
        private readonly IFinishedSceneStore _finishedScenes;
        /// <summary>
        /// A concrete class and not an interface, so this field always holds that exact reconciler
        /// type.
        /// </summary>
        private readonly RenderedFrameReconciler _reconciler;
        private readonly ICeremonyLikeness _likeness;
        private readonly IChosenVersion _chosenVersion;
        private readonly ITrainedRuns _trainedRuns;
        private readonly IRunState _runState;
        private readonly IRenderModelArrival _renderModel;
        private readonly IAppDataPaths _appDataPaths;
        private readonly ISceneGrader _grader;
        private readonly ISceneCutout _cutout;
        private readonly FrameIdentityScoring _identityScoring;
        /// <summary>
        /// The only source of time in the quote and live-line code. It supplies local now, UTC now
        /// and the local time zone, so a fake TimeProvider fixes every quoted time and window.
        /// </summary>
        private readonly TimeProvider _clock;
        /// <summary>
        /// Readonly, so the same command object stays bound to the Render button for the screen's
        /// whole life. Its enabled state changes; the reference does not.
        /// </summary>
        private readonly AsyncRelayCommand _renderCommand;

        /// <summary>The trained runs this owner can render with, in the same order Train easier meets them.</summary>
        private IReadOnlyList<TrainedRunOption> _availableRuns;

        private TrainedRunOption _selectedRun;
        private string _trigger;
        private string _descriptor;

        /// <summary>
        /// True once the owner has edited the generated descriptor by hand, so a later
        /// trigger change will not stomp the words they typed.
        /// </summary>
        private bool _descriptorIsOwnerEdited;

        /// <summary>Subject words found on disk for this run, or null until known.</summary>
        private List<string> _subjectOptions;
        /// <summary>
        /// Mutable backing state for the form and the gallery. Unlike the service references above,
        /// any of these can change while the screen is open.
        /// </summary>
        private string _scene;
        private string _checkpoint;
        private string _baseModelKey;
        private string _modelRecipeKey;
        private string _outputDirectory;
        private string _refusalReason;
        private int _withheldCount;
        private bool _isRendering;
        /// <summary>
        /// The chosen shape and size are held as option objects and not as raw numbers, so a change
        /// always swaps in a whole option together.
        /// </summary>
        private SceneShapeOption _shape;
        private SceneSizeOption _size;
        private SceneImage _openScene;
        private string _pendingDeletePath;
        private string _pendingExportPath;
        private SceneCutoutGap _cutoutGap;
        private bool _isExporting;
        private GalleryFilterOption _galleryFilter;
        /// <summary>
        /// A concrete List and not a read-only view, so this class can edit the filter options in
        /// place.
        /// </summary>
        private List<GalleryFilterOption> _galleryFilterOptions;

        /// <summary>
        /// How many frames the likeness filter matches right now, so an empty gallery can be
        /// said on its own page rather than read as lost pictures. Changing it has to be
        /// SHOWN, never inferred from a list count that also drops a delete.
        /// </summary>
        private int _likenessFilterMatches;

        /// <summary>The colour look frames are shown under; <see cref="SceneLook.None"/> is plain.</summary>
        private SceneLook _look;

        /// <summary>True while frames are being given a copy under the chosen look.</summary>
        private bool _isGrading;
        /// <summary>
        /// Readonly stores, fixed at construction like the other services. The scene-style list,
        /// the chosen style and its strength below them are the parts that change.
        /// </summary>
        private readonly IDataRootStore _dataRootStore;
        private readonly ISceneAdapterStore _sceneAdapterStore;
        private IReadOnlyList<SceneAdapterOption> _availableSceneAdapters;
        private SceneAdapterOption _selectedSceneAdapter;
        /// <summary>
        /// A plain double. Nothing here limits its range, so any bounds come from whoever sets it.
        /// </summary>
        private double _sceneAdapterStrength;

        /// <summary>Who is asking, so a late answer for the outgoing look is dropped.</summary>
        private int _lookGeneration;

        /// <summary>The marks already copied on disk, so one is never written twice.</summary>
        private readonly HashSet<string> _markedCopies;

        /// <summary>The marking that began with the last scene, so a quick owner waits on it rather than meeting it missing.</summary>
        private Task _lookTask;

        /// <summary>The render job in progress, held so the run state says protected while policy keeps it safe.</summary>
        private JobId _activeJobId;

        /// <summary>Whether a Stop click is already in flight, so a second one cannot ask the worker again.</summary>
        private bool _isStoppingRender;
        /// <summary>
        /// Nullable, so "no neighbour recorded" is told apart from a real index of zero.
        /// </summary>
        private int? _neighbourOfDeleted;

        /// <summary>
        /// Why the shape, size and style panels are away while Your machine
        /// points at a rented card. Those pictures cross the cut unmarked,
        /// so the panels go rather than promise what the content
        /// filter cannot clear; the strength stays, it is an honest dial.
        /// </summary>
        internal const string SceneStylesUnavailableOnRentedCardCopy = "Scene styles are not available while Your machine points at a rented card.";
        /// <summary>
        /// The scene-style copy is internal const like the other wording, fixed at compile time.
        /// </summary>
        internal const string SceneAdapterModelsFolderMissingCopy = "Scene styles need the models folder before they can render.";
        internal const string SceneAdapterStageIncompleteCopy = "That scene style could not be fetched yet. Try again in a moment.";
        /// <summary>
        /// Public const text is copied into every assembly that uses it when that assembly is
        /// compiled. If this wording changes, those assemblies must be rebuilt, or they keep the
        /// old words.
        /// </summary>
        public const string ChooseFolderFailedCopy = "The folder could not be chosen.";
        internal const string NoLikenessLeftCopy = "Their likeness is no longer on this machine. Train a new one to make more.";
        internal const string NoTrainedRunCopy = "One appears here after a training run finishes.";
        internal const string RenderDuringRunCopy = "Training is running. A scene can be rendered once it finishes.";
        internal const string EmptyOutputDirectoryCopy = "Choose a folder to save finished scenes to.";
        public const string SubjectDropdownNote = "The subject word this likeness was taught. Only trained words are offered, so framing stays what the adapter learned.";
        public const string SubjectPersonCopy = "This likeness was taught as person. The scene may show a second figure rather than your likeness.";
        public const string DeleteLabel = "Delete";
        public const string RegenerateLabel = "Regenerate";
        public const string RegenerateFilledCopy = "The scene is back in the form. Render when the machine is ready.";
        public const string RegenerateRunMissingCopy = "That likeness is not on this machine any more. Pick another in Render with, then Render.";
        public const string RegenerateLikenessUnknownCopy = "No likeness was recorded for this scene. Regenerate needs the likeness that made it.";
        public const string DeleteConfirmAsk = "Delete this scene?";
        public const string DeleteConfirm = "Delete";
        public const string DeleteCancel = "Keep it";
        public const string CancelRenderLabel = "Cancel";
        public const string DeleteNote = "Removes the picture from this machine. Copies you already exported are kept.";
        public const string ExportLabel = "Export";
        public const string ExportAsk = "Save a copy as";
        public const string ExportPngLabel = "PNG";
        public const string ExportTransparentPngLabel = "PNG with transparent background";
        public const string ExportCancel = "Cancel";
        public const string ExportFailedCopy = "The copy could not be saved.";
        public const string TransparentExportNeedsModelCopy = "A transparent background needs an optional model. Fetch it in Settings.";
        public const string TransparentExportUnavailableCopy = "A transparent background is not available on this machine yet.";
        internal const string PreparingCopy = "Loading the models onto the graphics card.";
        internal const string CouldNotReachRendererCopy = "The scene could not be started. Calletec could not reach the renderer on this machine. Nothing has been lost.";
        internal const string PreviousFolderRunCopy = "The scene could not be started. A run under the previous work folder is still going. Once it ends, start again and the work goes to the new folder. Nothing has been lost.";
        internal const string WorkerNotAnsweringCopy = "The scene could not be started. A trainer here has stopped answering, and only one can work at a time. Nothing has been lost.";
        internal const string MarkingNotSavedSentence = "The marking notice was not saved.";
        internal const string RenderStoppedCopy = "The scene stopped before it finished. Nothing has been lost, and you can press Render again.";
        internal const string CloudStartFailedCopy = "The scene could not be started on Calletec Cloud. Nothing has been lost, and you can press Render again.";
        internal const string CloudRenderStartedCopy = "Calletec Cloud render started.";
        internal const string CloudRenderFinishedCopy = "Calletec Cloud finished this scene.";
        internal const string CloudRenderStopUnheardCopy = "Calletec Cloud did not stop this scene. It may still be going, and its credits are held until it ends. Try Cancel again.";
        internal const string CloudRenderStopWhenAnsweredCopy = "Calletec Cloud has not answered the start yet. The scene will stop as soon as it does.";
        internal const string CloudRenderStopNotSentCopy = "Calletec Cloud did not answer the start, so this scene could not be stopped. It may still be running on Calletec Cloud.";
        internal const string CloudRenderUnansweredCopy = "Calletec Cloud has not answered about this scene for a minute, so it may still be running. Press Render to check on it. It is not started again.";
        internal const string CloudRenderResumedCopy = "Calletec Cloud is still making the scene started earlier. Calletec is watching it again.";
        internal const string CloudRenderUnknownCopy = "Calletec Cloud has no record of this scene any more, so it is no longer shown here. Cloud GPU shows your credits.";
        internal const string CloudTiersUnavailableCopy = "Calletec Cloud is not answering right now, so nothing was rendered. Nothing is made on this computer instead. Try again later, or turn Calletec Cloud off in Cloud GPU.";
        internal const string CloudRenderFailedCopy = "Calletec Cloud could not make this scene. No credits were spent, and you can press Render again.";
        internal const string CloudRenderExpiredCopy = "Calletec Cloud ran out of time on this scene. Its credits were spent on the time it ran. You can press Render again.";
        internal const string CloudRenderFailedUnknownCopy = "Calletec Cloud could not make this scene. Cloud GPU shows your credits. You can press Render again.";
        internal const string CloudRenderDeliveryFailedCopy = "The picture did not arrive from Calletec Cloud. Its credits are held for now and come back within 30 minutes. You can press Render again.";
        internal const string CloudCostDeclinedCopy = "The scene was not started. No credits were spent.";
        internal const string CloudCostUnknownCopy = "Calletec Cloud did not say what this scene costs, so it was not started. No credits were spent, and you can press Render again.";
        internal const string RendererLostCopy = "The scene stopped before it finished. Calletec lost touch with the renderer. Nothing has been lost.";
        internal const string RenderStopUnheardCopy = "The renderer could not be reached to stop this scene. It may still be going. Try Stop again.";
        internal const string NoImageCopy = "The render finished without producing an image. Nothing has been lost, and you can try again.";
        internal const string NoSceneCopy = "An empty box renders a plain portrait.";
        internal const string DuplicateFaceCopy = "This picture may show the same person twice. Have a look and decide whether to keep it.";
        internal const string FaceFilterLabel = "Hide frames without one clear face";
        internal const string FaceFilterDescription = "Hides frames where Calletec found no face, or more than one. Nothing is deleted or moved, and they come back when this is off.";
        public const string FaceFilterEmptyCopy = "Every finished scene here is hidden by the face filter.";
        public const string LookLabel = "Look";
        public const string LookDescription = "Shows every finished scene under one colour look, written as a copy beside the original. None shows the originals again.";
        internal const string LooksUnavailableCopy = "Looks are not available on this machine yet. The originals are shown.";
        /// <summary>
        /// Private, unlike most of the copy, so only this class can show the refusal and withheld
        /// wording.
        /// </summary>
        private const string RefusalCopy = "That scene can't be made here. Calletec keeps to adult, non-explicit images.";
        private const string WithheldCopy = "One image was kept back. It did not meet the adult, non-explicit scope.";
        internal const string MakingTheSceneStage = "Making the scene";
        /// <summary>
        /// Fixed positions for stage rows. Code that uses these names must agree with the order in
        /// which the rows are laid out.
        /// </summary>
        private const int PreparingStoreRow = 0;
        private const int SendingLikenessRow = 1;
        private const int AskingForACardRow = 2;
        private const int FetchingTheWorkerImageRow = 4;
        private const int StartingTheWorkerRow = 5;
        private const int MakingTheSceneRow = 6;
        private const int BringingFramesBackRow = 7;
        private const int RemovingStoreRow = 8;

        /// <summary>Runs on this machine, from the data disk's footprints; rebuilt on each render handoff.</summary>
        private EffortLedgerViewModel _renderLedger;

        /// <summary>Resolved once the screen is shown; null until then, and in a test friend.</summary>
        private IMotionSettings _motion;
        /// <summary>
        /// The render ledger's flags all start false, the language default, until a ledger is
        /// built.
        /// </summary>
        private bool _renderLedgerRented;
        private bool _renderLedgerStanding;
        private bool _renderLedgerBuilt;
        private bool _figureIsTheCardsOwn;

        /// <summary>The dropdown's label for a shape's aspect.</summary>
        public const string ShapeLabel = "Shape";

        /// <summary>The dropdown's label for a size's cost line.</summary>
        public const string SizeLabel = "Size";

        /// <summary>The dropdown's label for a scene style.</summary>
        public const string StyleLabel = "Style";

        /// <summary>The slider this page wears when a scene adapter is chosen.</summary>
        public const string StrengthLabel = "Strength";

        /// <summary>
        /// The tag on the shape, size and style the owner's likeness was trained at,
        /// and nowhere else. Colour carries this pair too, because a scene made in a
        /// chosen colour is exactly as square-trained as one plain: the tag keeps
        /// meaning these three again here, and belongs to whichever of them the
        /// current choice is.
        /// </summary>
        public const string TrainedTag = "Trained";

        /// <summary>
        /// Why the currently chosen shape is being tagged Trained, said on the card
        /// itself rather than only on the likeness page. Pointer only:
        /// the colour scene's own workbench repeats the trained tag user
        /// to user on its own page, so the per-control support text stops before
        /// it becomes noisy beside that.
        /// </summary>
        public const string TrainedShapeAdvice = "Your likeness was trained on square photographs. Square holds closest to what it learned, and the wider shapes ask more of it.";

        /// <summary>Why the currently chosen size is being tagged Trained, said on the card itself.</summary>
        public const string TrainedSizeAdvice = "The size your likeness was trained at.";

        /// <summary>
        /// Why no style is chosen. The style buttons themselves no longer show any of
        /// this as text: the card's plain name is on it at the button's own size and
        /// this support copy lives on the button's tooltip instead, the ceiling Create
        /// and Translate already wear.
        /// </summary>
        public const string NoStyleTip = "The scene is drawn by the picture model alone.";

        /// <summary>Why an adapter is chosen instead. Tooltip only, never text: see <see cref="NoStyleTip" />.</summary>
        public const string StyleMergeTip = "A scene style is merged across the whole frame. Secondary figures or backgrounds may carry the style.";

        /// <summary>What the describe box says before anything is typed into it.</summary>
        public const string ScenePlaceholder = "where they are, and how it is lit";

        /// <summary>
        /// The standing line under the scene box. This window only ever renders
        /// adult scenes, so the wording never names or assumes a gender, and there is
        /// no colouring scene any more.
        /// </summary>
        public const string AdultSubjectCopy = "Every scene is set for an adult subject, and Calletec never guesses a gender from a name.";

        /// <summary>The heading over the Ideas strip.</summary>
        public const string IdeasLabel = "Ideas";

        /// <summary>Each idea card's tooltip: what its press will do.</summary>
        public const string IdeaTipQuiet = "Fills the box. Change any word.";

        /// <summary>
        /// The scene box's heading, short because the idea pills above hold the
        /// longer examples. Short enough that a pill's own caption cannot
        /// say the same thing at the same size under it.
        /// </summary>
        public const string SceneBoxLabel = "Describe the scene";

        /// <summary>The line over the pills. An Idea FILLS the box rather than doing something, so the line says so.</summary>
        public const string IdeasLine = "Press one to fill the box. Change any word.";

        /// <summary>The group holding the active model scope.</summary>
        public const string WhereItIsMadeLabel = "Where it is made";

        /// <summary>The centre pane: the described scene, above the Create button.</summary>
        public const string ThisPictureLabel = "This picture";

        /// <summary>
        /// The left column: all of one thing the owner chose, as opposed to the box
        /// they describe each scene in.
        /// </summary>
        public const string PaneLikenessLabel = "Likeness";

        /// <summary>
        /// The right column: the frame around what is in it.
        /// </summary>
        public const string PaneFrameLabel = "Frame";

        /// <summary>The plus sign naming the Frame column's toggle, a modal over the whole screen.</summary>
        public const string ChangeFrameLabel = "Change the frame";

        /// <summary>Shown while the frame matches the one the owner's likeness was trained at.</summary>
        public const string TrainedFrameNote = "Square at Standard is what your likeness was trained on. It holds closest to what it learned.";

        /// <summary>Shown whenever the frame has been moved off that shape and size.</summary>
        public const string UntrainedFrameNote = "This is not the shape and size your likeness was trained on. It asks more of the likeness.";

        /// <summary>The shapes the owner chooses between.</summary>
        private IReadOnlyList<SceneShapeCard> _shapeCards;

        /// <summary>The sizes the owner chooses between.</summary>
        private IReadOnlyList<SceneSizeCard> _sizeCards;

        /// <summary>Every scene style, in picker order.</summary>
        private IReadOnlyList<SceneStyleCard> _styleCards;

        /// <summary>The column opening over the whole window for one of the Frame decisions.</summary>
        public const string ThisPictureHeading = "This picture";

        /// <summary>
        /// The centre column. Name only: its test in Views/ScenesView.axaml.cs isolates
        /// the XAML safety scoping from the view model.
        /// </summary>
        public const string PaneSceneLabel = "Scene";
        /// <summary>
        /// Readonly viewer. The full-size walk and its showing flag below it change as pictures are
        /// opened and closed.
        /// </summary>
        private readonly IImageViewer _viewer;
        private ScenesFullSizeWalk _fullSize;
        private bool _showingAtFullSize;

        /// <summary>The full-size picture's "Delete this likeness" label. Retire names a likeness, never the single picture being shown.</summary>
        public const string RetireLikenessLabel = "Delete this likeness";
        /// <summary>
        /// Public const headings and labels for the view. Their wording is compiled into any
        /// caller.
        /// </summary>
        public const string NoLikenessHeading = "No likeness yet";

        /// <summary>
        /// Short on purpose, so a row that wrapped here would not cover the
        /// Create button that sits right under.
        /// </summary>
        public const string NoLikenessLeftHeading = "No likeness";
        /// <summary>
        /// Short row labels, public const like the other view wording.
        /// </summary>
        public const string SubjectLabel = "Subject";
        public const string RunLabel = "Run";

        /// <summary>What the old label-less text box still says on its button.</summary>
        public const string ChangeRunLabel = "Change";

        /// <summary>The right-hand picture pane's heading.</summary>
        public const string MoreLabel = "More";

        /// <summary>A row's heading, so the name sits with the word it is.</summary>
        public const string NameLabel = "Name";
        /// <summary>
        /// Readonly, so the collection object itself never changes. Bindings attached to it keep
        /// working while rows are added, removed or replaced.
        /// </summary>
        private readonly ObservableCollection<ScenesLikeness> _likenesses;
        /// <summary>
        /// Holds an id and not a row, so the followed likeness can outlive the rows a re-scan
        /// rebuilds.
        /// </summary>
        private string _followedLikenessId;

        // The one row's facts. FOLLOWED by value rather than living in the folder
        // scan's own models, so it survives a re-scan that the delete below then runs,
        // and so a row that was never listed still has something to show: the re-scan's
        // "hide a broken row" filter, which under one row is exactly the button, never
        // had the means to drop THAT row.
        private LikenessEntry _followedEntry;
        /// <summary>
        /// Records whether the followed likeness had a listed row. The stored entry and name are
        /// kept whether it did or not.
        /// </summary>
        private bool _followedWasListed;

        /// <summary>
        /// The likeness's name, written down where the list is not. It WAS only
        /// there, rows filter away and a re-scan rebuilds them, so the window forgot a
        /// name the owner had just read back.
        /// </summary>
        private string _followedName;
        /// <summary>
        /// A read-only wrapper. Readers get the same change notices as on the collection it wraps
        /// but cannot add or remove rows, so every edit goes through the owned collection.
        /// </summary>
        private ReadOnlyObservableCollection<ScenesLikeness> _likenessesView;
        /// <summary>
        /// Readonly cloud services for tiers, capabilities, opt-in, setup choice, tier selection,
        /// job start and the job journal, all fixed at construction.
        /// </summary>
        private readonly ICalletecCloudTierCatalog _calletecTierCatalog;
        private readonly ICalletecCloudCapabilityCatalog _calletecCapabilityCatalog;
        private readonly ICalletecCloudOptInStore _calletecOptIn;
        private readonly ICalletecTrainingSetupChoice _trainingSetupChoice;
        private readonly ICalletecCloudTierSelectionStore _calletecTierSelection;
        private readonly ICalletecCloudJobStarter _calletecJobStarter;
        private readonly ICalletecCloudJobJournal _calletecCloudJobs;
        /// <summary>
        /// Not readonly, unlike the cloud services above, so the session can be replaced while the
        /// screen is open.
        /// </summary>
        private ICalletecCloudSession _calletecCloudSession;

        // The SHARED likeness + tier pickers, the panel Cloud GPU and Out of GPU credits
        // wear: the Likeness dropdown and the Signed in / Sign in / Register header
        // are built by CalletecCloudSignInStrip and bound from this section's own picker.
        // Every LIKENESS behaviour below (the follow, the clear, load, persist) still runs
        // through ApplySelectedLikeness; the tier picker carries the tier.
        private CalletecCloudSignInStrip _calletecCloudSignIn;
        /// <summary>
        /// The tier picker shared with the other cloud screens. It is replaced whole and not edited
        /// in place.
        /// </summary>
        private CalletecCloudTierPickerViewModel _calletecTierPicker;

        // The Quality/Speed strip beside the pictures model, built from the same
        // enabled catalogues the strip's tier picker joins. Null until a
        // render tab provides those catalogues.
        private IReadOnlyList<CalletecCloudQualitySpeedRowViewModel> _calletecQualitySpeedRows;
        /// <summary>
        /// The capability set read for this screen, and whether the choice of provider was let go.
        /// Both are plain mutable fields.
        /// </summary>
        private CalletecCloudIslandCapabilities _scenesIslandCapabilities;
        private bool _providerChoiceLetGo;

        // The copy, one truthful reason per state.
        internal const string TurnOnCalletecCloudToMakeScenesCopy = "Turn on Calletec Cloud on Cloud GPU to make a scene. This computer is set up to make them there.";
        /// <summary>
        /// Internal const wording for the states that can stop a render, one sentence for each.
        /// </summary>
        internal const string ChooseCalletecCloudTierCopy = "Choose a Calletec Cloud tier to make a scene.";

        /// <summary>
        /// The cloud answered and priced an EMPTY set. The render gate reads the same
        /// facts in the same order it did when the island was off, so an opted-in
        /// cloud with nothing enabled would otherwise wear the setup's "Turn on"
        /// copy and send the owner to Cloud GPU to turn on what is already on.
        /// </summary>
        internal const string CalletecCloudHasNothingForScenesCopy = "Calletec Cloud has nothing to offer right now, so no scene can be made. Choose Try again later.";

        /// <summary>Every gate this series adds names the missing step and is never inert.</summary>
        internal const string SignInForTheChosenTierCopy = "Sign in to Calletec Cloud to make a scene on the tier you chose.";

        /// <summary>The tiers read's own state and its retry, the shape Cloud GPU wears.</summary>
        internal const string ReadingCalletecCloudTiersCopy = "Calletec Cloud's tiers are on their way. Choose one to make a scene once they are here.";
        /// <summary>
        /// The wording for an unreached cloud, paired with the label of the retry that reads the
        /// tiers again.
        /// </summary>
        internal const string CalletecCloudNotReachedForScenesCopy = "Calletec Cloud could not be reached, so no scene can be made. Once it is back, choose Try again.";
        public const string TryCalletecCloudAgainLabel = "Try again";
        /// <summary>
        /// Not readonly, so the retry command can be built after construction or rebuilt later.
        /// </summary>
        private AsyncRelayCommand _tryCalletecCloudAgain;

        // The foreground read's own bookkeeping: a refresh that arrives while one is
        // in flight waits for that one and reads again behind it rather than asking
        // the cloud at the same time as it, and the retry keeps declining once the
        // read it retried from says something other than unreached.
        private int _calletecTiersReadStarted;
        private int _calletecTiersReadFinished;

        // What the last FINISHED read concluded, so the waiter a refresh stacked
        // behind can look at the RESULT rather than at whether anyone is still
        // waiting: the first pass can give up at its deadline while the one behind
        // it is still going, and with no record a guard asking whether anyone waits
        // would clear the state a stacked read then noticed was wrong, and every
        // button with it.
        private TiersRead _calletecTiersRead;

        // Token-free, so its wording pins in the seam.
        internal const string SignInToMakeScenesCopy = "Sign in to Calletec Cloud to make a scene. This computer is set up to make them there.";

        // Switch one: idle ON, machine-check OFF. The toggle is where
        // them-away-they-pay becomes checkable instead of a promise.
        // Switch two: ON, the owner chose the tab's own remembered
        // drop shape, "like everything else does". ONLY once the inputs are real and
        // the identity resolved (shownWhereItIsMade is not None);
        // a missing input shows a visible note rather than hiding.
        private bool? _shownWhereItIsMade;
        /// <summary>
        /// The file name given to a likeness sent to the cloud. The suffix is the safetensors
        /// weights format.
        /// </summary>
        internal const string CalletecCloudLikenessName = "likeness.safetensors";

        // How many unanswered reads a cloud render waits through before it says it may
        // still be running: twelve reads at the render part's five-second poll, a minute.
        internal const int CalletecCloudUnansweredReadsLimit = 12;
        /// <summary>
        /// The action and item names passed with a render's cost, kept as consts so the wording
        /// cannot drift between callers.
        /// </summary>
        internal const string RenderCostAct = "Render";
        internal const string RenderCostWhat = "This scene";
        /// <summary>
        /// The state of one cloud render: whether it is running, how to stop it, its job id, and
        /// whether the start or a cancel has been sent or heard.
        /// </summary>
        private bool _renderingOnCalletecCloud;
        /// <summary>
        /// A CancellationTokenSource is disposable and can be cancelled only once, so each cloud
        /// render needs a fresh one.
        /// </summary>
        private CancellationTokenSource _calletecCloudStop;
        private string _calletecCloudJobId;
        private bool _calletecCloudCancelHeard;
        private bool _calletecCloudStartSent;
        private bool _calletecCloudStopPending;
        /// <summary>
        /// A task that other code can await until this source is given a true or false result. That
        /// is how a later step can wait for a pending stop to resolve.
        /// </summary>
        private TaskCompletionSource<bool> _calletecCloudStopWaiting;
        private bool _watchKeptCalletecCloudRender;
        /// <summary>
        /// The entitlement watch is mutable and may be null until it is provided.
        /// </summary>
        private IEntitlementWatch _entitlements;
        /// <summary>
        /// Public const labels and short lines for the pictures strip and the full-size view.
        /// </summary>
        public const string NotMadeCopy = "Not made";
        public const string ThisComputerIsFree = "This computer is free.";
        public const string AllPicturesLabel = "All pictures";
        public const string OpenFullSizeTip = "Open this scene at full size";
        public const string FirstSceneLabel = "First scene";

        /// <summary>
        /// Says the walk is over.
        /// </summary>
        public const string CloseLabel = "Close";
        public const string CopyLabel = "Copy";

        /// <summary>Credit-paused render action.</summary>
        public const string ResumeLabel = "Resume";

        /// <summary>
        /// Brings the named card into view above the backdrop. Close cannot be
        /// left as the only way back from a decision.
        /// </summary>
        public const string ShowLabel = "Show";
        public const string MadeLabel = "Made";
        public const string NoPicturesHeading = "No pictures yet";
        public const string NoPicturesLine = "Describe a scene, and Calletec makes the picture. Press New scene to begin.";

        /// <summary>The deal-terms pane's name.</summary>
        public const string PicturePaneName = "This picture's facts and actions";
        public const string SaveFolderHeading = "Where renders are saved";
        public const string SaveFolderQuiet = "Choose another folder with this button.";
        public const string MachineChartsQuiet = "The Machine tab draws these as charts.";

        /// <summary>Quiet, and true only once a likeness filter has removed something.</summary>
        public const string GalleryFilterEmptyCopy = "No finished scenes for this likeness.";

        /// <summary>
        /// The picture this page is about right now: the one waiting to be checked,
        /// or the one on the Picture step. Held here so a transfer only lands when
        /// the right picture is still in hand, and so a <see cref="SceneImage"/>
        /// never has to know which page was using it.
        /// </summary>
        private SceneImage _pictureInHand;

        /// <summary>
        /// The owner pressed Remove on a refusal, or dismissed a withheld note.
        /// What happened is true until the next scene is made, so the story does
        /// not come back while this screen is still open; a new scene starts with
        /// nothing to dismiss.
        /// </summary>
        private bool _outcomeDismissed;

        /// <summary>
        /// Whose likeness the picture came from, the name given to the strip and
        /// to anyone it is sent to. Null when the resolver did not answer, in
        /// which case the trigger word is used, so the summary never changes its shape.
        /// </summary>
        private string _makingName;

        /// <summary>
        /// The subject word the likeness's trigger pairs with, verbatim, or null when
        /// the run has not answered. The materialised caption a custom scene wears and
        /// the gallery and the spoken line name the owner by is always the trigger and
        /// subject joined like this; the name on its own is how a caption of a
        /// different SHAPE, the one a scene style fuses into the adapter, is named, in
        /// the words that adapter was actually given.
        /// </summary>
        private string _makingSubjectSuffix;
        /// <summary>
        /// The scene text and frame wording of the picture being made, held beside the making name
        /// and subject suffix above.
        /// </summary>
        private string _makingScene;
        /// <summary>
        /// Held as text and not as a shape or size option, so it keeps the frame as it was worded
        /// when the render began.
        /// </summary>
        private string _makingFrame;

        /// <summary>How many more pictures the computer will take, or null when that has not been read yet.</summary>
        private int? _stripCapacity;

        /// <summary>The heading above the likeness name, so a screen reader hears what the field is.</summary>
        public const string RenameLikenessLabel = "Rename this likeness";
        /// <summary>
        /// Button labels for the rename field, public const like the other copy.
        /// </summary>
        public const string KeepNameLabel = "Keep";
        public const string CancelRenameLabel = "Cancel";

        /// <summary>Said once, next to the field, naming the three places a name does NOT live.</summary>
        public const string RenameNote = "The name is how you will recognise this likeness. Its photographs, its trained versions and the word it was taught stay as they are.";

        /// <summary>Said next to the field when the names will not be kept, rather than the rename silently doing nothing.</summary>
        public const string NameNotSavedLine = "The name was not saved.";

        /// <summary>Why, when the protection under the list would not let Calletec save the name.</summary>
        public const string NameNotSavedReason = "Calletec could not read or write its file of likeness names, so the likeness keeps the name it had.";
        /// <summary>
        /// Readonly stores for identities, the likeness registry, the execution choice, the rented
        /// card, the render road and the provider choice.
        /// </summary>
        private readonly ILikenessIdentityStore _identities;
        private readonly ILikenessRegistry _likenessRegistry;
        private readonly IRemoteExecutionChoiceStore _executionChoice;
        private readonly IRentedGpuChoiceStore _rentedGpu;
        private readonly IRenderRoad _renderRoad;
        private readonly ICloudGpuProviderChoiceStore _providerChoice;
        /// <summary>
        /// Not readonly, so the rented-wait timer can be replaced. An ITimer is disposable.
        /// </summary>
        private ITimer _rentedWaitTicker;

        /// <summary>The road decision is in flight; one guard cannot start again.</summary>
        private bool _renderRoadPending;

        /// <summary>Latest render request; old road or launch results are ignored.</summary>
        private int _renderGeneration;

        /// <summary>Named while the road reads, so four bare words say something true.</summary>
        public const string RenderingOnThisComputer = "Rendering on this computer.";
        /// <summary>
        /// The credit pause keeps the paused render's request and checkpoint, so Resume can start
        /// again from the same request.
        /// </summary>
        private bool _isCreditPaused;
        private string _creditPauseNotice;
        private JobRequest _creditPausedRenderRequest;
        private string _creditPauseCheckpoint;
        /// <summary>
        /// Readonly commands, so the Resume and Cloud GPU bindings keep the same command objects
        /// for the screen's whole life.
        /// </summary>
        private readonly AsyncRelayCommand _creditResumeCommand;
        private readonly RelayCommand _openCloudGpuCommand;
        /// <summary>
        /// The Cloud GPU surface is mutable and may be null, and the library and retirement factory
        /// below it are readonly.
        /// </summary>
        private DradeDor.Navigation.ICloudGpuSurface _cloudGpu;
        private readonly ILikenessLibrary _library;
        private readonly RetirementViewModelFactory _retirementFactory;

        /// <summary>
        /// Deletes the one likeness the Likeness pane has chosen, asking first on the same page when a render still wants it. Disabled until there is a likeness.
        /// </summary>
        private readonly RelayCommand _retireLikenessCommand;
        /// <summary>
        /// Not readonly, so a new retirement view model can replace the last one.
        /// </summary>
        private RetirementViewModel _retirement;

        /// <summary>The note shown after any of the four deletions, spelling out what was always kept.</summary>
        public const string FinishedScenesStay = "Finished scenes stay.";

        /// <summary>The heading over the ask, which says which likeness will go.</summary>
        public const string RetireAskHeading = "Delete this likeness?";
        /// <summary>
        /// The answer labels for the likeness delete ask, public const.
        /// </summary>
        public const string RetireAnswer = "Delete";
        public const string KeepLikenessAnswer = "Keep it";

        /// <summary>The heading over the answer to a delete that was asked for but never made, which names what kept it.</summary>
        public const string RetireRefusedHeading = "Before this likeness can be deleted";

        /// <summary>The acting sentence while a likeness is still being made.</summary>
        public const string RetireDuringRenderCopy = "A scene of this likeness is being made. It can be deleted once the scene is done or stopped.";

        /// <summary>The likeness a render is being made under, held for as long as the render is so a second render cannot start and two of them cannot share one card.</summary>
        private string _renderingLikenessKey;

        /// <summary>The walk's own words, held here once so the chip strip and a later word said about a step cannot drift apart.</summary>
        public const string FrameStepTitle = "Frame";
        /// <summary>
        /// The step titles kept beside the Frame title, so the chips and the steps use the same
        /// words.
        /// </summary>
        public const string SceneStepTitle = "Scene";

        /// <summary>
        /// The three-way switch's own label for the word in the middle. How a scene
        /// LOOKS is one of the colour-only steps, so on the likeness page the three
        /// ways out of it have to say what they are rather than hide the most
        /// ordinary one in the middle.
        /// </summary>
        public const string PicturesStepTitle = "Pictures";

        /// <summary>The writing button's label, said in the words the wizard itself uses.</summary>
        public const string NextToSceneLabel = "Next: Scene";

        /// <summary>The scene page's Make the picture button.</summary>
        public const string RenderLabel = "Render";

        /// <summary>Clears the form for another scene without changing the likeness, scene styles included.</summary>
        public const string NewSceneLabel = "New scene";

        /// <summary>Says each page's own Back button, which is the toolbar's Previous by its other name everywhere else.</summary>
        public const string BackLabel = "Back";

        /// <summary>
        /// Hands the Likeness page's own banner Train easier button to the screen that
        /// makes a training decision, because the Scenes screen's further addition and
        /// train-worker creation both live there. FAST-PATH: when the
        /// Library's own section owns the same creation, the owner marked the
        /// foundation page a skip, so this goes straight to it rather than racing a
        /// screen that is still reading the card.
        /// </summary>
        public const string NewLikenessLabel = "New likeness";
        /// <summary>
        /// Public const label for the button that opens Settings.
        /// </summary>
        public const string OpenSettingsLabel = "Open Settings";

        /// <summary>
        /// The passage. Starts on This likeness, so a fresh install opens on
        /// the one decision with nothing already chosen for it rather than on a frame
        /// and a scene box the owner has no likeness for yet.
        /// </summary>
        private ScenesStep _step;

        /// <summary>The strip this page sends a picture to. Null in a test friend with none provided.</summary>
        private IPhotographsSurface _photographs;

        /// <summary>The page the captured-card warning points at. Null in a test friend.</summary>
        private ISettingsSurface _settingsSurface;

        /// <summary>
        /// The time line the view shows. During a render it prefers the live Held or Running line,
        /// and otherwise it falls back to the quote.
        /// </summary>
        public string CalletecCloudTimeLine
        {
            // Worked out afresh on every read. The quote wording takes the current local time, so
            // the same estimate can read differently a minute later.
            get
            {
                // Just after Render is pressed the clock has been started but no state has arrived
                // yet, so the live line is null and the quote line still shows during the render.
                if (IsRendering && _calletecCloudLiveLine != null) return _calletecCloudLiveLine;
                // Null when no quote has been read. That also makes the time flag false, and that
                // hides the advice flag too.
                return _calletecCloudEstimate == null ? null
                    : CalletecCloudTimeCopy.EstimateLine("this scene", _calletecCloudEstimate, _clock.GetLocalNow());
            }
        }

        /// <summary>
        /// The advice note shows only when no render is running and a quote exists. A note kept
        /// after its estimate was gone stays hidden, and so does any note during a render.
        /// </summary>
        public string CalletecCloudAdviceLine => !IsRendering && _calletecCloudEstimate != null ? _calletecCloudAdviceLine : null;
        /// <summary>
        /// All four conditions must hold. The null-conditional read of the tier store makes a
        /// missing store count as no tier chosen, so no quote shows.
        /// </summary>
        public bool ShowsCalletecCloudTime => OffersCalletecCloudOnScenes && IsCalletecCloudOnHere
            && !string.IsNullOrEmpty(_calletecTierSelection?.SelectedTierId)
            && CalletecCloudTimeLine != null;
        /// <summary>
        /// The advice needs the time to show first. The advice line itself is already null during a
        /// render.
        /// </summary>
        public bool ShowsCalletecCloudAdvice => ShowsCalletecCloudTime && CalletecCloudAdviceLine != null;

        /// <summary>
        /// Prices the one render this page makes for the tier the owner has
        /// chosen, or says nothing when there is no price to say. Every exit clears
        /// what it set, back to what Calletec said before this screen had a tier.
        /// <para>
        /// <b>Placement</b>, chosen by WHO runs this render. A render
        /// is ONE picture, and this is the screen that spends it: the owner's own card
        /// when <see cref="IRenderRoad" /> has answered it, the cloud when the answer
        /// is Calletec Cloud. Deciding it again here, from headline availability alone,
        /// is what quoted six minutes for a render the nine-minute card had already
        /// been handed, while the render under it said it was estimating from what this
        /// computer measured of its own card. The note NAMES the cost in the same words
        /// it names the time, and "seconds" is in neither place.
        /// </para>
        /// </summary>
        /// <param name="cancellationToken">Cancels the read.</param>
        /// <returns>A task that completes when the estimate has been read.</returns>
        public async Task RefreshCalletecCloudTimeAsync(
            CancellationToken cancellationToken = default)
        {
            // Along the value every other order box compares: the newest wins BY
            // COMPARISON rather than by id. Each read has two places to be lost, and
            // with three now in flight they patiently miss: a read still asking the
            // cloud may land after one that carried the card's numbers, or the one
            // that carried the card's numbers may land after one asking, and either
            // way a caller reads the wrong label for the render it is about.
            int generation = Interlocked.Increment(ref _calletecCloudEstimateGeneration);
            // Each exit path takes a generation number first. So even a refresh that stops here
            // makes any older read still in flight fail its check when it lands, and it is
            // dropped.
            if (_calletecEstimator == null || !OffersCalletecCloudOnScenes || !IsCalletecCloudOnHere
                || string.IsNullOrEmpty(_calletecTierSelection?.SelectedTierId))
            {
                // Announces the four properties without touching the stored quote. If the exit was
                // for the offer, the on switch or the tier, the time flag turns false on those
                // same tests, which hides the old quote.
                AnnounceCalletecCloudTime();
                // No read is made on this path, so no network is asked when there is no tier, no
                // estimator or no cloud offer.
                return;
            }
            // PICK + EXPLAIN with the engine's render placement rule, which reads the
            // cloud opt-in and the home region on THIS computer and no network.
            var (estimate, note) = await CalletecCloudTimeReader.ReadAsync(
                _calletecEstimator,
                new CalletecCloudEstimateRequest
                {
                    Kind = "render",
                    Placement = CalletecCloudTimeReader.RenderPlacementFor(
                        _calletecOptIn,
                        IsNorthAmericaHome),
                    Pictures = 1,
                },
                IsNorthAmericaHome,
                cancellationToken).ConfigureAwait(true);
            // Worked example: read A takes generation 1 and read B takes 2. Whichever of them
            // lands, A compares 1 with the current 2 and is dropped, while B matches and is kept.
            // So the answer always belongs to the last request, not to the last arrival.
            // Interlocked and Volatile keep the counter correct across threads.
            if (generation != Volatile.Read(ref _calletecCloudEstimateGeneration)) return;
            // The estimate and its note are written together and only after the generation check,
            // so the view never pairs one read's time with another read's note.
            _calletecCloudEstimate = estimate;
            _calletecCloudAdviceLine = note;
            // ConfigureAwait(true) brings execution back to the captured context, usually the UI
            // thread, so these fields and the change notices are updated there.
            AnnounceCalletecCloudTime();
        }

        /// <summary>Whether the home machine is in North America, which decides what the time is quoted for.</summary>
        private bool IsNorthAmericaHome =>
            _calletecHomeRegion != null && _calletecHomeRegion.Current == CloudHomeRegion.NorthAmerica;

        /// <summary>Re-quotes the time when the box's own region is read or changed, because which machine is asking decides what the price is quoted for.</summary>
        private void OnCalletecHomeRegionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any other property changing on the region source is ignored.
            if (e.PropertyName == nameof(CloudHomeRegionSource.Current))
            {
                // The returned task is not awaited. The handler returns at once, and if a later
                // refresh starts first, the generation check drops this one's result.
                RefreshCalletecCloudTimeAsync();
            }
        }

        /// <summary>
        /// Announces every dependent property in one place. The time line feeds both flags and the
        /// advice flag depends on the time flag, so notifying only one would leave the others bound
        /// to old values.
        /// </summary>
        private void AnnounceCalletecCloudTime()
        {
            // The time and advice lines are notified first, then the two flags computed from them.
            OnPropertyChanged(nameof(CalletecCloudTimeLine));
            OnPropertyChanged(nameof(CalletecCloudAdviceLine));
            OnPropertyChanged(nameof(ShowsCalletecCloudTime));
            OnPropertyChanged(nameof(ShowsCalletecCloudAdvice));
        }

        /// <summary>
        /// Must be called when Render is pressed and before the first state report. Otherwise the
        /// Running window measures from the previous render's press.
        /// </summary>
        private void BeginCalletecCloudClock(DateTimeOffset pressedAt)
        {
            // Both anchors start at the press. If no hold is ever seen, the Running line measures
            // the whole render from the press.
            _calletecCloudPressedAt = pressedAt;
            _calletecCloudSince = pressedAt;
            // Clearing the held flag and the live line makes sure nothing from a previous render
            // carries into this one. The time line falls back to the quote until the first state
            // arrives.
            _calletecCloudSeenHeld = false;
            _calletecCloudLiveLine = null;
        }

        /// <summary>
        /// Keeps THIS render page's Held/Running line fresh whenever it speaks it, and
        /// carries the same deadline value Stuckness reads for the episode. Another
        /// section's read of this job (the pool page's own poll with its own cancel,
        /// the packet launch's own passage line) leaves this clock pair alone, so
        /// writing one kind's own times/deadline never renames another kind's window.
        /// </summary>
        /// <param name="state">The state the read said.</param>
        /// <param name="heldUntilMs">
        /// The host deadline for this hold, its episode key. Rebound while the same
        /// holding hold is being shown: a late or merged read must name the deadline
        /// of the job the user actually pressed, never a later job's.
        /// </param>
        internal string SayCalletecCloudRenderState(string state, long? heldUntilMs)
        {
            // A null or final state returns null and leaves the live line alone. The last Held or
            // Running line stays shown until the clock is ended.
            if (state == null || CalletecCloudJobStates.IsTerminal(state)) return null;

            // The instant is taken in UTC and turned into local time only when passed to the
            // wording, so comparisons and stored anchors stay free of time-zone offsets.
            var now = _clock.GetUtcNow();
            string line = null;
            // An exact, case-sensitive match. Any other non-final state, "Held" in capitals
            // included, takes the running branch.
            if (state == "held")
            {
                // A captured MACHINE hold never changes the state, so the typed state is
                // not a restart of the estimate. HOW LONG IT HAS BEEN HELD is not a window
                // that stands when the hold is in its third day either: the cloud re-armed
                // a six-hour soft ceiling with every checkpoint, so a window anchored at
                // the press could only ever be behind the clock.
                _calletecCloudSeenHeld = true;
                // The held line is built from the quote, the press time, an optional deadline and
                // now. It is the only line this method returns to its caller.
                string taskName = "this scene";
                var estimate = _calletecCloudEstimate;
                // A hold is measured from the press and not from the since anchor, so a render
                // held from the start shows its whole wait.
                var pressedAt = ToLocal(_calletecCloudPressedAt);
                // A missing heldUntilMs gives no deadline. A present one is read as Unix
                // milliseconds in UTC and then shown in the clock's local zone.
                System.DateTimeOffset? deadline = heldUntilMs is long ms
                    ? ToLocal(DateTimeOffset.FromUnixTimeMilliseconds(ms))
                    : null;
                // Stored as the live line and also returned, so the caller can use the same
                // sentence elsewhere without building it again.
                line = CalletecCloudTimeCopy.HeldLine(
                    taskName, estimate, pressedAt, deadline, ToLocal(now));
                // With the live line set, the time line shows this Held sentence and not the
                // quote, for as long as the render runs.
                _calletecCloudLiveLine = line;
            }
            else
            {
                // What follows a HELD line is a fresh running window, not the hold quoted
                // on from the press. A missed answer in between resumes rather than
                // restarting: the render really may still be going.
                if (_calletecCloudSeenHeld)
                {
                    // Worked example: pressed at 10:00, held reports from 10:01 to 10:20, first
                    // running report at 10:20. The since anchor moves to 10:20, so the Running
                    // line counts from there. A running report at 10:25 leaves it at 10:20.
                    _calletecCloudSeenHeld = false;
                    // Uses the same instant as the Running line built next, so the first Running
                    // line after a hold always starts from an elapsed time of zero.
                    _calletecCloudSince = now;
                }
                // The running path sets the live line but leaves the local result null, so this
                // method returns null for every running state.
                _calletecCloudLiveLine = CalletecCloudTimeCopy.RunningLine(
                    "this scene", _calletecCloudEstimate,
                    ToLocal(_calletecCloudSince), ToLocal(now));
            }

            // Announced on both paths, so the time and advice properties are refreshed whether the
            // state was held or running.
            AnnounceCalletecCloudTime();
            // Non-null only after a held state. A running, final or null state returns null.
            return line;
        }

        /// <summary>
        /// Call it when a render ends. Without it the last Held or Running line would stay in place
        /// of the quote.
        /// </summary>
        private void EndCalletecCloudClock()
        {
            // Clearing the live line makes the time line fall back to the quote. Once rendering is
            // false, the advice line can show again.
            _calletecCloudLiveLine = null;
            AnnounceCalletecCloudTime();
        }

        /// <summary>
        /// Keeps the same instant and changes only its offset to the clock's local zone. A fake
        /// TimeProvider's zone therefore also decides how every shown time reads.
        /// </summary>
        private DateTimeOffset ToLocal(DateTimeOffset at)
            => TimeZoneInfo.ConvertTime(at, _clock.LocalTimeZone);
    }
}
