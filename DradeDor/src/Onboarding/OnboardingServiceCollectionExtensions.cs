/*
 * Registers the first-run presence checks, the first-run state that reads them, the startup router
 * and the onboarding flow in the DI container. Every registration uses TryAdd, so a binding added
 * earlier is kept and calling this twice changes nothing.
 */
using System;
using DradeDor.FirstRun;
using Calletec.Infrastructure.OutputMark;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DradeDor.Onboarding;

public static class OnboardingServiceCollectionExtensions
{
    /// <summary>
    /// Registers the first-run ports, their reader and the startup router. Registration is
    /// idempotent via <c>TryAdd</c>, so a port that is already bound wins.
    /// </summary>
    public static IServiceCollection AddCalletecOnboarding(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.TryAddSingleton<IDataRootPresence, MarkerDataRootPresence>();
        services.TryAddSingleton<IRuntimePresence, MarkerRuntimePresence>();
        services.TryAddSingleton<IModelPresence, StagedModelPresence>();
        services.TryAddSingleton<IPreparingPresence, MarkerPreparingPresence>();
        services.TryAddSingleton<ISetupLaterPresence, MarkerSetupLaterPresence>();
        // The country check uses a factory because the output mark profile is optional; GetService
        // yields null when no profile is registered.
        services.TryAddSingleton<ICountryPresence>(sp =>
            new ConfirmedCountryPresence(sp.GetService<IOutputMarkProfile>()));
        // The first-run state is a singleton and can receive the presence checks registered above
        // through the container.
        services.TryAddSingleton<IFirstRunState, FirstRunState>();
        services.TryAddSingleton<IStartupRouter, StartupRouter>();

        // The welcome step, the consent record it writes (settings/consent.json) and the likeness
        // it seals. The step joins the onboarding steps once, however often this runs.
        services.TryAddSingleton<IConsentRecord, JsonConsentRecord>();
        services.TryAddSingleton<IOnboardingLikeness, OnboardingLikeness>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IOnboardingStep, DradeDor.Onboarding.ViewModels.WelcomeConsentStep>());

        // OnboardingFlowViewModel is transient, so each onboarding run gets a fresh flow.
        services.TryAddTransient<OnboardingFlowViewModel>();
        return services;
    }
}
