/*
 * Defines the installer contract that first-run onboarding uses to acquire, resume and verify a
 * local runtime, along with the records that carry verification results. Resuming delegates to the
 * install method unless an installer overrides it. A single component's check counts as verified
 * only when no fault was recorded and its result reports valid. The aggregate flag in
 * RuntimeVerification is supplied by the producer and is not computed from its checks. The default
 * members chain together: component verification falls back to the boolean probe, which itself
 * reports false unless overridden.
 */
using Calletec.Infrastructure.Jobs;

namespace DradeDor.Onboarding.Acquisition;

/// <summary>Per-component verification result produced by the acquisition layer.</summary>
/// <param name="Component">Component identified in the selected manifest.</param>
/// <param name="Result">Runtime verification result.</param>
/// <param name="Fault">Exception that prevented the result from being produced, or <see langword="null"/> when the probe completed.</param>
/// <param name="Interpreter">Interpreter path associated with the component, when known.</param>
/// <param name="InterpreterOnDisk">Whether the interpreter exists on disk, or <see langword="null"/> when not checked.</param>
public sealed record RuntimeComponentCheck(
    Calletec.Runtime.Manifest.RuntimeComponent Component,
    Calletec.Runtime.VerifyResult Result,
    Exception? Fault = null,
    string? Interpreter = null,
    bool? InterpreterOnDisk = null)
{
    /// <summary>True when the probe completed and the component is present.</summary>
    public bool Verified =>
        Fault is null && Result?.IsValid == true;
}

/// <summary>Managed per-component verification summary for the selected runtime manifest.</summary>
public sealed record RuntimeVerification(
    bool Verified,
    IReadOnlyList<RuntimeComponentCheck> Checks);

/// <summary>Adapter seam consumed by the Main-window onboarding consumer.</summary>
public interface IRuntimeInstaller
{
    /// <summary>
    /// First-run install path.
    /// Onboarding consumers must call <see cref="ResumeInstallAsync"/>.
    /// </summary>
    Task<RuntimeInstallResult> InstallAsync(IProgress<JobProgress> progress, CancellationToken cancellationToken);

    /// <summary>
    /// Resume the same managed runtime acquisition attempt after onboarding
    /// suspension, network failure, cancellation, or a user retry.
    /// </summary>
    Task<RuntimeInstallResult> ResumeInstallAsync(IProgress<JobProgress> progress, CancellationToken cancellationToken) =>
        InstallAsync(progress, cancellationToken);

    /// <summary>Stateless compatibility probe; reports not installed unless overridden.</summary>
    Task<bool> VerifyInstalledAsync(CancellationToken cancellationToken) => Task.FromResult(false);

    /// <summary>
    /// Verify every component named by the selected manifest. Default
    /// implementation treats <see cref="VerifyInstalledAsync"/> as the single
    /// aggregate signal for installers that do not override this method.
    /// </summary>
    async Task<RuntimeVerification> VerifyComponentsAsync(CancellationToken cancellationToken)
    {
        // The aggregate probe becomes the only signal here, so an installer that overrides neither
        // method always reports not verified.
        var verified = await VerifyInstalledAsync(cancellationToken).ConfigureAwait(false);
        // No per-component entries are produced, so callers must rely on the flag alone. For
        // example, if the probe returns true, the result is a verified summary with an empty
        // Checks list.
        return new RuntimeVerification(verified, Array.Empty<RuntimeComponentCheck>());
    }
}
