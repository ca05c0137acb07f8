/*
 * Decides where a new likeness trains, explains each choice and deletes a draft likeness along
 * with its run files. Deletion retires the run folders first, then waits a bounded time for an
 * import in progress, and only then clears the form and forgets the identity. The training choice
 * is built from several inputs: whether the graphics card can host training, the staged models,
 * the runtime resolver, the compute intent in settings and the state of the cloud service.
 * `_switchPosition` holds the person's pick, and `WhereTrainingRuns` overrides it whenever the
 * rules force a side. Two side cards are built once, rewritten by `RefreshTheSides`, and their
 * buttons reach Settings or Cloud GPU only after `AttachSettings` and `AttachCloudGpu` have
 * connected those surfaces.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Controls;
using DradeDor.FirstRun;
using DradeDor.Likeness;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Ceremony.Passage;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.NewLikeness.WindowRecording;
using DradeDor.Sections.Settings;
using DradeDor.Sections.Work;
using DradeDor.Sections.Retirement;
using DradeDor.Wizard;
using Calletec.Core.Analysis;
using Calletec.Core.Cloud;
using Calletec.Core.Lifecycle;
using DradeDor.Navigation;
using DradeDor.Ceremony;
using Calletec.Infrastructure.RunPod;

using ICloudGpuSurface = DradeDor.Navigation.ICloudGpuSurface;

namespace DradeDor.Sections.NewLikeness;

/// <summary>
/// The New Likeness screen: naming a likeness, its photographs, and where its training runs.
/// </summary>
public sealed partial class NewLikenessViewModel:ObservableObject,ICalletecCloudTrainWatch,INamesItsTab,IScreenWithSteps,IWindowRecordingHost
{
    private async Task DeleteWithItsRunFilesAsync(string likenessId,string name,IReadOnlyList<string> runFolders)
    {
        // A non-null reason from `RunFilesWithheld` stops the deletion before any file, flag or
        // form state is touched.
        var withheld=RunFilesWithheld(name);
        if(withheld is not null){_notice?.Show(Notice.Answer("Before this likeness can be deleted",withheld));return;}
        // The photograph paths are captured before the await, so the later sweep only removes
        // photographs that were in the draft when deletion began. Images added during retirement
        // are left alone.
        var itsPhotographs=new HashSet<string>(_draft.Images.Select(image=>image.Path),PathComparer);
        string? kept=null;
        // Marks which likeness is being retired for as long as the await runs. The `finally`
        // clears the mark on every exit, including the early returns.
        _deletingRunFilesOf=likenessId;
        try
        {
            await _retirement.RetireAsync(
                new RetirementRequest(likenessId,name,LikenessLifecycle.NewDraft(),runFolders))
                .ConfigureAwait(true);
        }
        catch(RetirementCopiesKeptException exception)
        {
            // Retirement finished but some copies stayed. The message is held and shown after the
            // draft is cleared, instead of stopping the deletion.
            kept=exception.Message;
        }
        catch(InvalidOperationException exception)
        {
            // The exception's own message becomes the reason shown, and the draft stays exactly as
            // it was.
            _notice?.Show(Notice.Answer("Before this likeness can be deleted",exception.Message));
            return;
        }
        catch(Exception exception) when(exception is not OutOfMemoryException)
        {
            // Any other failure, except running out of memory, gets one general message and also
            // leaves the draft untouched.
            _notice?.Show(Notice.Answer("Before this likeness can be deleted",
                "Some files could not be removed. Close anything using this likeness and try again."));
            return;
        }
        finally
        {
            _deletingRunFilesOf=null;
        }
        // Deleting waits its turn behind an import already on its way in, for a limited time.
        var giveUp=DateTimeOffset.UtcNow+ArrivalWait;
        // The loop ends when the import finishes, another likeness takes the screen, the view
        // model is disposed, or `ArrivalWait` runs out. It checks again every `ArrivalPoll`, and
        // `ConfigureAwait(true)` keeps the continuation on the captured context.
        while(IsImporting&&StillShows(likenessId)&&!_disposed&&DateTimeOffset.UtcNow<giveUp)
            await Task.Delay(ArrivalPoll).ConfigureAwait(true);
        string? spared=null;
        // `StillShows` is also true when there is no identity service or no current likeness, so
        // the draft is cleared in those cases too.
        if(StillShows(likenessId)&&!_disposed)
        {
            // If the import is still running after the wait, an empty list is passed so no
            // photographs are swept. The person is then told their photographs stayed.
            var imported=IsImporting;
            DeleteTheDraft(likenessId,imported?new List<DraftImage>():_draft.Images
                .Where(image=>itsPhotographs.Contains(image.Path)).ToList());
            spared=imported?LikenessDeletionCopy.PhotographsStayed(name):null;
        }
        // Both messages are joined with one space. For example, spared "A" and kept "B" give "A
        // B"; when both are null, nothing is shown.
        string? answer=(spared,kept) switch
        {
            (null,null)=>null,
            (not null,null)=>spared,
            (null,not null)=>kept,
            (not null,not null)=>spared+" "+kept,
        };
        if(answer is not null)
            _notice?.Show(Notice.Answer("Some files were kept",answer));
    }

    /// <summary>
    /// Having no identity service or no current likeness counts as still showing. Ids are compared
    /// without regard to case.
    /// </summary>
    private bool StillShows(string likenessId)
        =>_identities?.Current is not {} current
          ||string.Equals(current.Id,likenessId,StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This overload copies every current image, so the whole draft's photographs are swept.
    /// </summary>
    private void DeleteTheDraft(string likenessId)
        =>DeleteTheDraft(likenessId,_draft.Images.ToList());

    /// <summary>
    /// Removes the given source photographs of this likeness, then resets the form to a blank one
    /// and forgets the likeness's identity.
    /// </summary>
    private void DeleteTheDraft(string likenessId,List<DraftImage> going)
    {
        // The list was copied before this call, so the form reset that follows cannot change what
        // is swept. An empty list skips the sweep entirely.
        if(going.Count>0)
            SweepAway(going, clearsTheSet: true);
        // The form is reset and the name blanked before the identity is forgotten.
        BeginANewLikeness();
        Name=string.Empty;
        _identities?.Forget(likenessId);
    }

    /// <summary>Whether any part of this likeness has moved past <see cref="LikenessPartState.None"/>.</summary>
    private bool HasAPartMade(string likenessId)
        =>_registry?.Likenesses.FirstOrDefault(entry=>string.Equals(entry.Id,likenessId,StringComparison.OrdinalIgnoreCase))
            is { } entry&&entry.Parts.Any(part=>part.State!=DradeDor.Likeness.LikenessPartState.None);

    /// <summary>
    /// Unlike `StillShows`, this is false when there is no current likeness or the id is blank.
    /// </summary>
    private bool IsTheLikenessOnScreen(string likenessId)
        =>!string.IsNullOrWhiteSpace(likenessId)&&_identities?.Current is { } current
          &&string.Equals(current.Id,likenessId,StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the choice of where training runs shows — there is a choice and photographs are in.</summary>
    public bool ShowsExecutionChoice=>_executionChoice is not null&&HasPhotographs;

    /// <summary>
    /// Whether this likeness might be trained on this computer: its graphics card can host the
    /// training, the models and the tools that run it are here, and settings don't send training
    /// to a rented GPU — unless Calletec Cloud is off while settings ask for it.
    /// </summary>
    public bool OffersThisComputer=>_machineCanHostCuda
                                   &&LocalModelsAndRuntimeAreHere
                                   &&(_computeIntent?.Current!=ComputeIntent.RentedGpu
                                      ||IsCalletecCloudOffOnCloudOnly);

    /// <summary>
    /// Whether the files and tools that train on this computer are on it — every runtime
    /// component present, when there is something to check with; with nothing to check, yes.
    /// </summary>
    private bool LocalModelsAndRuntimeAreHere
        =>(_stagedModels is null&&_runtimeResolver is null)||(_stagedModels?.IsPresent==true&&RuntimeIsPresent());

    /// <summary>
    /// Whether the models for training on this computer are still due: the card can host the
    /// training, settings don't send it to a rented GPU, and the models are not complete.
    /// </summary>
    public bool LocalModelsAreStillDue
        =>_machineCanHostCuda&&_computeIntent?.Current!=ComputeIntent.RentedGpu
          &&_stagedModels is {IsPresent:false};

    /// <summary>
    /// Whether the training tools on this computer are still due — the models are already here
    /// but the runtime components are not.
    /// </summary>
    public bool LocalToolsAreStillDue
        =>_machineCanHostCuda&&_computeIntent?.Current!=ComputeIntent.RentedGpu
          &&_stagedModels is {IsPresent:true}&&_runtimeResolver is not null
          &&!RuntimeIsPresent();

    /// <summary>
    /// Whether every runtime component is here — in dev mode, or with its interpreter on disk.
    /// Without a resolver, no.
    /// </summary>
    private bool RuntimeIsPresent()
    {
        if(_runtimeResolver is null)return false;
        try
        {
            // The resolver is produced again on every call. Any exception from producing it or
            // from resolving a component, except running out of memory, counts as not present.
            var resolver=_runtimeResolver();
            // Every component must pass. A dev-mode environment passes without checking for its
            // interpreter file, and an empty component list passes.
            return RuntimeComponentsHere.All.All(component=>
            {
                var env=resolver.Resolve(component);
                return env.IsDevMode||File.Exists(env.InterpreterPath);
            });
        }
        catch(Exception exception) when(exception is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether the rented side has somewhere to go — an own RunPod key set up where that route
    /// is open, Hostinger chosen, or Calletec Cloud ready to train.
    /// </summary>
    public bool IsCloudGpuSetUp
        =>(_providerKeys is not null
           &&OwnKeyRunPodRouteIsOpen
           &&CloudGpu.RunPodSetupWizard.IsConfigured(_providerKeys))
          ||UsesHostingerForRentedRuns
          ||IsCalletecCloudTrainReady;

    /// <summary>
    /// Whether the user's own RunPod route may be selected at all. When it can't, an own key's
    /// setup alone doesn't open the rented side.
    /// </summary>
    private bool OwnKeyRunPodRouteIsOpen
        =>_providerChoice?.CanSelect("runpod")??true;

    /// <summary>Whether Hostinger may be selected and is the chosen provider for rented runs.</summary>
    private bool UsesHostingerForRentedRuns
        =>_providerChoice?.CanSelect("hostinger")==true
          &&string.Equals(_providerChoice.SelectedProviderId,"hostinger",StringComparison.Ordinal);

    /// <summary>Whether the "a GPU you rent" side for this training could go.</summary>
    public bool OffersRentedGpu=>IsCloudGpuSetUp;

    /// <summary>
    /// Whether the next step for the rented side is the Cloud GPU setup door.
    /// </summary>
    public bool OffersCloudGpuSetup
        =>!IsCloudGpuSetUp;

    /// <summary>
    /// Whether settings send training to Calletec Cloud while Calletec Cloud is not on here.
    /// </summary>
    public bool IsCalletecCloudOffOnCloudOnly
    {
        get
        {
            // This is only false-or-check when settings ask for the rented GPU and the cloud view
            // uses the cloud service's branding; otherwise it is false. In that case the answer is
            // simply whether the service is not on here.
            if(_computeIntent?.Current!=ComputeIntent.RentedGpu
               ||_calletecCloudGpu is not {UsesCalletecCloudBranding:true})
                return false;
            return !IsCalletecCloudOnHere;
        }
    }

    /// <summary>
    /// The signed-out case of cloud-only-while-off, taken from the cloud view's sign-in prompt.
    /// </summary>
    public bool IsCalletecCloudSignedOutOnCloudOnly
        =>IsCalletecCloudOffOnCloudOnly&&_calletecCloudGpu?.ShowsCalletecCloudSignIn==true;

    /// <summary>
    /// The unavailable case of cloud-only-while-off, taken from the cloud view's not-available
    /// flag.
    /// </summary>
    public bool IsCalletecCloudUnavailableOnCloudOnly
        =>IsCalletecCloudOffOnCloudOnly&&_calletecCloudGpu?.ShowsCalletecCloudNotAvailable==true;

    /// <summary>
    /// True only in the unavailable case, and only when this computer takes the training or the
    /// card could never host it.
    /// </summary>
    private bool HidesCloudDoorWhileUnavailable
        =>IsCalletecCloudUnavailableOnCloudOnly
          &&(OffersThisComputer||!_machineCanHostCuda);

    /// <summary>
    /// The person is signed in and the service is available but off here, and some opt-in route
    /// exists to turn it on.
    /// </summary>
    public bool IsCalletecCloudOffButSignedIn
        =>_calletecCloudGpu is {UsesCalletecCloudBranding:true}
          &&!_calletecCloudGpu!.ShowsCalletecCloudSignIn
          &&!_calletecCloudGpu.ShowsCalletecCloudNotAvailable
          &&!IsCalletecCloudOnHere
          &&CanTurnOnCalletecCloudHere;

    /// <summary>
    /// Either the cloud view's opt-in or the standalone opt-in is enough for turning the service on
    /// from this panel.
    /// </summary>
    private bool CanTurnOnCalletecCloudHere
        =>_calletecCloudGpu?.CalletecCloudOptIn is not null
          ||_calletecOptIn is not null;

    /// <summary>
    /// Empty in the cloud-only-while-off case; there, `WhereTrainingRunsNote` supplies the words
    /// through `CloudOnlyTrainNote`.
    /// </summary>
    public string CloudGpuSetupLineText
        =>IsCalletecCloudOffOnCloudOnly ? string.Empty :
          IsCalletecCloudOffButSignedIn ? "Calletec Cloud is off." : "Cloud GPU isn't set up yet.";

    /// <summary>
    /// The order of checks sets the label. Signed out gives "Sign in". Outside
    /// cloud-only-while-off, it is "Turn on" when signed in but off, else "Open Cloud GPU". In
    /// cloud-only-while-off, it is "Turn on" when this computer is offered, else "Open Settings".
    /// </summary>
    public string CloudGpuSetupLinkLabel
        =>IsCalletecCloudSignedOutOnCloudOnly ? "Sign in" :
          !IsCalletecCloudOffOnCloudOnly
            ? (IsCalletecCloudOffButSignedIn ? "Turn on" : "Open Cloud GPU")
            : (OffersThisComputer ? "Turn on" : "Open Settings");

    /// <summary>
    /// Created once and reused. The command calls `ThisComputerSideAction` when clicked, so the
    /// button follows the current state rather than the state when the card was built.
    /// </summary>
    private WhereTrainingRunsSide ThisComputerSide
        =>_thisComputerSide??=new WhereTrainingRunsSide(
            WhereTrainingRunsOption.ThisComputer,"This computer",
            new RelayCommand(()=>RunSideAction(ThisComputerSideAction().Action)));

    /// <summary>
    /// The title given here is only the first one; `RefreshTheSides` rewrites it whenever the
    /// branding changes.
    /// </summary>
    private WhereTrainingRunsSide CloudSide
        =>_cloudSide??=new WhereTrainingRunsSide(
            WhereTrainingRunsOption.RentedGpu,CloudSideTitle,
            new RelayCommand(()=>RunSideAction(CloudSideAction().Action)));

    private string CloudSideTitle
        =>_calletecCloudGpu is {UsesCalletecCloudBranding:true}?CalletecCloudPlace:"A GPU you rent";

    public IReadOnlyList<WhereTrainingRunsSide> WhereTrainingRunsSides
    {
        get
        {
            // With no choice to make, or a card that cannot host training, there are no side
            // cards. `HasWhereTrainingRunsOptions` is then false.
            if(_executionChoice is null||!_machineCanHostCuda)
                return Array.Empty<WhereTrainingRunsSide>();
            if(_bothSideCards is null)
            {
                // The first read builds the pair and fills in their state. Later reads return the
                // same two instances, which change only through `RefreshTheSides`.
                _bothSideCards=[ThisComputerSide,CloudSide];
                RefreshTheSides();
            }
            return _bothSideCards;
        }
    }

    /// <summary>The side that runs the training — the face control of <see cref="WhereTrainingRunsSides"/>.</summary>
    public WhereTrainingRunsSide? SelectedWhereTrainingRunsSide
    {
        get
        {
            // The list pattern needs exactly two non-null cards; anything else gives no selection.
            if(WhereTrainingRunsSides is not [{} thisComputer,{} cloud])return null;
            var chosen=WhereTrainingRuns==RemoteExecutionChoice.OnARentedGpu?cloud:thisComputer;
            // A side that is not ready gives null, so the control shows nothing selected instead
            // of a side that cannot train.
            return chosen.IsReady?chosen:null;
        }
        set
        {
            // Picking a side that is not ready is ignored, leaving the switch where it was.
            if(value is {IsReady:true})
                ChooseWhereTrainingRuns(value.Choice);
        }
    }

    private (string? Reason,string? ActionLabel,SideAction Action) ThisComputerSideAction()
    {
        // The first matching case wins: offered, then settings pointing at the rented GPU, then
        // models missing, then tools missing.
        if(OffersThisComputer)return(null,null,SideAction.None);
        if(_computeIntent?.Current==ComputeIntent.RentedGpu)
            return("Settings is set to Calletec Cloud.","Open Settings",SideAction.OpenSettings);
        if(LocalModelsAreStillDue)
            return("The models for training on this computer are not here yet.","Install the models",SideAction.InstallModels);
        if(LocalToolsAreStillDue)
            return("The training tools are not on this computer yet.","Install the tools",SideAction.InstallTools);
        // This is reached, for example, when the card cannot host training: there is no reason and
        // no button.
        return(null,null,SideAction.None);
    }

    private (string? Reason,string? ActionLabel,SideAction Action) CloudSideAction()
    {
        // Once the rented side is offered, it has no reason or button. Otherwise the checks go in
        // order: no branding, signed out, unavailable, then off here.
        if(OffersRentedGpu)return(null,null,SideAction.None);
        if(_calletecCloudGpu is not {UsesCalletecCloudBranding:true})
            return("Cloud GPU isn't set up yet.","Open Cloud GPU",SideAction.OpenCloudGpu);
        if(_calletecCloudGpu.ShowsCalletecCloudSignIn)
            return("Sign in to Calletec Cloud to train there.","Sign in",SideAction.OpenCloudGpu);
        // Unavailable has no action label and `SideAction.None`, so the card shows the reason
        // without a button.
        if(_calletecCloudGpu.ShowsCalletecCloudNotAvailable)
            return("Calletec Cloud can't train right now.",null,SideAction.None);
        if(!IsCalletecCloudOnHere)
            return CanTurnOnCalletecCloudHere
                ? ("Calletec Cloud is off.","Turn on",SideAction.TurnOnCalletecCloud)
                : ("Calletec Cloud is off.","Open Cloud GPU",SideAction.OpenCloudGpu);
        // The fallback when the service reports itself on here but the rented side is still not
        // set up.
        return("Cloud GPU isn't set up yet.","Open Cloud GPU",SideAction.OpenCloudGpu);
    }

    /// <summary>Rewrites both sides' line and action from the two doors' current state.</summary>
    private void RefreshTheSides()
    {
        // The action is thrown away here; each card's command works it out again when clicked.
        var (thisComputerReason,thisComputerAction,_)=ThisComputerSideAction();
        var thisComputer=ThisComputerSide;
        thisComputer.Meaning=ThisComputerDoesTheWork;
        thisComputer.IsReady=OffersThisComputer;
        thisComputer.Reason=thisComputerReason;
        thisComputer.ActionLabel=thisComputerAction;
        var (cloudReason,cloudAction,_)=CloudSideAction();
        var cloud=CloudSide;
        cloud.Title=CloudSideTitle;
        // An unbranded rented side gets an empty meaning line.
        cloud.Meaning=_calletecCloudGpu is {UsesCalletecCloudBranding:true}?CalletecCloudDoesTheWork:"";
        cloud.IsReady=OffersRentedGpu;
        cloud.Reason=cloudReason;
        cloud.ActionLabel=cloudAction;
    }

    /// <summary>Takes whichever door a button on one of the two sides leads to.</summary>
    private void RunSideAction(SideAction action)
    {
        switch(action)
        {
            // `OpenSettings` and `InstallModels` both open Settings plainly. Only `InstallTools`
            // opens it with the named tools gap.
            case SideAction.OpenSettings:
            case SideAction.InstallModels:
                // If the surface has not been attached yet, nothing happens. `SideAction.None`
                // matches no case and does nothing.
                _settingsSurface?.Show();
                break;
            case SideAction.InstallTools:
                _settingsSurface?.Show(NamedToolsGap.TrainingToolsNotInstalled,
                    NamedToolsGapOrigin.StoppedRun);
                break;
            case SideAction.TurnOnCalletecCloud:
                TurnOnCalletecCloud();
                break;
            case SideAction.OpenCloudGpu:
                _cloudGpuSurface?.Show();
                break;
        }
    }

    /// <summary>
    /// Turns Calletec Cloud on from the New Likeness panel instead of taking the person out to
    /// Settings and back. When no cloud tier is chosen yet, the standard tier is chosen with it.
    /// Then the page is revisited.
    /// </summary>
    internal void TurnOnCalletecCloud()
    {
        // The cloud view's opt-in command is preferred when it exists and can execute. Otherwise
        // the standalone opt-in is used, and with neither, nothing changes.
        if(_calletecCloudGpu?.CalletecCloudOptIn?.OptInCommand is {} optInCommand
           &&optInCommand.CanExecute(null))
            optInCommand.Execute(null);
        else
            _calletecOptIn?.SetOptedIn(true);
        // The tier is set only when the service now reports itself on and no tier id, null or
        // empty, is chosen yet.
        if(IsCalletecCloudOnHere&&_calletecTierSelection is {SelectedTierId:null or ""})
            _calletecTierSelection.SetTier("standard");
        // Revisiting recomputes the switch, the tier and the announcements with the service now
        // on.
        Revisit();
    }

    /// <summary>
    /// The places a likeness can train, in printed order — this computer when it is offered and
    /// the rented GPU when it is set up.
    /// </summary>
    public IReadOnlyList<WhereTrainingRunsOption> WhereTrainingRunsOptions
        =>OffersThisComputer
            ? OffersRentedGpu?BothSides:ThisComputerOnly
            : OffersRentedGpu?RentedGpuOnly:NoSide;

    /// <summary>Whether the chooser names more than one side.</summary>
    public bool HasWhereTrainingRunsOptions=>WhereTrainingRunsSides.Count>1;

    /// <summary>Shown above the side buttons.</summary>
    public bool ShowsWhereTrainingRunsLabel=>HasWhereTrainingRunsOptions;

    /// <summary>
    /// Whether settings say training runs on this machine — the one setup that downloads this
    /// computer's trainer and the files a training needs.
    /// </summary>
    public bool SetupOwnsDownloadFootprint=>_computeIntent?.Current==ComputeIntent.ThisMachine;

    /// <summary>
    /// Whether only the rented side can train — the card can't host the training, or settings
    /// send it to a rented GPU and this computer isn't offered.
    /// </summary>
    private bool OnlyTheRentedSideCanTrain
        =>!_machineCanHostCuda
          ||_computeIntent?.Current==ComputeIntent.RentedGpu&&!OffersThisComputer;

    /// <summary>Where a training of this likeness runs.</summary>
    public RemoteExecutionChoice WhereTrainingRuns
    {
        get
        {
            // These overrides ignore the stored switch. For example, with the switch on `LocalGpu`
            // and a card that cannot host training, the answer is `RentedGpu`.
            if(OnlyTheRentedSideCanTrain||SendsBothToCalletecCloudNow)
                return RemoteExecutionChoice.OnARentedGpu;
            // A stored rented pick whose side is no longer set up reads as this computer, but the
            // stored position itself stays rented.
            if(_switchPosition==RemoteExecutionChoice.OnARentedGpu&&!OffersRentedGpu)
                return RemoteExecutionChoice.OnThisMachine;
            return _switchPosition;
        }
    }

    /// <summary>
    /// Whether this training goes to Calletec Cloud inside the Both setup: the switch is on this
    /// computer, Calletec Cloud is ready to train, and another likeness already trains on this
    /// computer.
    /// </summary>
    private bool SendsBothToCalletecCloudNow
        =>_switchPosition==RemoteExecutionChoice.OnThisMachine
          &&_computeIntent?.Current==ComputeIntent.Both
          &&_calletecCloudGpu is not null&&_calletecJobStarter is not null
          &&OffersRentedGpu&&IsCalletecCloudTrainReady
          &&AnotherLikenessTrainsOnThisComputer;

    /// <summary>
    /// The same question as <see cref="WhereTrainingRuns"/>, as one of the offered options —
    /// none when the side it names isn't offered.
    /// </summary>
    public WhereTrainingRunsOption? SelectedWhereTrainingRuns
    {
        get
        {
            // Turns the effective side into an option and returns null when that option is not
            // offered, for example when neither side is.
            var chosen=WhereTrainingRuns==RemoteExecutionChoice.OnARentedGpu
                ?WhereTrainingRunsOption.RentedGpu
                :WhereTrainingRunsOption.ThisComputer;
            return WhereTrainingRunsOptions.Contains(chosen)?chosen:null;
        }
        set
        {
            if(value is not null)
                ChooseWhereTrainingRuns(value.Choice);
        }
    }

    /// <summary>Whether this training runs on this computer.</summary>
    public bool TrainsOnThisMachine
    {
        // Only assigning true selects a side; assigning false does nothing.
        get=>WhereTrainingRuns==RemoteExecutionChoice.OnThisMachine;
        set
        {
            if(value)
                ChooseWhereTrainingRuns(RemoteExecutionChoice.OnThisMachine);
        }
    }

    /// <summary>Whether this training runs on a rented GPU.</summary>
    public bool TrainsOnARentedGpu
    {
        get=>WhereTrainingRuns==RemoteExecutionChoice.OnARentedGpu;
        set
        {
            if(value)
                ChooseWhereTrainingRuns(RemoteExecutionChoice.OnARentedGpu);
        }
    }

    /// <summary>
    /// Names where this selected likeness will run and what data leaves this computer for a
    /// rented run.
    /// </summary>
    public string? WhereTrainingRunsNote
    {
        get
        {
            // Nothing is shown when the choice is hidden. A lack of credits outranks every other
            // note.
            if(!ShowsExecutionChoice)return null;
            if(HasNoCalletecCloudCredits)return NoCreditsStartRefusal;
            // A card that cannot host training never offers this computer, so the note only says
            // whether the cloud is ready, unavailable, offered through another route, or absent.
            if(!_machineCanHostCuda)
                return IsCalletecCloudTrainReady
                    ? "The training will run on Calletec Cloud. Your photographs leave this computer for that run."
                    : IsCalletecCloudUnavailableOnCloudOnly
                        ? "Calletec Cloud can't train right now. Come back to train when it is available again."
                        : OffersRentedGpu
                            ? TrainingExecutionChoiceCopy.RentedGpuNotAskedNoteIn(_places?.Choice)
                            : "Calletec did not ask where the training will run. Training asks for a graphics card no Mac has, so this computer was never one of the answers.";
            // A rented run names the cloud service when it is ready, the cloud-only note when
            // settings ask for the rented GPU, and otherwise the provider's own wording.
            if(WhereTrainingRuns==RemoteExecutionChoice.OnARentedGpu)
            {
                if(IsCalletecCloudTrainReady)
                    return "The training will run on Calletec Cloud. Your photographs leave this computer for that run.";
                if(_computeIntent?.Current==ComputeIntent.RentedGpu)
                    return CloudOnlyTrainNote;
                return _places is not null
                    ? TrainingExecutionChoiceCopy.RentedGpuChosenNoteIn(_places.Choice)
                    : "The training will run on a GPU you rent in your own RunPod account. Scenes render on this computer whenever its graphics card can hold them. Your photographs go to a small store in a place you allow, one that exists only for the length of the run and is deleted when your likeness has arrived. A render's likeness goes to a store of the same kind for a session, set on the Cloud GPU screen: one that stands only while you are rendering and is deleted within an hour of your last frame, or when you close Calletec; nothing stays behind unless you ask it to.";
            }
            // A run on this computer gets a note only when settings point at the cloud and the
            // cloud is off here.
            return IsCalletecCloudOffOnCloudOnly?CloudOnlyTrainNote:null;
        }
    }

    private string CloudOnlyTrainNote
    {
        get
        {
            // Unavailable is checked before signed out, and signed out before plainly off. Each
            // wording changes depending on whether this computer is offered.
            if(IsCalletecCloudUnavailableOnCloudOnly)
                return OffersThisComputer
                    ? "Calletec Cloud can't train right now. This training runs on this computer instead."
                    : _machineCanHostCuda
                        ? "Calletec Cloud can't train right now. To train on this computer, choose This computer in Settings."
                        : "Calletec Cloud can't train right now. Come back to train when it is available again.";
            if(IsCalletecCloudSignedOutOnCloudOnly)
                return OffersThisComputer
                    ? "Sign in to Calletec Cloud to train there."
                    : "Settings is set to Calletec Cloud. Sign in to Calletec Cloud to train there.";
            return OffersThisComputer
                ? "Calletec Cloud is off."
                : "Settings is set to Calletec Cloud. Calletec Cloud is off.";
        }
    }

    /// <summary>
    /// Whether the rental is the one being estimated — on this computer an hour figure would
    /// describe nothing the person pays.
    /// </summary>
    private bool EstimatesARentedRun=>ShowsExecutionChoice&&TrainsOnARentedGpu;

    /// <summary>Whether the choice shows but neither side can take the training yet.</summary>
    public bool NeedsCloudGpuSetup=>ShowsExecutionChoice&&!OffersThisComputer&&!OffersRentedGpu;

    /// <summary>
    /// `_openCloudGpuCommand` is refreshed by `AttachCloudGpu` so its can-execute is checked again
    /// once a surface exists.
    /// </summary>
    public CommunityToolkit.Mvvm.Input.IRelayCommand OpenCloudGpuCommand=>_openCloudGpuCommand;

    /// <summary>
    /// `_openSettingsCommand` is refreshed by `AttachSettings` in the same way.
    /// </summary>
    public CommunityToolkit.Mvvm.Input.IRelayCommand OpenSettingsCommand=>_openSettingsCommand;

    /// <summary>
    /// Connects the Cloud GPU screen the rented-GPU buttons lead to. Until the shell binds it,
    /// those buttons fire nothing.
    /// </summary>
    public void AttachCloudGpu(ICloudGpuSurface surface)
    {
        // A null surface throws. A new surface replaces the old one, and the command is told to
        // re-check whether it can run.
        ArgumentNullException.ThrowIfNull(surface);
        _cloudGpuSurface=surface;
        _openCloudGpuCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Connects the Settings screen the settings buttons lead to.</summary>
    public void AttachSettings(ISettingsSurface surface)
    {
        // A null surface throws. The command is then told to re-check its can-execute against the
        // new surface.
        ArgumentNullException.ThrowIfNull(surface);
        _settingsSurface=surface;
        _openSettingsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The window is becoming this surface again: its copy and routes may be stale, so the
    /// choice of where training runs is checked and announced anew.
    /// </summary>
    public void Revisit()
    {
        // With no execution choice, nothing is re-checked and nothing is announced.
        if(_executionChoice is null)return;
        // A rented side that is no longer set up gives way to this computer when it can train.
        if(_switchPosition==RemoteExecutionChoice.OnARentedGpu
           &&!OffersRentedGpu
           &&OffersThisComputer)
        {
            // Unlike the temporary fallback in `WhereTrainingRuns`, this stores this computer as
            // the pick and records it for the submit.
            _switchPosition=RemoteExecutionChoice.OnThisMachine;
            RecordWhereTrainingRunsForTheSubmit();
        }
        // The tier is checked before the announcement, so listeners read the settled state; the
        // rented cards are read after.
        EnsureCloudTierWhenTrainingOnCloud();
        AnnounceExecutionChoiceChanged();
        ReadRentedCards();
    }

    /// <summary>
    /// Whether training has somewhere to go — there is no choice to make, or either side is offered.
    /// </summary>
    private bool HasSomewhereToRun
        =>_executionChoice is null||OffersThisComputer||OffersRentedGpu;

    /// <summary>
    /// Gives the switch its position when the page opens or gets a different likeness, and
    /// records it as the choice to submit.
    /// </summary>
    private void OpenTheSwitchOnItsDefault()
    {
        if(_executionChoice is null)return;
        // Remembers whether the stored choice asked for the rented side before the switch is set
        // to its opening position.
        _lastTrainAskedForCalletecCloud=_executionChoice.Choice==RemoteExecutionChoice.OnARentedGpu;
        // The opening position ignores the stored choice and depends only on what this computer
        // can offer.
        _switchPosition=ResolveOpeningSwitchPosition();
        RecordWhereTrainingRunsForTheSubmit();
    }

    private RemoteExecutionChoice ResolveOpeningSwitchPosition()
    {
        // This machine when it can run the training, otherwise the rented side.
        if(!_machineCanHostCuda||!OffersThisComputer)return RemoteExecutionChoice.OnARentedGpu;
        return RemoteExecutionChoice.OnThisMachine;
    }

    /// <summary>
    /// The one place the chosen training side changes through the switch; a rented side that
    /// isn't set up can't be chosen.
    /// </summary>
    private void ChooseWhereTrainingRuns(RemoteExecutionChoice choice)
    {
        // With no choice or a card that cannot host training, the switch does not move;
        // `WhereTrainingRuns` already forces the rented side.
        if(_executionChoice is null||!_machineCanHostCuda)return;
        if(choice==RemoteExecutionChoice.OnARentedGpu&&!OffersRentedGpu)return;
        // Choosing the current position again records nothing and announces nothing.
        if(_switchPosition==choice)return;
        _switchPosition=choice;
        // The side chosen here is the one a train again asks for, as the stored choice is when the page opens.
        _lastTrainAskedForCalletecCloud=choice==RemoteExecutionChoice.OnARentedGpu;
        RecordWhereTrainingRunsForTheSubmit();
        AnnounceExecutionChoiceChanged();
        // Choosing the rented side reads its cards, and choosing this computer forgets them.
        if(choice==RemoteExecutionChoice.OnARentedGpu)ReadRentedCards();
        else ForgetRentedCards();
    }
}
