/*
 * The other half of the shell's registrations: the factories AddDradeDor names for the root shell,
 * the work shell and the run in flight, and the ceremony arc of onboarding (the consent record,
 * the onboarding likeness and the Welcome step). Each factory takes what its constructor requires
 * from the container and passes the optional services it finds, null where none is registered.
 */
using DradeDor.Ceremony.Passage;
using DradeDor.Controls;
using DradeDor.FirstRun;
using DradeDor.Licensing;
using DradeDor.Likeness;
using DradeDor.Motion;
using DradeDor.Navigation;
using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using DradeDor.Onboarding.ViewModels;
using DradeDor.Sections.About;
using DradeDor.Sections.CloudGpu;
using DradeDor.Sections.Consent;
using DradeDor.Sections.Home;
using DradeDor.Sections.Library.Voice;
using DradeDor.Sections.Machine;
using DradeDor.Sections.NewLikeness;
using DradeDor.Sections.Scenes;
using DradeDor.Sections.Settings;
using DradeDor.Sections.Work;
using DradeDor.Viewer;
using DradeDor.Views;
using DradeDor.Wizard;
using Calletec.Core.Cloud;
using Calletec.Core.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DradeDor.Composition;

public static partial class AppServiceCollectionExtensions
{
    /// <summary>
    /// Onboarding's ceremony arc: the owner's consent record, the likeness the Welcome step
    /// attests, and the Welcome step itself among the onboarding steps.
    /// </summary>
    internal static IServiceCollection AddCalletecCeremonyArc(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton<IConsentRecord, JsonConsentRecord>();
        services.TryAddSingleton<IOnboardingLikeness, OnboardingLikeness>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IOnboardingStep, WelcomeConsentStep>());
        return services;
    }

    /// <summary>The root shell: the startup route and everything either experience is built from.</summary>
    private static RootShellViewModel CreateRootShellViewModel(IServiceProvider sp) => new(
        sp.GetRequiredService<IStartupRouter>(),
        () => sp.GetRequiredService<OnboardingFlowViewModel>(),
        () => sp.GetRequiredService<WorkShellFactory>(),
        () => sp.GetRequiredService<JobActivityViewModel>(),
        sp.GetRequiredService<StatusAreaViewModel>(),
        sp.GetRequiredService<ICeremonyLikeness>(),
        sp.GetRequiredService<IWizardProjectDraft>(),
        sp.GetRequiredService<IProjectDocumentStore>(),
        sp.GetService<IPassageRecordStore>(),
        sp.GetService<IImageViewer>(),
        sp.GetService<IRunInFlight>(),
        sp.GetService<IRunAsked>(),
        sp.GetService<IEntitlementWatch>(),
        sp.GetService<IEntitlementGate>(),
        sp.GetService<INoticeBox>(),
        sp.GetService<ICalletecCloudTrainAgain>());

    /// <summary>
    /// The work shell's factory: each tab's view model is resolved when the tab is first built, and
    /// the training flow is made for the slots the shell asks for.
    /// </summary>
    private static WorkShellFactory CreateWorkShellFactory(IServiceProvider sp)
    {
        var registered = sp.GetService<IServiceProviderIsService>();
        Func<T>? IfRegistered<T>() where T : notnull =>
            registered?.IsService(typeof(T)) == true ? () => sp.GetRequiredService<T>() : null;

        return new WorkShellFactory(
            slots => ActivatorUtilities.CreateInstance<MainWizardFlowViewModel>(sp, slots),
            () => sp.GetRequiredService<ScenesViewModel>(),
            () => sp.GetRequiredService<SettingsViewModel>(),
            () => sp.GetRequiredService<CloudGpuViewModel>(),
            () => sp.GetRequiredService<AboutViewModel>(),
            () => sp.GetRequiredService<MachineViewModel>(),
            () => sp.GetRequiredService<ActivationViewModel>(),
            () => sp.GetRequiredService<NewLikenessViewModel>(),
            () => sp.GetRequiredService<HomeViewModel>(),
            sp.GetRequiredService<IWizardProjectDraft>(),
            sp.GetRequiredService<StatusAreaViewModel>(),
            sp.GetRequiredService<ActivityAreaViewModel>(),
            sp.GetRequiredService<IRunInFlight>(),
            sp.GetRequiredService<IRunAsked>(),
            sp.GetService<IChosenVersion>(),
            sp.GetService<IPassageRecordStore>(),
            sp.GetService<IWorkInProgress>(),
            sp.GetService<ICalletecCloudJobStarter>(),
            sp.GetService<IPhotographToolsInstall>(),
            sp.GetService<ICalletecCloudJobJournal>(),
            sp.GetService<IMotionSettings>(),
            sp.GetService<ISettingsStore>(),
            sp.GetService<ILikenessRegistry>(),
            sp.GetService<INoticeBox>(),
            sp.GetService<IFinishedSceneStore>(),
            IfRegistered<VoiceViewModel>(),
            IfRegistered<AddVoiceViewModel>());
    }

    /// <summary>The run in flight, shared as the run state.</summary>
    private static IRunInFlight CreateRunInFlight(IServiceProvider sp) =>
        ActivatorUtilities.CreateInstance<RunInFlight>(sp);
}
