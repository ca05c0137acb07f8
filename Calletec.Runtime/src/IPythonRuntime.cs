/*
 * Defines the results returned when a Python runtime component is provisioned, verified or
 * repaired, and the service interface that produces them. ProvisionResult holds one UvStepResult
 * per step that ran, and VerifyResult holds a list of issues. Both also carry extra init-only
 * flags. The interface's default members forward to the simpler overloads and ignore live output,
 * so a runtime that supports progress, resume or reconciliation must override them.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Calletec.Runtime.Manifest;
using Calletec.Runtime.Provisioning;
using Calletec.Runtime.Resolution;

namespace Calletec.Runtime;

public sealed record ProvisionResult(
    RuntimeComponent Component,
    bool Succeeded,
    bool DevMode,
    IReadOnlyList<UvStepResult> Steps)
{
    /// <summary>
    /// These flags are outside the positional parameters, so they stay false unless set in an
    /// object initializer.
    /// </summary>
    public bool AlreadyProvisioned { get; init; }

    public bool RecoveredFromFailure { get; init; }
}

public sealed record VerifyResult(
    RuntimeComponent Component,
    bool IsValid,
    IReadOnlyList<VerifyIssue> Issues)
{
    public bool IsOutOfDate { get; init; }
}

public sealed record VerifyIssue(VerifyIssueKind Kind, string Message);

public sealed record UvStepResult(UvStepPurpose Purpose, UvResult Result);

public interface IPythonRuntime
{
    ResolvedEnvironment Resolve(RuntimeComponent component);
    Task<ProvisionResult> ProvisionAsync(RuntimeComponent component, CancellationToken cancellationToken = default);
    Task<VerifyResult> VerifyAsync(RuntimeComponent component, CancellationToken cancellationToken = default);
    Task<ProvisionResult> RepairAsync(RuntimeComponent component, CancellationToken cancellationToken = default);

    // Default members. Implementations that support
    // these capabilities should override them.
    Task<ProvisionResult> ProvisionAsync(RuntimeComponent component, IProgress<string>? liveOutput, CancellationToken cancellationToken = default) =>
        ProvisionAsync(component, cancellationToken);

    /// <summary>
    /// By default, resuming just provisions again through the live-output overload, so overriding
    /// that overload alone also changes how resume behaves.
    /// </summary>
    Task<ProvisionResult> ResumeAsync(RuntimeComponent component, IProgress<string>? liveOutput, CancellationToken cancellationToken = default) =>
        ProvisionAsync(component, liveOutput, cancellationToken);

    Task<VerifyResult> VerifyWithStampReconciliationAsync(RuntimeComponent component, CancellationToken cancellationToken = default) =>
        VerifyAsync(component, cancellationToken);

    Task<ProvisionResult> RepairAsync(RuntimeComponent component, IProgress<string>? liveOutput, CancellationToken cancellationToken = default) =>
        RepairAsync(component, cancellationToken);

    /// <summary>
    /// Does nothing unless overridden.
    /// </summary>
    void EnsureBackendScripts()
    {
    }
}
