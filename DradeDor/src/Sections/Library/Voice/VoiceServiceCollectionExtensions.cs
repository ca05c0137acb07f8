/*
 * Registers the voice feature's services so a likeness page can record, play back, listen and run
 * voice jobs. Most factories resolve their dependencies with GetService and degrade instead of
 * throwing: a missing worker gives a job runner that reports NoWorker, and a missing data-paths
 * service gives a null likenesses root and files that count as missing. The gate receives its
 * feature and file checks as lambdas, so every gate reading asks settings and disk again. The view
 * models are transient and take everything else from these singletons; VoiceViewModel also
 * requires an IUiDispatcher registered elsewhere, or resolving it throws.
 */
namespace DradeDor.Sections.Library.Voice;

using DradeDor.Ceremony;
using DradeDor.Ceremony.Passage;
using DradeDor.Licensing;
using DradeDor.Likeness;
using DradeDor.Navigation;
using DradeDor.Sections.Consent;
using DradeDor.Sections.Settings;
using Calletec.Infrastructure.Consent;
using Calletec.Infrastructure.Jobs;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.Licensing;
using Calletec.Worker.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

// Makes a likeness speak. Every registration is a TryAdd, so anything registered
// before these keeps its place.
public static class VoiceServiceCollectionExtensions
{
    public static IServiceCollection AddCalletecVoice(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Voice's own per-likeness memory.
        services.TryAddSingleton<LikenessVoiceStates>(sp => new LikenessVoiceStates(
            LikenessesRoot(sp),
            debugVoiceSync: false,
            dispatcher: sp.GetService<IUiDispatcher>(),
            consent: sp.GetService<IPicturedConsentStore>()));
        // Both the concrete type and the interface resolve to one LikenessVoiceStates instance,
        // and VoiceViewModel receives that same instance by its concrete type.
        services.TryAddSingleton<ILikenessVoiceStates>(sp => sp.GetRequiredService<LikenessVoiceStates>());
        // The local microphone and player.
        services.TryAddSingleton<IMicrophone>(_ => VoiceAudioDevices.Microphone());
        services.TryAddSingleton<ISoundPlayer>(_ => VoiceAudioDevices.Player());
        // The listener, swappable through its one contract; the loopback one is the default.
        services.TryAddSingleton<IListen, LoopbackListen>();
        // Pick the file the user already has.
        services.TryAddSingleton<IVoiceFiles>(sp => new AvaloniaVoiceFiles(sp.GetService<ILinkLauncher>()));
        // Makes a likeness speak by borrowing the worker. Both the worker's
        // per-job IJobService and its lifecycle are required; without them a happy
        // non-voice spelling may still construct, while an explicit voice attempt
        // reports NoWorker rather than throwing or hanging.
        services.TryAddSingleton<IVoiceJobs>(sp =>
        {
            var shell = sp.GetService<IWorkerLaunchOrAttach>();
            // The job service is looked up under the "worker" key only when the launcher exists.
            var jobs = shell is null
                ? null
                : sp.GetKeyedService<IJobService>("worker");
            // If either the launcher or the job service is absent, NoVoiceJobs is chosen, so
            // resolving IVoiceJobs never fails for lack of a worker.
            return shell is null || jobs is null
                ? new NoVoiceJobs()
                : new WorkerVoiceJobs(shell, jobs);
        });
        // Real: the gate, which names what is missing - the consent, the feature
        // setting, the files.
        services.TryAddSingleton<IVoiceAvailability>(sp => new VoiceAvailability(
            sp.GetService<IPicturedConsentStore>(),
            () => sp.GetService<ISettingsStore>()?.IsFeatureOn("voice") ?? ISettingsStore.FeatureOnByDefault("voice"),
            () => VoiceFilesHere(sp),
            passIncludesVoice: null,
            gpuCanRunVoice: null));
        // Transient: a fresh page on every resolve, so a second likeness never shares
        // the first's controller.
        services.TryAddTransient<VoiceViewModel>(sp => new VoiceViewModel(
            sp.GetRequiredService<IVoiceAvailability>(),
            sp.GetRequiredService<IVoiceJobs>(),
            sp.GetRequiredService<IMicrophone>(),
            sp.GetRequiredService<ISoundPlayer>(),
            sp.GetRequiredService<IListen>(),
            sp.GetRequiredService<IVoiceFiles>(),
            sp.GetRequiredService<IUiDispatcher>(),
            voiceDirectory: id => Path.Combine(LikenessesRoot(sp) ?? Path.GetTempPath(), id, "voice"),
            states: sp.GetRequiredService<LikenessVoiceStates>()));
        services.TryAddTransient<AddVoiceViewModel>(sp => new AddVoiceViewModel(
            sp.GetService<IPicturedConsentStore>(),
            sp.GetService<ILikenessRegistry>()));
        return services;
    }

    /// <summary>
    /// Returns the app data root joined with "likenesses", or null when no IAppDataPaths is
    /// registered. In that case VoiceViewModel's libraryRoot falls back to the temp directory, so
    /// likeness "x" maps to &lt;temp&gt;/x/voice.
    /// </summary>
    private static string? LikenessesRoot(IServiceProvider sp)
    {
        var paths = sp.GetService<IAppDataPaths>();
        return paths is null ? null : Path.Combine(paths.Root, "likenesses");
    }

    /// <summary>
    /// Builds a new VoiceFeatureFiles on every call, so each gate reading checks the weights
    /// directory again; the files count as here only when nothing is still to download.
    /// </summary>
    private static bool VoiceFilesHere(IServiceProvider sp)
    {
        var paths = sp.GetService<IAppDataPaths>();
        var downloader = sp.GetService<Calletec.Infrastructure.Models.IVerifiedDownloader>();
        // Without app paths or a verified downloader the files cannot be checked, so they count as
        // missing.
        if (paths is null || downloader is null) return false;
        return new VoiceFeatureFiles(
            () => sp.GetService<Calletec.Infrastructure.ModelChoice.IModelChoiceService>(),
            downloader,
            () => Calletec.Infrastructure.OutputMark.OutputMarkEnvironment.WeightsDirectory(paths),
            TimeProvider.System).StillToDownload() == 0;
    }

    // No worker to borrow. Nothing is made, and the result says so.
    private sealed class NoVoiceJobs : IVoiceJobs
    {
        /// <summary>
        /// Completes at once with the shared NoWorker result, and never touches progress or
        /// cancellation.
        /// </summary>
        public Task<VoiceJobResult> RunAsync(
            JobRequest request,
            IProgress<VoiceJobUpdate> progress,
            CancellationToken cancellationToken) => Task.FromResult(VoiceJobResult.NoWorker);
    }
}
