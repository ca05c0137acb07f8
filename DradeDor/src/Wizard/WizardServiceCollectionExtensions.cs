/*
 * Registers, once each and without replacing earlier registrations, the services a
 * likeness-creation wizard needs: stores, base-model availability, a shared draft, a status area
 * and the flow ViewModels. The draft factory is where the parts meet. It builds the draft with a
 * recipe source and adopts the active recipe. When a data root store exists, it attaches an
 * autosaver and re-runs both on every committed data root. A file-backed draft store also gets two
 * handlers, which turn its set-aside and save-failed events into warnings on the shared status
 * area, marshalled to the UI thread when a dispatcher is present.
 */
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Sections.Consent;
using Calletec.Core.Training;
using Calletec.Infrastructure.Hardware;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.ModelChoice;
using Calletec.Infrastructure.Models;
using Calletec.Infrastructure.Transfer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace DradeDor.Wizard;

/// <summary>
/// Registers the wizard's services: a singleton draft, its store, the base-model
/// availability the Collect ViewModel injects, the status area and the transient
/// flow shell.
/// </summary>
public static class WizardServiceCollectionExtensions
{
    /// <summary>
    /// Adds the wizard ViewModels (the flow shell, the draft, the status area, the job
    /// activity). Each whole-flow service is registered ONCE, with <c>TryAdd</c>, so
    /// nothing registered upstream in this graph is overwritten.
    /// </summary>
    /// <param name="services">The service collection to add to.</param>
    /// <returns>The same collection, for chaining.</returns>
    public static IServiceCollection AddCalletecWizard(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The draft's file store. It is handed the identity store only when the host
        // also provides the app-data paths and a clock.
        services.TryAddSingleton<IDraftStore>(sp => new FileDraftStore(
            sp.GetRequiredService<IDataRootStore>(),
            sp.GetService<IAppDataPaths>() is not null && sp.GetService<TimeProvider>() is not null
                ? sp.GetService<ILikenessIdentityStore>()
                : null));

        // These registrations can follow the draft store factory because factories run only at
        // resolution, after the whole collection is built.
        services.TryAddSingleton<ILikenessIdentityStore, FileLikenessIdentityStore>();
        services.TryAddSingleton<ILikenessCeremonyStore, FileLikenessCeremonyStore>();
        services.TryAddSingleton<IProjectDocumentStore, FileProjectDocumentStore>();

        // The base-model library, shared by the readiness probe below.
        services.AddCalletecBaseModel();

        // The Collect ViewModel injects this one, never the probe; the probe stays in
        // Calletec.Infrastructure (see IBaseModelAvailability).
        services.TryAddSingleton<IBaseModelAvailability>(sp => new ModelStoreAvailability(
            sp.GetService<IModelStoreProbe>() ?? new ModelStoreProbe(),
            sp.GetService<IDataRootStore>(),
            sp.GetService<IModelRegistry>()));

        // The wizard's one shared draft — TryAddSingleton so a registration made BEFORE
        // this runs wins rather than being overwritten. The active recipe is adopted on
        // creation and again whenever a data root is committed.
        services.TryAddSingleton<IWizardProjectDraft>(sp =>
        {
            // GetRequiredService throws if no catalogue is registered. The recipe source falls
            // back in order: an active recipe, else the model choice service wrapped, else the
            // shipped instance.
            WizardProjectDraft draft = new(sp.GetRequiredService<IBaseModelCatalogue>().Profiles)
            {
                ImageRecipes = sp.GetService<IActiveImageRecipe>() is { } active
                                    ? active
                                    : sp.GetService<IModelChoiceService>() is { } choices
                                        ? new ModelChoiceImageRecipe(choices)
                                        : ShippedImageRecipe.Instance,
            };
            draft.AdoptActiveRecipe();

            // The saving is wired only when there is a root store to say WHERE TO, so a
            // host that registers none leaves the draft in this session.
            if (sp.GetService<IDataRootStore>() is { } roots)
            {
                IDraftStore store = sp.GetRequiredService<IDraftStore>();
                // Only a FileDraftStore raises the events wired below. Any other store still
                // autosaves but reports nothing to the status area.
                if (store is FileDraftStore file)
                {
                    // The status area is a singleton, so these warnings land on the same instance
                    // the rest of the app shows.
                    StatusAreaViewModel status = sp.GetRequiredService<StatusAreaViewModel>();
                    IUiDispatcher? uiWhenSet = sp.GetService<IUiDispatcher>();
                    TellTheOwnerWhenADraftIsSetAside(file, status, uiWhenSet);
                    TellTheOwnerWhenADraftIsNotSaved(file, status, uiWhenSet,
                        sp.GetService<ILoggerFactory>()?.CreateLogger("FileDraftStore"));
                }

                // The commit callback below captures this autosaver, so each later commit reaches
                // this same instance.
                DraftAutosaver autosaver = new(draft, store);
                // A second adoption, made after the autosaver exists.
                draft.AdoptActiveRecipe();
                DataRootChoice.WhenCommitted(roots, () =>
                {
                    // The autosaver hears of the new root before the recipe is re-adopted for it.
                    autosaver.OnDataRootCommitted();
                    draft.AdoptActiveRecipe();
                });
            }

            // With no root store, the draft is returned without an autosaver and lives only in
            // memory.
            return draft;
        });

        // The dispose-on-refusal pool writer.
        services.TryAddSingleton<IRefusedPhotographDisposal>(sp => new RefusedPhotographDisposal(
            sp.GetRequiredService<IWizardProjectDraft>(),
            sp.GetService<IDataRootStore>(),
            sp.GetService<IUiDispatcher>()));

        // The app-global status area and the small job activity — both injected by
        // their concrete types.
        services.TryAddSingleton<StatusAreaViewModel>();
        // Transient, so each resolution yields a new instance, unlike the singleton status area.
        services.TryAddTransient<JobActivityViewModel>();

        // The flow shell — transient, never a singleton. TryAdd so an earlier
        // registration wins.
        services.TryAddTransient<MainWizardFlowViewModel>();

        // Returning the same collection lets calls chain.
        return services;
    }

    /// <summary>
    /// When the store sets a draft aside, say it, as a warning, where the owner looks:
    /// the shared status strip.
    /// </summary>
    /// <remarks>
    /// It speaks through the UI dispatcher when one is registered and the event is
    /// raised off the UI thread; with no dispatcher it posts from the raising thread.
    /// </remarks>
    private static void TellTheOwnerWhenADraftIsSetAside(
        FileDraftStore store, StatusAreaViewModel status, IUiDispatcher? ui) =>
        store.SetAside += (_, setAside) =>
        {
            // Read once, so the deferred post below uses the value from this event.
            string notice = setAside.Notice;
            // Three cases: with no dispatcher, the post runs on the raising thread. If already on
            // the UI thread, it runs at once. Otherwise it is queued to the UI thread.
            if (ui is null || ui.CheckAccess())
            {
                _ = status.Post(notice, ToastSeverity.Warn);
                return;
            }

            // Queued, so the warning appears after this handler has returned.
            ui.Post(() => status.Post(notice, ToastSeverity.Warn));
        };

    /// <summary>
    /// When the store reports that a draft could not be saved, the sentence is logged
    /// first and then shown, as a warning, on the shared status strip.
    /// </summary>
    /// <remarks>
    /// It speaks through the UI dispatcher when one is registered and the event is
    /// raised off the UI thread; with no dispatcher it posts from the raising thread.
    /// </remarks>
    internal static void TellTheOwnerWhenADraftIsNotSaved(
        FileDraftStore store, StatusAreaViewModel status, IUiDispatcher? ui,
        ILogger? logger)
    {
        // A null store or status area fails at wiring time, not later inside the handler.
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(status);

        // Logging comes before any dispatch, so the sentence is recorded on the raising thread
        // even when the toast is queued.
        store.SaveFailed += (_, failed) =>
        {
            if (logger is not null)
            {
                // No exception is passed; the entry carries only the sentence.
                LogDraftNotSaved(logger, failed.Sentence, null);
            }

            if (ui is null || ui.CheckAccess())
            {
                _ = status.Post(failed.Sentence, ToastSeverity.Warn);
                return;
            }

            ui.Post(() => status.Post(failed.Sentence, ToastSeverity.Warn));
        };
    }

    /// <summary>
    /// A cached LoggerMessage delegate writes a warning whose message is the sentence alone, with
    /// an event name taken from the handler method.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> LogDraftNotSaved =
        LoggerMessage.Define<string>(LogLevel.Warning,
            new EventId(2541, nameof(TellTheOwnerWhenADraftIsNotSaved)),
            "{Sentence}");
}
